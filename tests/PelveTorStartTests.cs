/*
 * Tests the program's start paths. The help form is built in-process, and its text, icon and Close
 * button are checked. A second process is started with no arguments, and -list and malformed
 * command lines are run through ProgramRunner. The driver check works by changing LD_LIBRARY_PATH,
 * so the libraries visible to the program decide what -list prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelveTor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program's start: the help window, -list, and a bad command line.
    /// </summary>
    public class PelveTorStartTests
    {
        [Fact]
        public void HelpWindowShowsTheCommandLineAndCloses()
        {
            FormCmdHelp form = new FormCmdHelp();
            form.Show();
            // The form must hold exactly one RichTextBox, or Single throws and the test fails.
            string text = form.Controls.OfType<RichTextBox>().Single().Text;
            foreach (string word in new[] { "-com PORT", "-baud N", "-framing", "-usbcan IFACE", "-xnet IFACE", "-bitrate N", "-legacy",
                "-tunnel", "-data32", "-list", "-connect [SN]", "-erase", "-upload FILE [-temp]", "-verify", "-readsn", "-readbootinfo I",
                "-writebootinfo I VALUE", "-readmem ADDR", "-writemem ADDR VALUE", "-appinfo NODE", "-jump",
                "-wireline connect|disconnect|upload FILE|verify|dhreset|cleardhreset" })
                Assert.Contains(word, text);
            Assert.NotNull(form.Icon);
            // Exactly one button may carry the text Close. Clicking it must dispose the form,
            // which the next line asserts.
            form.Controls.OfType<Button>().Single(b => b.Text == "Close").PerformClick();
            Assert.True(form.IsDisposed);

            // With no arguments the program runs the window until it is closed.
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(ProgramRunner.BaseDirectory, "PelveTor.exe") + "\"") { UseShellExecute = false }))
            {
                // A false result means the process was still running after 3 seconds, which shows
                // the window is waiting to be closed rather than exiting.
                Assert.False(program.WaitForExit(3000));
                // Killing the process keeps the window from outliving the test.
                program.Kill();
            }
        }

        [Fact]
        public void ListPrintsTheCanHardware()
        {
            Tuple<int, string[]> run = ProgramRunner.Run("-list");
            Assert.Equal(0, run.Item1);
            // NI-CAN's lines include a serial number and version, while NI-XNET's device lines
            // list only ports. The interface names are gathered on one line per driver.
            Assert.Equal(new[] {
                "NI-CAN driver installed, devices: 1",
                "  Device 1: NI USB-847x, ports: 1, serial number: 27440068, version: 2.7.5",
                "  Interfaces: CAN0",
                "NI-XNET driver installed, devices: 2",
                "  Device 1: NI USB-8502, ports: 2",
                "  Device 2: NI USB-8476s, ports: 1",
                "  Interfaces: CAN1, CAN2, LIN1" }, run.Item2);
        }

        [Fact]
        public void ListSaysWhenADriverIsMissing()
        {
            // The folder keeps a fixed name, and the copy below overwrites, so repeated runs reuse
            // the same folder.
            string onlyXnet = Path.Combine(Path.GetTempPath(), "pelvetor-xnet-only");
            Directory.CreateDirectory(onlyXnet);
            File.Copy(Path.Combine(ProgramRunner.StubsOut, "libnixnet.so"), Path.Combine(onlyXnet, "libnixnet.so"), true);
            // Replacing LD_LIBRARY_PATH with a folder that holds only libnixnet.so leaves the
            // NI-CAN library unfound, while NI-XNET still loads.
            Tuple<int, string[]> run = ProgramRunner.Run(new Dictionary<string, string> { { "LD_LIBRARY_PATH", onlyXnet } }, "-list");
            Assert.Equal("NI-CAN driver not installed", run.Item2[0]);
            Assert.Equal("NI-XNET driver installed, devices: 2", run.Item2[1]);
        }

        /// <summary>
        /// Each case breaks one rule, such as an unknown option, a missing value, a non-number, a
        /// wrong file type, an unknown wireline action, or a job with no link.
        /// </summary>
        [Theory]
        [InlineData("-xnet CAN1 -format", "unknown option or command -format")]
        [InlineData("-xnet CAN1 -readbootinfo", "-readbootinfo needs a value")]
        [InlineData("-xnet CAN1 -writemem 0x10 ten", "not a number: ten")]
        [InlineData("-xnet CAN1 -upload firmware.bin", "-upload takes a .norvevo or .hex file")]
        [InlineData("-xnet CAN1 -wireline reboot", "unknown -wireline action reboot")]
        [InlineData("-erase", "a link is needed")]
        public void BadCommandLineExitsWithTwo(string args, string error)
        {
            Tuple<int, string[]> run = ProgramRunner.Run(args);
            // Exit code 2 marks a bad command line, apart from the 1 that job errors give.
            Assert.Equal(2, run.Item1);
            // Exactly one line is printed. StartsWith lets the message carry more text after the
            // expected part.
            Assert.StartsWith("Error: " + error, run.Item2.Single());
        }
    }
}
