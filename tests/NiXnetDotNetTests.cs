/*
 * Runs the NiXnetDotNet wrapper end to end against a simulated NI-XNET library. The tests list
 * devices and interfaces, stream raw frames from CAN1 to CAN2 and browse a DBC and an LDF
 * database. They also round-trip signal values, set LIN session properties and check that driver
 * failures surface as ExternalException carrying the driver's text. The database files are found
 * in a data folder beside the test assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NiXnetDotNet;
using Xunit;

namespace Tests
{
    /// <summary>
    /// NiXnetDotNet against the NI-XNET stand-in (stubs/out/libnixnet.so). One class, so that the
    /// tests, which share the simulated CAN bus, run one at a time.
    /// </summary>
    public class NiXnetDotNetTests
    {
        /// <summary>
        /// BaseDirectory makes the paths independent of the test runner's working directory.
        /// </summary>
        static readonly string Dbc = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "vehicle.dbc");
        static readonly string Ldf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "body.ldf");

        /// <summary>
        /// Builds one 24-byte raw frame. Bytes 0-7 stay zero, the identifier goes at 8-11 in the
        /// host's byte order, the data length at 15 and the data from 16. For example,
        /// RawFrame(0x456, 9) sets byte 15 to 1 and byte 16 to 9, and more than eight data bytes
        /// make CopyTo throw.
        /// </summary>
        static byte[] RawFrame(uint id, params byte[] data)
        {
            byte[] frame = new byte[24];
            BitConverter.GetBytes(id).CopyTo(frame, 8);
            frame[15] = (byte)data.Length;
            data.CopyTo(frame, 16);
            return frame;
        }

        [Fact]
        public void ListsDevicesAndInterfaces()
        {
            using (NiXnetSystem system = new NiXnetSystem())
            {
                NiXnetDevice[] devices = system.ListDevices();
                // Device order is part of what is asserted.
                Assert.Equal(new[] { "NI USB-8502", "NI USB-8476s" }, devices.Select(d => d.ProductName));
                // ToString is the product name with the serial number in parentheses.
                Assert.Equal("NI USB-8502 (" + devices[0].SerialNumber + ")", devices[0].ToString());
                Assert.NotEqual(0u, devices[0].ProductNumber);
                // Each interface is flattened to Name:Number:PortNumber:Protocol for a single
                // comparison.
                Assert.Equal(new[] { "CAN1:1:1:CAN", "CAN2:2:2:CAN" },
                    devices[0].Interfaces.Select(i => i.Name + ":" + i.Number + ":" + i.PortNumber + ":" + i.Protocol));
                // system.Interfaces is one flat list across all devices, in order.
                Assert.Equal(new[] { "CAN1", "CAN2", "LIN1" }, system.Interfaces.Select(i => i.ToString()));
                Assert.Equal(NiXnetProtocol.LIN, system.Interfaces[2].Protocol);
            }
        }

        [Fact]
        public void FrameStreamsCarryRawFramesFromCan1ToCan2()
        {
            // These sessions are not in using blocks, so the test can dispose them itself and then
            // check calls made after Dispose.
            NiXnetSession output = new NiXnetSession(":memory:", "", new[] { "" }, "CAN1", NiXnetMode.FrameOutStream);
            NiXnetSession input = new NiXnetSession(":memory:", "", new[] { "" }, "CAN2", NiXnetMode.FrameInStream);
            // Input starts first, so it is already receiving when output transmits.
            input.Start(NiXnetScope.Normal);
            output.Start(NiXnetScope.Normal);
            // Two frames are sent in one 48-byte write.
            output.WriteFrame(RawFrame(0x123, 1, 2, 3).Concat(RawFrame(0x456, 9)).ToArray());
            UInt32[] info = new UInt32[1];
            Assert.Equal(0, output.Wait((UInt32)NiXnetCondition.TransmitComplete, 0, 1.0, info));

            byte[] buffer = new byte[64];
            Assert.Equal(0, input.ReadFrame(buffer, info, 1.0));
            // 48 bytes is two 24-byte frames; info[0] holds the bytes returned.
            Assert.Equal(48u, info[0]);
            Assert.Equal(0x123u, BitConverter.ToUInt32(buffer, 8));
            // Offset 15 holds the length byte 3, followed by the data 1, 2, 3.
            Assert.Equal(new byte[] { 3, 1, 2, 3 }, buffer.Skip(15).Take(4));
            // The second frame starts at 24, so its identifier is at 24 + 8 = 32 and its data at
            // 24 + 16 = 40.
            Assert.Equal(0x456u, BitConverter.ToUInt32(buffer, 32));
            Assert.Equal(9, buffer[40]);

            // A flushed frame is gone, and a read with nothing queued times out without throwing.
            output.WriteFrame(RawFrame(0x789, 7));
            input.FlushQueue();
            // With the 0.05 s timeout the read returns a negative status instead of throwing, and
            // reports 0 bytes.
            Assert.True(input.ReadFrame(buffer, info, 0.05) < 0);
            Assert.Equal(0u, info[0]);

            input.Dispose();
            output.Dispose();
            // After Dispose the session handle is no longer valid, so driver calls raise
            // ExternalException.
            Assert.Throws<ExternalException>(() => input.FlushQueue());
            Assert.Throws<ExternalException>(() => input.Start(NiXnetScope.Normal));
        }

        [Fact]
        public void DriverErrorsReachTheCallerWithTheDriversMessage()
        {
            ExternalException e = Assert.Throws<ExternalException>(() =>
                new NiXnetSession(":memory:", "", new[] { "" }, "CAN9", NiXnetMode.FrameInStream));
            Assert.Contains("interface", e.Message);
            e = Assert.Throws<ExternalException>(() => new NiXnetDataBase(Path.Combine(Path.GetTempPath(), "missing.dbc")));
            Assert.Contains("could not be opened", e.Message);
            e = Assert.Throws<ExternalException>(() =>
                new NiXnetSession(Dbc, "", new[] { "EngineData.NoSuchSignal" }, "CAN1", NiXnetMode.SignalOutSinglePoint));
            Assert.Contains("signal was not found", e.Message);
        }

        [Fact]
        public void BrowsesADbcDatabase()
        {
            using (NiXnetDataBase database = new NiXnetDataBase(Dbc))
            {
                // Single also checks that the database has exactly one cluster.
                NiXnetCluster cluster = database.Clusters.Single();
                Assert.Equal("vehicle", cluster.ToString());
                Assert.Equal(NiXnetProtocol.CAN, cluster.Protocol);
                Assert.Equal(new[] { "Engine", "Dashboard", "Gateway" }, cluster.Ecus.Select(e => e.ToString()));
                NiXnetEcu dashboard = cluster.Ecus[1];
                Assert.Equal(new[] { "EngineData" }, dashboard.FramesReceived.Select(f => f.Name));
                Assert.Equal(new[] { "DashboardStatus" }, dashboard.FramesTansmitted.Select(f => f.ToString()));
                Assert.Equal(new[] { 256u, 512u }, cluster.Frames.Select(f => f.Identifier));
                Assert.Equal(new[] { "Speed", "Temperature", "Pressure" }, cluster.Frames[0].Signals.Select(s => s.ToString()));
                Assert.Equal(4, cluster.Signals.Length);

                NiXnetSignal speed = cluster.Signals[0];
                Assert.Equal("EngineData.Speed", speed.UniqueName);
                Assert.Equal(NiXnetByteOrder.LittleEndian, speed.ByteOrder);
                Assert.Equal(NiXnetDataType.Unsigned, speed.DataType);
                // DefaultValue is compared to six decimal places.
                Assert.Equal(10.0, speed.DefaultValue, 6);
                Assert.Equal(0.0, speed.MinimumValue);
                // 6553.5 is 65535 × 0.1 + 0, the largest 16-bit unsigned raw value scaled by
                // Speed's factor and offset.
                Assert.Equal(6553.5, speed.MaximumValue);
                Assert.Equal(0u, speed.StartBit);
                Assert.Equal(16u, speed.NumberOfBits);
                Assert.Equal(0.1, speed.ScalingFactor);
                Assert.Equal(0.0, speed.ScalingOffset);
                Assert.Equal("km/h", speed.Unit);
                NiXnetSignal temperature = cluster.Signals[1];
                Assert.Equal(NiXnetDataType.Signed, temperature.DataType);
                Assert.Equal(NiXnetByteOrder.BigEndian, cluster.Signals[2].ByteOrder);
                // This signal is big-endian and has an offset of -100.
                Assert.Equal(-100.0, cluster.Signals[2].ScalingOffset);
                Assert.Equal(NiXnetDataType.IEEEFloat, cluster.Signals[3].DataType);
                Assert.Equal("%", cluster.Signals[3].Unit);
            }
        }

        [Fact]
        public void BrowsesAnLdfDatabase()
        {
            using (NiXnetDataBase database = new NiXnetDataBase(Ldf))
            {
                NiXnetCluster cluster = database.Clusters.Single();
                Assert.Equal(NiXnetProtocol.LIN, cluster.Protocol);
                // LinMaster is a bool, so it prints as True or False.
                Assert.Equal(new[] { "BodyMaster:True", "DoorLeft:False", "DoorRight:False" },
                    cluster.Ecus.Select(e => e.Name + ":" + e.LinMaster));
                Assert.All(cluster.Ecus, e => Assert.Equal(NiXnetLinProtocolVersion.Ver_2_1, e.LinVersion));
                Assert.Equal(new[] { "WindowStatus" }, cluster.Ecus[1].FramesTansmitted.Select(f => f.Name));
                Assert.Equal(new[] { "WindowControl" }, cluster.Ecus[1].FramesReceived.Select(f => f.Name));
                Assert.Equal(new[] { "NormalTable", "DiagnosticTable" }, cluster.LinSchedules.Select(s => s.ToString()));
                Assert.All(cluster.LinSchedules, s => Assert.Equal(NiXnetLinScheduleRunMode.Continous, s.RunMode));
                Assert.All(cluster.LinSchedules, s => Assert.Equal("0", s.Priority));
                Assert.Equal(255.0, cluster.Signals[1].DefaultValue);
            }
        }

        [Fact]
        public void WritesSignalsOnCan1AndReadsThemBackOnCan2()
        {
            // The list mixes a qualified name with bare names, and FramesOrSignals later returns
            // it unchanged.
            String[] list = { "EngineData.Speed", "Temperature", "Pressure", "Brightness" };
            NiXnetSession output = new NiXnetSession(Dbc, "", list, "CAN1", NiXnetMode.SignalOutSinglePoint);
            NiXnetSession input = new NiXnetSession(Dbc, "vehicle", list, "CAN2", NiXnetMode.SignalInSinglePoint);
            Assert.Equal(list, input.FramesOrSignals);
            Assert.Equal(4u, input.NumberOfFramesOrSignals);

            output.WriteSignalSinglePoint(new[] { 88.5, -12.0, 1000.5, 42.25 });
            Tuple<Double, DateTime>[] read = input.ReadSignalSinglePoint();
            // Values are rounded to six places because they pass through scaled raw encodings;
            // Speed, for example, uses a factor of 0.1.
            Assert.Equal(new[] { 88.5, -12.0, 1000.5, 42.25 }, read.Select(r => Math.Round(r.Item1, 6)));
            // Timestamps must fall within one minute of the current UTC time.
            Assert.All(read, r => Assert.InRange(r.Item2, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1)));
            output.Dispose();
            input.Dispose();
        }

        [Fact]
        public void SetsAndReadsLinSessionProperties()
        {
            NiXnetSession session = new NiXnetSession(Ldf, "", new[] { "WindowCommand" }, "LIN1", NiXnetMode.SignalOutSinglePoint);
            // LinMaster is set and read back in both directions.
            session.LinMaster = true;
            Assert.True(session.LinMaster);
            session.LinMaster = false;
            Assert.False(session.LinMaster);
            Assert.Equal(new[] { "NormalTable", "DiagnosticTable" }, session.LinScheduleNames);
            // LinSleep is only set, never read back.
            session.LinSleep = NiXnetLinSleep.LocalSleep;
            session.Dispose();
        }
    }
}
