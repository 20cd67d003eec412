/*
 * Runs PelveTor.exe through ProgramRunner with NI-CAN or NI-XNET link options and checks its exit
 * code and printed lines. Each test chains several commands into one run. The output lines come in
 * command order, and later commands see the board state that earlier ones left, such as a write
 * followed by a read. In these runs, exit code 1 goes with any chain in which a line reports an
 * error, even when earlier commands succeeded.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Rev2 bootloader jobs through the program's start over CAN: NI-CAN (-usbcan CAN0) and NI-XNET
    /// (-xnet CAN1), each with its stand-in's simulated target board.
    /// </summary>
    public class PelveTorCanTests
    {
        /// <summary>
        /// ProgramRunner.Run joins the arguments with spaces into one command line, so a single
        /// string such as "-usbcan CAN0 -readsn" reaches the program as separate arguments.
        /// </summary>
        static string[] Expect(int exitCode, params string[] args)
        {
            Tuple<int, string[]> run = ProgramRunner.Run(args);
            // The exit code is checked before the lines are returned, so a wrong code fails the
            // test before any output comparison.
            Assert.Equal(exitCode, run.Item1);
            return run.Item2;
        }

        [Theory]
        [InlineData("-usbcan CAN0")]
        [InlineData("-xnet CAN1")]
        public void ConnectReachesTheBootloaderBySerialNumberOrAny(string link)
        {
            // A plain -connect and -connect 12345 (the serial number that -readsn reports) both
            // reach the bootloader. -connect 54321 gets no answer, and that single error turns the
            // exit code into 1.
            Assert.Equal(new[] {
                "Connected to device: BootLoader ver2.3.0, ",
                "Connected to device: BootLoader ver2.3.0, ",
                "Error: No response from device..." }, Expect(1, link, "-connect", "-connect 12345", "-connect 54321"));
        }

        [Fact]
        public void ReadsTheSerialNumber()
        {
            Assert.Equal(new[] { "SN: 12345" }, Expect(0, "-usbcan CAN0 -readsn"));
        }

        [Fact]
        public void WritesAndReadsBootInfo()
        {
            // 0x1000 is printed as 4096. Indices 32 and 40 fall outside 0-31, and the run still
            // goes on to the command after the first failure.
            Assert.Equal(new[] {
                "BootInfo[3]: New value 4096",
                "BootInfo[3]: 4096   (Application jump address)",
                "Error: Unable to read BootInfo[32]. Valid index range 0-31",
                "Error: Unable to write BootInfo[40]. Valid index range 0-31" },
                Expect(1, "-usbcan CAN0 -writebootinfo 3 0x1000 -readbootinfo 3 -readbootinfo 32 -writebootinfo 40 1"));
        }

        /// <summary>
        /// The write echo shows the full 0x12345678 (305419896) either way, but the 16-bit readback
        /// is only its low half, 0x5678 = 22136.
        /// </summary>
        [Fact]
        public void WritesAndReadsMemoryIn16And32Bits()
        {
            // Without -data32 only the low 16 bits are sent and read back.
            Assert.Equal(new[] { "Flash[4096]: New value 305419896 (Command executed)", "Flash[4096]: 22136" },
                Expect(0, "-usbcan CAN0 -writemem 0x1000 0x12345678 -readmem 0x1000"));
            // With -data32 the same write reads back whole as 305419896.
            Assert.Equal(new[] { "Flash[4096]: New value 305419896 (Command executed)", "Flash[4096]: 305419896" },
                Expect(0, "-usbcan CAN0 -data32 -writemem 0x1000 0x12345678 -readmem 0x1000"));
        }

        [Fact]
        public void EraseClearsWrittenMemory()
        {
            // 4660 is 0x1234. After -erase, the 16-bit read of that address gives 65535 (0xFFFF),
            // so the earlier write is gone.
            Assert.Equal(new[] { "Flash[16]: New value 4660 (Command executed)", "Complete", "Flash[16]: 65535" },
                Expect(0, "-usbcan CAN0 -writemem 16 4660 -erase -readmem 16"));
        }

        [Theory]
        [InlineData("-usbcan CAN0")]
        [InlineData("-xnet CAN1")]
        public void UploadsAndVerifiesNorvevoAndHexFiles(string link)
        {
            // Each file yields three lines: Complete for the erase, Complete for the upload, and
            // Success! for the verify, which checks the file uploaded just before it.
            Assert.Equal(new[] { "Complete", "Complete", "Success!", "Complete", "Complete", "Success!" },
                Expect(0, link, "-erase", "-upload", ProgramRunner.Data("firmware.norvevo"), "-verify",
                    "-erase", "-upload", ProgramRunner.Data("firmware.hex"), "-verify"));
        }

        [Fact]
        public void UploadsToTemporaryFlashStorage()
        {
            // -temp follows the file and changes only where the upload goes, so the output is the
            // same as a normal upload plus verify.
            Assert.Equal(new[] { "Complete", "Success!" }, Expect(0, "-usbcan CAN0 -upload", ProgramRunner.Data("firmware.norvevo"), "-temp -verify"));
        }

        [Fact]
        public void VerifyFailsWhenMemoryNoLongerMatchesTheUpload()
        {
            // The hex verify sends the file's areas; memory erased after the upload no longer matches.
            Assert.Equal(new[] { "Complete", "Complete", "Error: Checksum error" },
                Expect(1, "-usbcan CAN0 -upload", ProgramRunner.Data("firmware.hex"), "-erase -verify"));
            // The areas of a file whose data starts above address 0 are sent too.
            Assert.Equal(new[] { "Complete", "Complete", "Flash[65536]: New value 0 (Command executed)", "Error: Checksum error" },
                Expect(1, "-usbcan CAN0 -erase -upload", ProgramRunner.Data("firmware_high.hex"), "-writemem 0x10000 0 -verify"));
        }

        [Theory]
        [InlineData("-usbcan CAN0")]
        [InlineData("-xnet CAN1")]
        public void ReadsTheApplicationsInfo(string link)
        {
            // Node 2 does not answer; its three tries wait 50 ms each, not seconds.
            Stopwatch watch = Stopwatch.StartNew();
            // Node 1 answers with its full info. Node 30 is rejected before anything is sent
            // because the range is 0-29, and node 2 gets no answer.
            Assert.Equal(new[] {
                "SN: 12345, HW Info: 1234-12 r1.10, FW Info: 2.5, Node Address: 1",
                "Error: Unable to read SN of node address[30]. Valid node address range 0-29",
                "Error: No response!" }, Expect(1, link, "-appinfo 1 -appinfo 30 -appinfo 2"));
            // The 5-second bound covers the whole run, including three tries at node 2.
            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 5);
        }

        [Fact]
        public void JumpSendsExitFirmwareUpdate()
        {
            // After -jump prints Complete, a -connect in the same run still reaches the
            // bootloader.
            Assert.Equal(new[] { "Complete", "Connected to device: BootLoader ver2.3.0, " }, Expect(0, "-usbcan CAN0 -jump -connect"));
        }

        [Fact]
        public void AnInterfaceThatDoesNotExistIsAnError()
        {
            // The NI-XNET and NI-CAN back ends report a missing interface with different messages,
            // and both exit with 1.
            Assert.Equal(new[] { "Error: The interface name given does not specify a valid and existing interface." },
                Expect(1, "-xnet CAN7 -readsn"));
            Assert.Equal(new[] { "Error: Unable to open NI-CAN interface CAN3." }, Expect(1, "-usbcan CAN3 -readsn"));
        }
    }
}
