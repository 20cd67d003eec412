/*
 * Turns the command line into static option fields and an ordered list of commands, opens a single
 * link on one FileUploader, and runs the commands in order while printing each result. The link is
 * a serial port, an NI-CAN port or an NI-XNET port. Two values are shared across commands: the
 * last uploaded file name and the checksum map, so -verify checks what an earlier -upload in the
 * same run sent. A command that fails does not stop the later ones; it only sets the exit code to
 * 1. The link is closed in a finally block whatever happens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace PelveTor
{
    /// <summary>
    /// Command-line start. Options come first, then the commands, which run in the order given
    /// through FileUploader; each result is printed on its own line. Exit code 0 when no result
    /// starts with "Error", 1 otherwise, 2 for a bad command line. No arguments, or -help, shows
    /// the command-line help window.
    /// </summary>
    static class Program
    {
        // link and protocol options
        static string comPort = null;
        /// <summary>
        /// These defaults apply when the option is absent; a repeated option overwrites the earlier
        /// value.
        /// </summary>
        static int baudRate = 115200;
        static bool framing = false;
        static string usbCanInterface = null;
        static string xnetInterface = null;
        /// <summary>
        /// Used only by the CAN links in OpenLink.
        /// </summary>
        static uint bitRate = 250000;
        /// <summary>
        /// Selects the older protocol calls in RunCommand and also turns off nseeProtocol on a
        /// serial link.
        /// </summary>
        static bool legacy = false;
        /// <summary>
        /// Only reaches the uploader on a serial link, as canNodeViaWireline.
        /// </summary>
        static bool tunnel = false;
        /// <summary>
        /// Passed through to NvReadRequest and NvModifyFlash.
        /// </summary>
        static bool data32 = false;

        [STAThread]
        static int Main(string[] args)
        {
            // Help is shown only when -help is the first word; anywhere else it is an unknown word
            // and the program exits with 2.
            if (args.Length == 0 || args[0] == "-help")
            {
                Application.Run(new FormCmdHelp());
                return 0;
            }

            List<string[]> commands;
            try
            {
                // Parsing finishes before any hardware is touched, so a bad command line never
                // opens a link.
                commands = ParseCommandLine(args);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("Error: " + e.Message + " (PelveTor.exe -help lists the options and commands)");
                return 2;
            }

            FileUploader uploader = new FileUploader();
            // Called before OpenLink sets the uploader's serial and CAN members.
            uploader.InitializeComponent();
            // A -wireline command anywhere on the line turns off the newer serial protocol for the
            // whole run (see OpenLink).
            bool wireline = commands.Exists(c => c[0] == "-wireline");
            // A run that has only -list commands opens no link; ParseCommandLine has already
            // demanded a link option in every other case.
            bool linkNeeded = commands.Exists(c => c[0] != "-list");
            bool failed = false;
            try
            {
                string linkError;
                try
                {
                    // An exception while opening takes the same path as a returned error. The
                    // return below still runs the finally block, so a half-open port is closed.
                    linkError = linkNeeded ? OpenLink(uploader, wireline) : "";
                }
                catch (Exception e)
                {
                    linkError = "Error: " + e.Message;
                }
                if (linkError != "")
                {
                    Console.WriteLine(linkError);
                    return 1;
                }

                // The file uploaded in this run, for -verify, and the map HexFile fills for it.
                string uploadedFile = "";
                // 1024 zero-filled entries; an all-zero entry marks the end of the map, so a fresh
                // map reads as empty.
                MemoryArea[] checksumAddressMap = new MemoryArea[1024];
                BackgroundWorker bw = new BackgroundWorker();
                // ReportProgress throws InvalidOperationException unless WorkerReportsProgress is
                // set, so this must be true before the upload methods report progress.
                bw.WorkerReportsProgress = true;
                foreach (string[] command in commands)
                {
                    string result;
                    try
                    {
                        // The file name is recorded before the command runs, so a failed upload
                        // still decides how a later -verify treats the data. Both command shapes
                        // keep the file last, at index 2.
                        if (command[0] == "-upload" || (command[0] == "-wireline" && command[1] == "upload"))
                            uploadedFile = command[command.Length - 1];
                        result = RunCommand(uploader, command, bw, uploadedFile, checksumAddressMap);
                    }
                    catch (Exception e)
                    {
                        result = "Error: " + e.Message;
                    }
                    // Many results end in '\r', which is trimmed so WriteLine does not produce a
                    // doubled line end.
                    Console.WriteLine(result.TrimEnd('\r'));
                    // For example, a failed -erase followed by a good -upload still exits with 1.
                    if (result.StartsWith("Error"))
                        failed = true;
                }
            }
            finally
            {
                // Runs on every exit from the try block, including the early return after a link
                // error.
                if (uploader.canPort.portIsOpen)
                    uploader.canPort.Close();
                if (uploader.SerialPortIsOpen)
                    uploader.SerialPortClose();
            }
            return failed ? 1 : 0;
        }

        /// <summary>
        /// Reads the options into the fields above and returns the commands with their values.
        /// Throws ArgumentException for an unknown word or a missing or wrong value.
        /// </summary>
        static List<string[]> ParseCommandLine(string[] args)
        {
            List<string[]> commands = new List<string[]>();
            int i = 0;
            // next consumes the following word as the value. A following word that starts with "-"
            // counts as missing: "-com -baud" throws "-com needs a value". This also means a value
            // itself can never begin with "-".
            Func<string> next = () =>
            {
                if (i + 1 >= args.Length || args[i + 1].StartsWith("-"))
                    throw new ArgumentException(args[i] + " needs a value");
                // i is captured by the closure, so ++i here also moves the for loop past the
                // value.
                return args[++i];
            };
            for (; i < args.Length; i++)
            {
                string word = args[i];
                switch (word)
                {
                    case "-com": comPort = next(); break;
                    // ParseNumber accepts hex as well, so "-baud 0x1C200" gives 115200.
                    case "-baud": baudRate = (int)ParseNumber(next()); break;
                    case "-framing": framing = true; break;
                    case "-usbcan": usbCanInterface = next(); break;
                    case "-xnet": xnetInterface = next(); break;
                    case "-bitrate": bitRate = ParseNumber(next()); break;
                    case "-legacy": legacy = true; break;
                    case "-tunnel": tunnel = true; break;
                    case "-data32": data32 = true; break;
                    case "-list":
                    case "-erase":
                    case "-verify":
                    case "-readsn":
                    case "-jump":
                        commands.Add(new string[] { word });
                        break;
                    case "-connect":
                        // The serial number is optional.
                        if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                            commands.Add(new string[] { word, args[++i] });
                        else
                            commands.Add(new string[] { word });
                        break;
                    case "-upload":
                        string file = next();
                        string extension = Path.GetExtension(file).ToLowerInvariant();
                        // The extension is lowered first, so "FILE.HEX" is accepted too.
                        if (extension != ".norvevo" && extension != ".hex")
                            throw new ArgumentException("-upload takes a .norvevo or .hex file");
                        // -temp is recognised only directly after the file. The slot holds ""
                        // otherwise, so every -upload entry has three parts with the file at index
                        // 2.
                        bool temp = i + 1 < args.Length && args[i + 1] == "-temp";
                        if (temp) i++;
                        commands.Add(new string[] { word, temp ? "-temp" : "", file });
                        break;
                    case "-readbootinfo":
                    case "-readmem":
                    case "-appinfo":
                        // The number is stored as decimal text, and RunCommand parses it again
                        // with UInt32.Parse; "0x10" is stored as "16".
                        commands.Add(new string[] { word, ParseNumber(next()).ToString() });
                        break;
                    case "-writebootinfo":
                    case "-writemem":
                        // The first value is parsed before the second so that next() consumes the
                        // words in order.
                        string first = ParseNumber(next()).ToString();
                        commands.Add(new string[] { word, first, ParseNumber(next()).ToString() });
                        break;
                    case "-wireline":
                        string action = next();
                        // Only upload takes a file. Unlike -upload, its extension is not checked
                        // here.
                        if (action == "upload")
                            commands.Add(new string[] { word, action, next() });
                        else if (Array.IndexOf(new string[] { "connect", "disconnect", "verify", "dhreset", "cleardhreset" }, action) >= 0)
                            commands.Add(new string[] { word, action });
                        else
                            throw new ArgumentException("unknown -wireline action " + action);
                        break;
                    default:
                        throw new ArgumentException("unknown option or command " + word);
                }
            }
            // Checked after the loop, so a link option anywhere on the line counts.
            if (commands.Exists(c => c[0] != "-list") && comPort == null && usbCanInterface == null && xnetInterface == null)
                throw new ArgumentException("a link is needed: -com, -usbcan or -xnet");
            return commands;
        }

        /// <summary>
        /// Decimal, or hexadecimal with a 0x prefix.
        /// </summary>
        static uint ParseNumber(string text)
        {
            uint value;
            // The prefix match ignores case, so "0x1F" and "0X1F" both give 31. NumberStyles.None
            // rejects signs, spaces and separators, so "-5" and "1,000" throw, and a bare "0x"
            // leaves an empty string, which fails too.
            bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            if (!UInt32.TryParse(hex ? text.Substring(2) : text, hex ? NumberStyles.HexNumber : NumberStyles.None, CultureInfo.InvariantCulture, out value))
                throw new ArgumentException("not a number: " + text);
            return value;
        }

        /// <summary>
        /// Opens the serial port, or configures and opens the CAN port in the order its class
        /// needs. Returns an error string, or "" when the link is open.
        /// </summary>
        static string OpenLink(FileUploader uploader, bool wireline)
        {
            // If several link options are given, -com wins over -usbcan, which wins over -xnet.
            if (comPort != null)
            {
                uploader.SerialPortName = comPort;
                uploader.SerialPortBaudRate = baudRate;
                uploader.serialFraming = framing;
                // nseeProtocol is off when -legacy is given or any -wireline command is present.
                uploader.nseeProtocol = !(legacy || wireline);
                uploader.canNodeViaWireline = tunnel;
                // A true result from SerialPortOpen is treated as failure here.
                if (uploader.SerialPortOpen())
                    return "Error: Unable to open " + comPort + ", check your settings.";
            }
            else if (usbCanInterface != null)
            {
                NiUsbCan can = new NiUsbCan();
                can.deviceName = usbCanInterface;
                // canPort is set before Config and Open, so the finally block in Main can see the
                // port and close it if Open succeeded.
                uploader.canPort = can;
                // NI-CAN is configured, then opened; short-circuiting skips Open when Config
                // returns a negative value.
                if (can.Config(bitRate) < 0 || !can.Open())
                    return "Error: Unable to open NI-CAN interface " + usbCanInterface + ".";
            }
            else
            {
                // NI-XNET is opened before it is configured, the reverse of NI-CAN. Neither call's
                // result is checked, so only an exception, caught in Main, reports a failure.
                NiXnetCan can = new NiXnetCan();
                can.deviceName = xnetInterface;
                uploader.canPort = can;
                can.Open();
                can.Config(bitRate);
            }
            return "";
        }

        static string RunCommand(FileUploader uploader, string[] command, BackgroundWorker bw, string uploadedFile, MemoryArea[] checksumAddressMap)
        {
            // Each command gets a fresh 256-byte receive buffer.
            byte[] rxMsg = new byte[256];
            // The format comes from the recorded file, not from the command; a -verify with no
            // upload earlier in the run sees both flags false.
            bool norvevo = uploadedFile.ToLowerInvariant().EndsWith(".norvevo");
            bool hex = uploadedFile.ToLowerInvariant().EndsWith(".hex");
            uint value;
            switch (command[0])
            {
                case "-list":
                    return ListHardware();
                case "-connect":
                    if (!legacy)
                        return uploader.ConnectToDeviceBootRev2(command.Length > 1 ? command[1] : "", rxMsg);
                    return LegacyResult(uploader.ConnectToDevice(rxMsg), "Connected to device\r");
                case "-erase":
                    return legacy ? uploader.EraseDevice(rxMsg) : uploader.EraseDeviceBootRev2(rxMsg);
                case "-upload":
                    uploader.FilePath = command[2];
                    // Each hex upload maps its own areas for -verify.
                    Array.Clear(checksumAddressMap, 0, checksumAddressMap.Length);
                    if (norvevo)
                        return legacy ? uploader.EncryptedNorvevoFile(bw) : uploader.EncryptedNorvevoFileBootRev2(bw, false, command[1] == "-temp");
                    return legacy ? uploader.HexFile(bw, checksumAddressMap) : uploader.HexFileNsee(bw, checksumAddressMap);
                case "-verify":
                    return legacy ? uploader.Verify(norvevo, hex, checksumAddressMap) : uploader.VerifyBootRev2(norvevo, hex, checksumAddressMap);
                case "-readsn":
                    return uploader.ReadSnoBootRev2(rxMsg);
                case "-readbootinfo":
                    // The read value in the out parameter is discarded; the returned text is the
                    // result.
                    return uploader.ReadBootInfoBootRev2(ToByte(command[1]), out value);
                case "-writebootinfo":
                    // Unlike the index, the value keeps its full UInt32 range.
                    return uploader.WriteBootInfoBootRev2(ToByte(command[1]), UInt32.Parse(command[2]));
                case "-readmem":
                    return uploader.NvReadRequest(UInt32.Parse(command[1]), out value, data32);
                case "-writemem":
                    return uploader.NvModifyFlash(UInt32.Parse(command[1]), UInt32.Parse(command[2]), data32);
                case "-appinfo":
                    return uploader.SnRequestApplicationDevice(ToByte(command[1]), 0);
                case "-jump":
                    if (legacy)
                        uploader.JumpToApp();
                    else
                        uploader.JumpToAppBootRev2();
                    // The jump calls return nothing, so this text is fixed and no outcome is
                    // checked.
                    return "Complete\r";
                default:
                    // Only -wireline entries get here, because the parser stores no other command
                    // words.
                    return RunWireline(uploader, command, bw, rxMsg);
            }
        }

        static string RunWireline(FileUploader uploader, string[] command, BackgroundWorker bw, byte[] rxMsg)
        {
            // The parser allows only the listed actions, so the default case is cleardhreset.
            switch (command[1])
            {
                case "connect":
                    return uploader.ConnectToDeviceWireline(false, rxMsg);
                case "disconnect":
                    return uploader.ConnectToDeviceWireline(true, rxMsg);
                case "upload":
                    uploader.FilePath = command[2];
                    return uploader.EncryptedNorvevoFileBootRev2(bw, true, false);
                case "verify":
                    return uploader.VerifyWirelineFwUpdate();
                case "dhreset":
                    return uploader.DownholeSoftReset();
                default:
                    string result = uploader.ClearDownholeSoftReset();
                    // An empty result from ClearDownholeSoftReset counts as success.
                    return result == "" ? "Complete\r" : result;
            }
        }

        /// <summary>
        /// Indexes and node addresses above 255 are passed as 255, so the method's own range
        /// check reports them.
        /// </summary>
        static byte ToByte(string number)
        {
            // For example, "300" becomes 255 and "7" stays 7.
            return (byte)Math.Min(UInt32.Parse(number), 255u);
        }

        /// <summary>
        /// Text for the legacy calls that return TranscieveMessage's code.
        /// </summary>
        static string LegacyResult(int code, string success)
        {
            // Codes 1 and 2 are the two failures; any other code, 0 included, returns the success
            // text.
            if (code == 1) return "Error: No response from device, check connection and try again.\r";
            if (code == 2) return "Error: Unable to transmit on " + comPort + ", check your settings.\r";
            return success;
        }

        /// <summary>
        /// What the NI-CAN and NI-XNET drivers report through the ports' static calls.
        /// </summary>
        static string ListHardware()
        {
            List<string> lines = new List<string>();
            if (NiUsbCan.CheckIfCanDriverIsInstalled())
            {
                // NI-CAN calls number devices from 1, so the arrays are read at d - 1; serial
                // number and version are always queried for port 1.
                uint devices = NiUsbCan.GetNumberDeviceConnected(true);
                string[] types = NiUsbCan.GetDeviceTypeConnected(devices);
                uint[] ports = NiUsbCan.GetNumberPortPrDevice(devices);
                lines.Add("NI-CAN driver installed, devices: " + devices);
                for (uint d = 1; d <= devices; d++)
                {
                    lines.Add("  Device " + d + ": " + types[d - 1] + ", ports: " + ports[d - 1]
                        + ", serial number: " + NiUsbCan.GetHwSerialInfo(d, 1)
                        + ", version: " + NiUsbCan.GetVersionMajor(d, 1) + "." + NiUsbCan.GetVersionMinor(d, 1) + "." + NiUsbCan.GetVersionUpdate(d, 1));
                }
                // The interface names come from the device count and the per-device port counts
                // gathered above.
                lines.Add("  Interfaces: " + String.Join(", ", NiUsbCan.GetCanInterfaces(devices, ports)));
            }
            else
                lines.Add("NI-CAN driver not installed");

            if (NiXnetCan.CheckIfCanDriverIsInstalled())
            {
                uint devices = NiXnetCan.GetNumberDeviceConnected(true);
                string[] types = NiXnetCan.GetDeviceTypeConnected(devices);
                uint[] ports = NiXnetCan.GetNumberPortPrDevice(devices);
                lines.Add("NI-XNET driver installed, devices: " + devices);
                // This loop runs over the length of types rather than the device count, and
                // numbers from 0, unlike the NI-CAN loop.
                for (int d = 0; d < types.Length; d++)
                    lines.Add("  Device " + (d + 1) + ": " + types[d] + ", ports: " + ports[d]);
                lines.Add("  Interfaces: " + String.Join(", ", NiXnetCan.GetCanInterfaces(devices, ports)));
            }
            else
                lines.Add("NI-XNET driver not installed");
            // Printed by Main as one block, one line per entry.
            return String.Join(Environment.NewLine, lines);
        }
    }
}
