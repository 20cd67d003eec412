using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The serial target board stand-in (stubs/out/serialdev) on a pseudo-terminal linked from a
    /// temporary path, for the time of one test class.
    /// </summary>
    public class SerialBoard : IDisposable
    {
        public readonly string Link = Path.Combine(Path.GetTempPath(), "pelvetor-board-" + Guid.NewGuid().ToString("N"));
        public readonly Process Process;
        public readonly string Terminal;

        public SerialBoard()
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(ProgramRunner.StubsOut, "serialdev"), Link);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process = Process.Start(start);
            Terminal = Process.StandardOutput.ReadLine();
        }

        /// <summary>Stops (or resumes) the board, so that it stops answering.</summary>
        public void Signal(string signal)
        {
            Process.Start("kill", "-" + signal + " " + Process.Id).WaitForExit();
        }

        public void Dispose()
        {
            Process.Kill();
            File.Delete(Link);
        }
    }

    /// <summary>
    /// Legacy (rev1) and wireline jobs through the program's start over the serial link.
    /// </summary>
    public class PelveTorSerialTests : IClassFixture<SerialBoard>
    {
        readonly SerialBoard board;

        public PelveTorSerialTests(SerialBoard board)
        {
            this.board = board;
        }

        string[] Expect(int exitCode, params string[] args)
        {
            Tuple<int, string[]> run = ProgramRunner.Run("-com " + board.Link + " " + String.Join(" ", args));
            Assert.Equal(exitCode, run.Item1);
            return run.Item2;
        }

        [Fact]
        public void LegacyConnectReachesTheBoardOrReportsNoResponse()
        {
            Assert.Equal(new[] { "Connected to device" }, Expect(0, "-legacy -connect"));
            board.Signal("STOP");
            try
            {
                Assert.Equal(new[] { "Error: No response from device, check connection and try again." }, Expect(1, "-legacy -connect"));
                // A board that answers only after the first request timed out gets it again.
                Task<string[]> late = Task.Run(() => Expect(0, "-legacy -connect"));
                Thread.Sleep(2000);
                board.Signal("CONT");
                Assert.Equal(new[] { "Connected to device" }, late.Result);
            }
            finally
            {
                board.Signal("CONT");
            }
        }

        [Fact]
        public void LegacyEraseCompletes()
        {
            Assert.Equal(new[] { "Complete" }, Expect(0, "-legacy -erase"));
        }

        [Fact]
        public void LegacyUploadsAndVerifiesANorvevoFile()
        {
            Assert.Equal(new[] { "Complete", "Success!" }, Expect(0, "-legacy -upload", ProgramRunner.Data("firmware.norvevo"), "-verify"));
        }

        [Fact]
        public void LegacyRejectsTruncatedAndCorruptedNorvevoFiles()
        {
            Assert.Equal(new[] { "Error: Unsupported file format. Bootloader rev1.x does not support truncated .norvevo files" },
                Expect(1, "-legacy -upload", ProgramRunner.Data("firmware_truncated.norvevo")));
            string corrupted = Path.Combine(Path.GetTempPath(), "corrupted.norvevo");
            File.WriteAllLines(corrupted, new[] { "NORVEVO Firmware File. Made by hand", new string('0', 120) });
            Assert.Equal(new[] { "Error: Corrupted file format." }, Expect(1, "-legacy -upload", corrupted));
        }

        [Fact]
        public void LegacyUploadsAHexFileWhoseVerifyIsNotSupported()
        {
            // Every area's sum matches the board's, then the code reports that hex verification
            // is not supported.
            Assert.Equal(new[] { "Complete", "Complete", "Error: Hex verification not supported" },
                Expect(1, "-legacy -erase -upload", ProgramRunner.Data("firmware.hex"), "-verify"));
            // The areas of a file whose data starts above address 0 are checked too.
            Assert.Equal(new[] { "Complete", "Complete", "Error: Checksum error" },
                Expect(1, "-legacy -upload", ProgramRunner.Data("firmware_high.hex"), "-erase -verify"));
        }

        [Fact]
        public void LegacyJumpCompletes()
        {
            Assert.Equal(new[] { "Complete" }, Expect(0, "-legacy -jump"));
        }

        [Fact]
        public void WirelineConnectsAndDisconnects()
        {
            Assert.Equal(new[] { "Connecting... Complete. FW Upload flash memory erased.", "Disconnecting... Complete" },
                Expect(0, "-wireline connect -wireline disconnect"));
        }

        [Fact]
        public void WirelineUploadsATruncatedFileAndVerifiesIt()
        {
            Assert.Equal(new[] { "Connecting... Complete. FW Upload flash memory erased.", "Complete", "Success!", "Disconnecting... Complete" },
                Expect(0, "-wireline connect -wireline upload", ProgramRunner.Data("firmware_truncated.norvevo"), "-wireline verify -wireline disconnect"));
            // A new upload mode starts a new upload, so without one the verify fails.
            Assert.Equal(new[] { "Connecting... Complete. FW Upload flash memory erased.", "Error: FW upload checksum error", "Disconnecting... Complete" },
                Expect(1, "-wireline connect -wireline verify -wireline disconnect"));
            Assert.Equal(new[] { "Error: Unsupported file format (not truncated)." },
                Expect(1, "-wireline upload", ProgramRunner.Data("firmware.norvevo")));
        }

        [Fact]
        public void WirelineDownholeResetAndClearingItsBit()
        {
            Assert.Equal(new[] { "Complete" }, Expect(0, "-wireline dhreset"));
            // A reset bit left set (as by an interrupted reset) keeps the link down until cleared.
            using (FileStream terminal = new FileStream(board.Terminal, FileMode.Open, FileAccess.Write))
                terminal.Write(new byte[] { 0x02, 0x89, 0x00, 0x00, 0x10, 0x00, 0x03 }, 0, 7);
            Thread.Sleep(100);
            Assert.Equal(new[] { "Error: No link, DH soft reset require LINK OK." }, Expect(1, "-wireline dhreset"));
            Assert.Equal(new[] { "Complete", "Complete" }, Expect(0, "-wireline cleardhreset -wireline dhreset"));
        }

        [Fact]
        public void Rev2JobsOverSerialReportTheRepliesThatMonoNeverDelivers()
        {
            // Mono's SerialPort raises no DataReceived, so each Rev2 request over serial times out.
            // The framed messages go to a board of their own, away from the other tests.
            using (SerialBoard rev2Board = new SerialBoard())
            {
                Assert.Equal(new[] { "Error: No response from device.", "Error: No response from device" },
                    ProgramRunner.Run("-com", rev2Board.Link, "-upload", ProgramRunner.Data("firmware.hex"), "-verify").Item2);
                // Framing escapes each of these bytes, so the framed messages outgrow 16 bytes.
                Assert.Equal(new[] { "Error: No response from device.", "Error: No response from device, check connection and try again." },
                    ProgramRunner.Run("-com", rev2Board.Link, "-framing -data32 -writemem 0x020202 0x03030303 -writebootinfo 2 0x03030303").Item2);
            }
        }

        [Fact]
        public void APortThatDoesNotExistIsAnError()
        {
            Tuple<int, string[]> run = ProgramRunner.Run("-com /dev/no-such-port -legacy -connect");
            Assert.Equal(1, run.Item1);
            Assert.Equal(new[] { "Error: Unable to open /dev/no-such-port, check your settings." }, run.Item2);
        }
    }
}
