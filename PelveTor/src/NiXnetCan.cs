/*
 * Implements GenericCan on NiXnetDotNet with two stream sessions on deviceName, one for incoming
 * and one for outgoing frames. Frames are converted to and from the 24-byte XNetRawCanStruct_t
 * layout by marshalling. Open must run first, because Config sets the bit rate on and starts the
 * sessions that Open creates, and Close stops them and drops both references. The write-and-wait
 * methods keep their reply in RxData, RxCanId and RxLength and set frameIsPending. The next
 * ReadDataFrame call, of any form, then returns that kept frame instead of reading. Static
 * discovery methods build a new NiXnetSystem on each call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NiXnetDotNet;

namespace PelveTor
{
	class NiXnetCan : GenericCan
	{
		/// <summary>
		/// RxData, RxLength and RxCanId hold the frame captured by the write-and-wait methods.
		/// frameIsPending says whether a read still has to hand that frame back.
		/// </summary>
		private byte[] RxData = new byte[8];
		private byte RxLength = 0;
		private uint RxCanId = 0;
		private bool frameIsPending = false;
        private NiXnetSession xNetSessionOutStream = null;
        private NiXnetSession xNetSessionInStream = null;
		private static bool driverIsInstalled = false;
		/// <summary>
		/// An 8-byte timestamp and a 4-byte ID come first, then four single-byte fields, then eight
		/// payload bytes at offsets 16 to 23. Data64 overlaps those eight bytes, so it and Data0 to
		/// Data7 are two views of the same memory. Size fixes the whole struct at 24 bytes,
		/// matching the read buffers.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Size = 24)]
		public struct XNetRawCanStruct_t
		{
			[FieldOffset(0)]	public UInt64	TimeStamp;
			[FieldOffset(8)]	public UInt32	ArbitrationId;
			[FieldOffset(12)]	public byte FrameType;
			[FieldOffset(13)]   public byte Flags;
			[FieldOffset(14)]   public byte Info;
			[FieldOffset(15)]   public byte DataLength;
			[FieldOffset(16)]	public byte Data0;
			[FieldOffset(17)]	public byte Data1;
			[FieldOffset(18)]	public byte Data2;
			[FieldOffset(19)]	public byte Data3;
			[FieldOffset(20)]	public byte Data4;
			[FieldOffset(21)]	public byte Data5;
			[FieldOffset(22)]	public byte Data6;
			[FieldOffset(23)]	public byte Data7;
			[FieldOffset(16)]	public UInt64 Data64;
		}

        public static bool CheckIfCanDriverIsInstalled()
        {
            // The driver counts as installed if constructing NiXnetSystem does not throw. The
            // result is cached for DriverIsInstalled.
            try
            {
                NiXnetSystem sys = new NiXnetSystem();
				driverIsInstalled = true;
			}
            catch
            {
				driverIsInstalled = false;
            }
			return driverIsInstalled;
        }


		public static bool DriverIsInstalled
		{
			get { return driverIsInstalled; }
		}
		public static string[] hwInfo = new string[4]; 
		public static uint[] numPorts = new uint[4];
		public static string[,] interfaces = new string[4,4];
		public static uint numDevices = 0;
		/// <summary>
		/// Counts the devices listed by sys.ListDevices. The device array is filled but not
		/// returned, and the static numDevices is not updated. Returns 0 when driverInstalled is
		/// false.
		/// </summary>
		public static uint GetNumberDeviceConnected(bool driverInstalled)
		{
			NiXnetDevice[] device = new NiXnetDevice[4];
			uint num = 0;
			if(driverInstalled)
			{
				NiXnetSystem sys = new NiXnetSystem();
				foreach (NiXnetDevice dev in sys.ListDevices())
				{
				device[num] = dev;
				num++;
				}
			}
			return num;
		}

		/// <summary>
		/// numDevice is not used. One product name is returned per listed device, so the array
		/// length is the number of devices seen at the time of the call.
		/// </summary>
		public static string[] GetDeviceTypeConnected(uint numDevice)
		{
			NiXnetSystem sys = new NiXnetSystem();
			List<string> hw = new List<string>();
			
			foreach (NiXnetDevice dev in sys.ListDevices())
			{
				hw.Add(dev.ProductName);
			}
			return hw.ToArray();
		}

		/// <summary>
		/// numDevices is not used. Each listed device's interfaces are counted, and the counts come
		/// back in listing order, so two devices with 2 and 1 interfaces give {2, 1}.
		/// </summary>
		public static uint[] GetNumberPortPrDevice(uint numDevices)
		{	
			NiXnetSystem sys = new NiXnetSystem();
			NiXnetDevice[] device = new NiXnetDevice[4];
			List<uint> num = new List<uint>();
			
			uint cnt = 0;
			foreach (NiXnetDevice dev in sys.ListDevices())
			{
				device[cnt] = dev;
				cnt++;
			}
			for(uint i=0;i<cnt;i++)
			{
				uint ncnt = 0;
				foreach (NiXnetInterface iface in device[i].Interfaces)
				{
					ncnt++;
				}
				num.Add(ncnt);
			}
			return num.ToArray();
		}

		/// <summary>
		/// Both arguments are unused. Interface names are gathered device by device in listing
		/// order, each as the interface's Name reports it.
		/// </summary>
		public static List<string> GetCanInterfaces(uint numDevices,uint[] numPorts)
		{
			NiXnetSystem sys = new NiXnetSystem();
			NiXnetDevice[] device = new NiXnetDevice[4];
			List<string> iFaces = new List<string>();
			
			uint cnt = 0;
			foreach (NiXnetDevice dev in sys.ListDevices())
			{
				device[cnt] = dev;
				cnt++;
			}
			for(uint i=0;i<cnt;i++)
			{
				foreach (NiXnetInterface iface in device[i].Interfaces)
				{
					iFaces.Add(iface.Name);
				}
			}
			return iFaces;
		}

        /// <summary>
        /// Both sessions use the same database and list arguments on interface deviceName, one in
        /// FrameInStream mode for reading and one in FrameOutStream mode for writing. They are
        /// created but not started, and portIsOpen is not set here, since Config does both. A
        /// constructor exception propagates to the caller rather than producing a false result.
        /// </summary>
        public override bool Open()
        {
            string[] emptyArrayInit = new string[1] { "" };
            xNetSessionInStream = new NiXnetSession(":memory:", "", emptyArrayInit, deviceName, NiXnetMode.FrameInStream);
            xNetSessionOutStream = new NiXnetSession(":memory:", "", emptyArrayInit, deviceName, NiXnetMode.FrameOutStream);
            return true;
        }

        public override int Close()
        {
            // Stops output, then input. Both sessions must exist, so Close needs a prior Open. The
            // result is always 0.
            xNetSessionOutStream.Stop(NiXnetScope.Normal);
            xNetSessionInStream.Stop(NiXnetScope.Normal);
            xNetSessionInStream = null;
            xNetSessionOutStream = null;
            portIsOpen = false;
            return 0;
        }

        public override int Config(uint bitrate)
        {
			bitRate = Convert.ToString(bitrate);
            // Sets the same rate on both sessions before starting them, output first. Open must
            // already have created the sessions, and portIsOpen is set here rather than in Open.
            xNetSessionOutStream.CanBitrate = bitrate;
            xNetSessionInStream.CanBitrate = bitrate;
            xNetSessionOutStream.Start(NiXnetScope.Normal);
            xNetSessionInStream.Start(NiXnetScope.Normal);
            portIsOpen = true;
            return 0;
        }

        public override byte[] ReadDataFrame(out uint readCanId, out byte length)
        {
            XNetRawCanStruct_t rxCanFrame= new XNetRawCanStruct_t();
            Byte[] data = new Byte[8];
            Byte[] readData = new Byte[24];
            UInt32[] infoArray = new uint[1];
            // A frame kept by a write-and-wait call is returned first, as stored, and
            // frameIsPending is cleared.
            if (frameIsPending == false)
            {
                // The timeout here is fixed at 0.03 regardless of callers. One 24-byte raw frame is
                // read, so frames queued behind it stay for the next read. On timeout the buffer
                // stays zeroed, so the result is ID 0 and length 0.
                xNetSessionInStream.ReadFrame(readData, infoArray, 0.03);
                // fromBytes maps the 24-byte buffer onto the struct. All eight payload bytes are
                // copied into a fresh array, whatever DataLength says.
                rxCanFrame = fromBytes(readData);
                data[0] = rxCanFrame.Data0;
                data[1] = rxCanFrame.Data1;
                data[2] = rxCanFrame.Data2;
                data[3] = rxCanFrame.Data3;
                data[4] = rxCanFrame.Data4;
                data[5] = rxCanFrame.Data5;
                data[6] = rxCanFrame.Data6;
                data[7] = rxCanFrame.Data7;
                readCanId = rxCanFrame.ArbitrationId;
                length = rxCanFrame.DataLength;
                return data;
            }
            else
            {
                readCanId = RxCanId;
                length = RxLength;
                frameIsPending = false;
                return RxData;
            }
        }

        /// <summary>
        /// The timeOut argument is in seconds and is passed on to the read.
        /// </summary>
        public byte[] ReadDataFrameFloatTimeout(out uint readCanId, out byte length, double timeOut)
        {
            XNetRawCanStruct_t rxCanFrame = new XNetRawCanStruct_t();
            Byte[] data = new Byte[8];
            Byte[] readData = new Byte[24];
            UInt32[] infoArray = new uint[1];
            // Same logic as ReadDataFrame, except that the caller's timeout is passed to the read
            // unchanged.
            if (frameIsPending == false)
            {
                xNetSessionInStream.ReadFrame(readData, infoArray, timeOut);
                rxCanFrame = fromBytes(readData);
                data[0] = rxCanFrame.Data0;
                data[1] = rxCanFrame.Data1;
                data[2] = rxCanFrame.Data2;
                data[3] = rxCanFrame.Data3;
                data[4] = rxCanFrame.Data4;
                data[5] = rxCanFrame.Data5;
                data[6] = rxCanFrame.Data6;
                data[7] = rxCanFrame.Data7;
                readCanId = rxCanFrame.ArbitrationId;
                length = rxCanFrame.DataLength;
                return data;
            }
            else
            {
                readCanId = RxCanId;
                length = RxLength;
                frameIsPending = false;
                return RxData;
            }
        }

        public override byte[] ReadDataFrame(out uint readCanId, out byte length, uint timeOut)
        {
            XNetRawCanStruct_t rxCanFrame = new XNetRawCanStruct_t();
            Byte[] data = new Byte[8];
            Byte[] readData = new Byte[24];
            UInt32[] infoArray = new uint[1];
            // timeOut is in milliseconds, as for NI-CAN; the driver takes seconds: 25 gives 0.025.
            double time = timeOut / 1000.0;
            // The kept-frame path returns at once and ignores timeOut.
            if (frameIsPending == false)
            {
                xNetSessionInStream.ReadFrame(readData, infoArray, time);
                rxCanFrame = fromBytes(readData);
                data[0] = rxCanFrame.Data0;
                data[1] = rxCanFrame.Data1;
                data[2] = rxCanFrame.Data2;
                data[3] = rxCanFrame.Data3;
                data[4] = rxCanFrame.Data4;
                data[5] = rxCanFrame.Data5;
                data[6] = rxCanFrame.Data6;
                data[7] = rxCanFrame.Data7;
                readCanId = rxCanFrame.ArbitrationId;
                length = rxCanFrame.DataLength;
                return data;
            }
            else
            {
                readCanId = RxCanId;
                length = RxLength;
                frameIsPending = false;
                return RxData;
            }
        }

        public override void FlushRxFrames()
        {
            // Empties only the driver's input queue. A frame held in RxData with frameIsPending
            // set survives the flush.
            xNetSessionInStream.FlushQueue();
        }

        public override uint FrameIsPending()
        {
            // Reports only the kept frame, as 1 or 0. Frames still queued in the driver are not
            // counted.
            return frameIsPending ? 1u : 0u;
        }

        public override int WriteDataFrame(uint canId, byte[] data, byte length)
        {
            // FrameType, Flags and Info are zeroed, and the timestamp stays 0 from construction.
            // All eight data bytes are copied, so data needs at least 8 entries. The result is
            // always 0, whatever the write does.
            XNetRawCanStruct_t txCanFrame = new XNetRawCanStruct_t();
            txCanFrame.ArbitrationId = canId;
            txCanFrame.FrameType = 0;
            txCanFrame.Flags = 0;
            txCanFrame.Info = 0;
            txCanFrame.Data0 = data[0];
            txCanFrame.Data1 = data[1];
            txCanFrame.Data2 = data[2];
            txCanFrame.Data3 = data[3];
            txCanFrame.Data4 = data[4];
            txCanFrame.Data5 = data[5];
            txCanFrame.Data6 = data[6];
            txCanFrame.Data7 = data[7];
            txCanFrame.DataLength = length;
            xNetSessionOutStream.WriteFrame(getBytes(txCanFrame));
            return 0;
        }

        public override int WriteFrameWaitForResponse(uint canId, byte[] data, byte length, int numRetry, uint timeBetweenRetry)
        {
            // Attempts end at the first frame read, which is kept. The kept read is marked as
            // pending even if every attempt timed out.
            while (numRetry >= 0)
            {
                // The queue is flushed before the write, so a reply that arrives at once is kept.
                xNetSessionInStream.FlushQueue();
                WriteDataFrame(canId, data, length);
                // timeBetweenRetry goes to the millisecond ReadDataFrame, so 25 waits 0.025 s per
                // attempt. With numRetry 1, up to two attempts are made.
                RxData = ReadDataFrame(out RxCanId, out RxLength, timeBetweenRetry);
                numRetry--;
                // A timed-out read leaves length 0.
                if (RxLength != 0)
                    break;
            }
            frameIsPending = true;
            return 0;
        }
		
		public override int WriteFrameWaitForResponseConnect(uint canId, byte[] data, byte length, int numRetry, uint timeBetweenRetry)
        {
            UInt32[] infoArray = new uint[1];
            // Flushed once before the loop, unlike WriteFrameWaitForResponse, so replies to
            // earlier attempts can still be read in later ones. Attempts end at the first frame read.
            xNetSessionInStream.FlushQueue();
            while (numRetry >= 0)
            {
                WriteDataFrame(canId, data, length);
                // Waits up to 0.005 s for transmission to finish, then reads for a fixed 0.03 s.
                // timeBetweenRetry is not used in this method.
                xNetSessionOutStream.Wait((UInt32)NiXnetCondition.TransmitComplete, 0, 0.005, infoArray);
                RxData = ReadDataFrameFloatTimeout(out RxCanId, out RxLength, 0.03);
                numRetry--;
                if (RxLength != 0)
                    break;
            }
            frameIsPending = true;
            return 0;
        }
		
		public override int WaitForWriteComplete(uint timeout = 1)
		{
			UInt32[] statusArray = new uint[1];
			// timeout is in milliseconds and is converted to seconds, so the default of 1 waits up
			// to 0.001 s. The wait result is not checked, and 0 is returned.
			double time = (timeout / 1000.0);
            xNetSessionOutStream.Wait((UInt32)NiXnetCondition.TransmitComplete, 0, time, statusArray);
            return 0;
		}

        private Byte[] getBytes(XNetRawCanStruct_t str)
        {
            // The struct is copied through unmanaged memory. Marshal.SizeOf gives 24 from the
            // explicit layout, StructureToPtr writes the struct, and the bytes are copied back
            // before the block is freed.
            int size = Marshal.SizeOf(str);
            byte[] arr = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(str, ptr, true);
            Marshal.Copy(ptr, arr, 0, size);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }

        private XNetRawCanStruct_t fromBytes(Byte[] array)
        {
            // This is the reverse of getBytes: the first 24 bytes of array go to unmanaged memory
            // and PtrToStructure rebuilds the struct. array must therefore hold at least 24 bytes.
            XNetRawCanStruct_t str = new XNetRawCanStruct_t();
            int size = Marshal.SizeOf(str);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(array, 0, ptr, size);
            str = (XNetRawCanStruct_t)Marshal.PtrToStructure(ptr, str.GetType());
            Marshal.FreeHGlobal(ptr);
            return str;
        }
    }
}
