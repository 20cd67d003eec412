/*
 * Wraps the NicanDll native calls behind GenericCan. Static methods query hardware through
 * ncGetHardwareInfo, and instance methods drive one CAN object through CanObjHandle. Discovery is
 * chained: CheckIfCanDriverIsInstalled sets the shared driverIsInstalled flag, and
 * GetNumberDeviceConnected takes that flag and returns a device count. That count feeds
 * GetDeviceTypeConnected and GetNumberPortPrDevice, and the port array from the latter feeds
 * GetCanInterfaces. Config works on deviceName and needs no handle. Every other instance method
 * passes CanObjHandle, which only Open fills.
 */
using System.Collections.Generic;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PelveTor
{
	// Summary:
	//     This class provide functions to communicate with NI CAN adapter
    class NiUsbCan : GenericCan
    {  
		/// <summary>
		/// Stays 0 until ncOpenObject in Open fills it. Every read, write, wait, attribute and
		/// action call passes it.
		/// </summary>
		public uint CanObjHandle = 0;
        private StringBuilder ObjName = new StringBuilder("CAN0");
        private StringBuilder StatusStr = new StringBuilder(1024);
        // Summary:
        //     This function tells the user if the NI CAN driver is installed
        //     or not
		private static bool driverIsInstalled = false;
        /// <summary>
        /// Only whether the native call throws matters here, since stat is ignored. Any exception,
        /// such as the library failing to load, marks the driver as absent. The result is cached in
        /// driverIsInstalled for the DriverIsInstalled property.
        /// </summary>
        public static bool CheckIfCanDriverIsInstalled()
        {
            uint numDevice = 0;
			int stat;
			try{
				stat = NicanDll.ncGetHardwareInfo(1, 1, 0x80020002, 4, ref numDevice);
				driverIsInstalled = true;
			}
			catch{
				driverIsInstalled = false;
			}
			return driverIsInstalled;
        }

        // Summary:
        //     If the NI CAN driver is installed, the function call the
        //     underlying C library function and return the number of devices of any
        //     type connected to the PC
        //
		public static string[] hwInfo = new string[4];
		public static string[,] interfaces = new string[4, 4];
		public static uint numDevices = 0;
        /// <summary>
        /// The return value is the static numDevices, not the local. When driverInstalled is false
        /// it is whatever an earlier successful call stored, or 0 if there was none. The native
        /// status is not checked.
        /// </summary>
        public static uint GetNumberDeviceConnected(bool driverInstalled)
        {
            uint numDevice = 0;
			int stat=0;
			if(driverInstalled)
			{
				stat = NicanDll.ncGetHardwareInfo(1, 1, 0x80020002, 4, ref numDevice);
				numDevices = numDevice;
			}
			return numDevices;
        }

        // Summary:
        //     Retrieves the device type, based on the number of devices given
        //     in the argument
        //
        // Parameters:
        //   numDevices:
        //     Number of devices connected
        //
        // Returns:
        //     An array of strings, each entry is a device type from 1 to
        //     number of devices. In the following format: "NI USB-85xx"
        public static string[] GetDeviceTypeConnected(uint numDevices)
        {
			// This local array shadows the static hwInfo field, so the static one is never
			// updated. Device number i (1-based for the native call) lands in slot i-1. Slots past
			// numDevices stay null.
			string[] hwInfo = new string[4];
            uint hwInfoCanDeviceType = 0;
            int stat = 0;
            for (int i = 1; i <= numDevices; i++)
            {
                stat = NicanDll.ncGetHardwareInfo((uint)i, 1, 0x80020005, 4, ref hwInfoCanDeviceType);
                // The numeric type code is mapped to a display name. Codes outside 0 to 4 give an
                // empty string.
                switch (hwInfoCanDeviceType)
                {
                    case 0:
                        hwInfo[i-1] = "SERIES 1";
                        break;
                    case 1:
                        hwInfo[i-1] = "SERIES 2";
                        break;
                    case 2:
                        hwInfo[i - 1] = "NI USB-847x";
                        break;
                    case 3:
                        hwInfo[i - 1] = "NI USB-847x(s)";
                        break;
                    case 4:
                        hwInfo[i - 1] = "XNET";
                        break;
                    default:
                        hwInfo[i-1] = "";
                        break;
                }
                
            }
			return hwInfo;
        }

        // Summary:
        //     Retrieves the number of ports for all connected devices from 1 to 
        //     numDevices
        //
        // Parameters:
        //   numDevices:
        //     Number of devices connected
        //
        // Returns:
        //     An array where every entry is the number of ports for every
        //     device
        public static uint[] GetNumberPortPrDevice(uint numDevices)
        {
            int stat = 0;
            uint hwInfoNumPorts = 0;
			// Fixed four-entry result. Entries past numDevices stay 0.
			uint[] numPorts = new uint[4];
            for (int i = 1; i <= numDevices; i++)
            {
                // The device index is passed 1-based and stored 0-based. The status is ignored.
                stat = NicanDll.ncGetHardwareInfo((uint)i, 1, 0x80020006, 4, ref hwInfoNumPorts);
                numPorts[i-1]=hwInfoNumPorts;
            }
			return numPorts;
        }

        // Summary:
        //     Retrieves the name of every CAN interface for all connected devices
        //
        // Parameters:
        //   numDevices:
        //     Number of devices connected
        //   numPorts:
        //     Array with number of ports per connected device
        //
        // Returns:
        //     List with all CAN interface names
        public static List<string> GetCanInterfaces(uint numDevices, uint[] numPorts)
        {
            int stat = 0;
            uint hwInfoNumPorts = 0;
			// This local list shadows the static interfaces array. Devices and ports are both
			// numbered from 1 for the native call, while numPorts is indexed from 0, so
			// numPorts[0] is the port count of device 1.
			List<string> interfaces = new List<string>();
            for(int i=1;i<=numDevices;i++)
            {
                for(int j=1;j<=numPorts[i-1];j++)
                {
                    stat = NicanDll.ncGetHardwareInfo((uint)i, (uint)j,0x80020008, 4, ref hwInfoNumPorts);
                    // The number returned for each port is appended to "CAN", so a value of 1
                    // gives "CAN1", the same form as the ObjName default.
                    interfaces.Add("CAN"+hwInfoNumPorts.ToString());
                }
                
            }
			return interfaces;
        }
		
		public static bool DriverIsInstalled 
		{ 
			get { return driverIsInstalled; } 
		}
		//The following functions are implemented from the CanAPI for communicating with NI CAN.
	    public static uint GetHwSerialInfo(uint cardNum, uint portNum)
        {   
            
            uint hwInfoSerialNum = 0;
            // The serial, major, minor and update queries differ only in the attribute they pass.
            // Each starts its variable at 0 and does not check the status.
            int stat = NicanDll.ncGetHardwareInfo(cardNum, portNum, 0x80020003, 4, ref hwInfoSerialNum);	
            return hwInfoSerialNum;
        }
 
        public static uint GetVersionMajor(uint cardNum, uint portNum)
        {
            uint hwInfoMajorVersion = 0;
            int stat = NicanDll.ncGetHardwareInfo(cardNum, portNum, 0x80020009, 4, ref hwInfoMajorVersion);	
            return hwInfoMajorVersion;
        }

        public static uint GetVersionMinor(uint cardNum, uint portNum)
        {	
            uint hwInfoMinorVersion = 0;
            int stat = NicanDll.ncGetHardwareInfo(cardNum, portNum, 0x8002000A, 4, ref hwInfoMinorVersion);	
            return hwInfoMinorVersion;
        }

        public static uint GetVersionUpdate(uint cardNum, uint portNum)
        {
            uint hwInfoupdate = 0;
            int stat = NicanDll.ncGetHardwareInfo(cardNum, portNum, 0x8002000B, 4, ref hwInfoupdate);	
            return hwInfoupdate;
        }

        public override int Config(uint bitrate)
        {
		    // bitRate keeps the text form of the rate, so 500000 becomes "500000".
		    bitRate = Convert.ToString(bitrate);
            // ncConfig works on the object name in deviceName, not on CanObjHandle, so no open
            // handle is needed. The two attribute IDs pair by index with values: the first gets
            // bitrate and the second gets 0.
            StringBuilder CfgBuf = new StringBuilder(deviceName);
            uint numAttr = 2;
            uint[] attribs = new uint[2] { 0x80000007, 0x80000006};
			uint[] values = new uint[2] {bitrate,0};
            int stat = NicanDll.ncConfig(CfgBuf, numAttr, attribs, values);
            return stat;
        }

        public override uint GetBitRate()
        {
            uint val = 0;
            // Any non-zero status gives 0 instead of the attribute value.
            int stat = NicanDll.ncGetAttribute(CanObjHandle, 0x80000007, 4, ref val);
            if (stat == 0) return val;
            else return 0;
        }

        public override int WaitForWriteComplete(uint timout = 1)
        {
            uint state = 0;
            // Waits for state 2 for up to timout. Callers get the returned status, not the state
            // value.
            int stat = NicanDll.ncWaitForState(CanObjHandle, 2, timout, ref state);
            return stat;
        }

        public override bool Open()
        {
            StringBuilder ObjBuf = new StringBuilder(deviceName);
            int stat = NicanDll.ncOpenObject(ObjBuf, ref CanObjHandle);
            // A non-negative status, including a positive one, counts as success. The result of
            // ActionStart is not checked, so portIsOpen and the true result depend only on
            // ncOpenObject.
            if (stat >= 0)
            {
                uint RxId = 0;
                uint RxIdMask = 0x03E0FFFF;
                uint RxComp = 0x03C00000;
                // These are the same three attributes, written in the same order, that SetFilter
                // writes.
                NicanDll.ncSetAttribute(CanObjHandle, 0x80010015, 4, ref RxId);
                NicanDll.ncSetAttribute(CanObjHandle, 0x80010014, 4, ref RxIdMask);
                NicanDll.ncSetAttribute(CanObjHandle, 0x80010013, 4, ref RxComp);
                stat = ActionStart();
                portIsOpen = true;
                return true;
            }
            return false;
        }
		
		public override bool SetFilter(uint type, uint mask, uint comp)
		{
			// If the stop returns a negative status, nothing is written and false is returned. The
			// restart status is not checked.
			int stat = ActionStop();//stop our communication to set the specified filter.
			if(stat >= 0)
			{
				NicanDll.ncSetAttribute(CanObjHandle, 0x80010015, 4, ref type);
				NicanDll.ncSetAttribute(CanObjHandle, 0x80010014, 4, ref mask);
				NicanDll.ncSetAttribute(CanObjHandle, 0x80010013, 4, ref comp);
				stat =ActionStart();//resume our communication
				return true;
			}
			return false;
		}

        public override int Close()
        {
            // portIsOpen is cleared whatever ncCloseObject returns. CanObjHandle keeps its old
            // value.
            int stat = NicanDll.ncCloseObject(CanObjHandle);
            portIsOpen = false;
            return stat;
        }

        public override int WriteDataFrame(UInt32 canId, byte[] data, byte length)
        {
            // All eight bytes of data are copied whatever length is, so data needs at least 8
            // entries. Only DataLength tells the driver how many of them count. The frame is sent
            // with IsRemote 0.
            NicanDll.NCTYPE_CAN_FRAME txFrame = new NicanDll.NCTYPE_CAN_FRAME();
            txFrame.ArbitrationId = canId;
            txFrame.IsRemote = 0;
            txFrame.Data0 = data[0];
            txFrame.Data1 = data[1];
            txFrame.Data2 = data[2];
            txFrame.Data3 = data[3];
            txFrame.Data4 = data[4];
            txFrame.Data5 = data[5];
            txFrame.Data6 = data[6];
            txFrame.Data7 = data[7];
            txFrame.DataLength = length;
            int stat = NicanDll.ncWrite(CanObjHandle, 14, ref txFrame);
            return stat;
        }

        public override int WriteFrameWaitForResponse(UInt32 canId, byte[] data, byte length, int numRetry, uint timeBetweenRetry)
        {
            int stat = 0;
            uint state = 0;
            // With numRetry 2 the frame is sent up to three times (at 2, 1 and 0). Each send is
            // followed by a wait of timeBetweenRetry for state 1. A zero status ends the loop
            // early, and the last wait's status is returned.
            while (numRetry >= 0)
            {
                WriteDataFrame(canId, data, length);
                stat = NicanDll.ncWaitForState(CanObjHandle, 1, timeBetweenRetry, ref state);
                if (stat == 0)
                {
                    break;
                }
                numRetry--;
            }
            return stat;
        }

        /// <summary>
        /// Same retry loop as WriteFrameWaitForResponse.
        /// </summary>
        public override int WriteFrameWaitForResponseConnect(UInt32 canId, byte[] data, byte length, int numRetry, uint timeBetweenRetry)
        {
            int stat = 0;
            uint state = 0;
            while (numRetry >= 0)
            {
                WriteDataFrame(canId, data, length);
                stat = NicanDll.ncWaitForState(CanObjHandle, 1, timeBetweenRetry, ref state);
                if (stat == 0)
                {
                    break;
                }
                numRetry--;
            }
            return stat;
        }
		
		public override int WaitForResponse(uint timeout)
		{
			int stat = 0;
            uint state = 0;
			// A single wait for the same state 1 that the retry loops use.
			stat = NicanDll.ncWaitForState(CanObjHandle, 1, timeout, ref state);
			return stat;
		}
				
		public override void FlushRxFrames()
		{
			// Reads and discards one frame per pass until FrameIsPending returns 0. The read
			// status is ignored.
			while(FrameIsPending() != 0){
				
				NicanDll.NCTYPE_CAN_STRUCT rxFrame = new NicanDll.NCTYPE_CAN_STRUCT();
				NicanDll.ncRead(CanObjHandle, 22, ref rxFrame);
			}
		}
		
		public override uint FrameIsPending()
		{
			uint val = 0;
			// The attribute value is returned as read. The status is ignored, so val keeps its
			// starting 0 on a failed call that does not fill it.
			int stat = NicanDll.ncGetAttribute (CanObjHandle, 0x80000011,4, ref val);
			return val;
		}

		public override void WaitForRx()
		{
			uint val=0;
			// Busy-polls FrameIsPending with no delay or timeout, and returns only once it is
			// non-zero.
			while(val == 0)
			{
				val = FrameIsPending();
			}
			return;
		}
		
        public override byte[] ReadDataFrame(out uint readCanId, out byte length)
        {
            Byte[] data = new Byte[8];
            NicanDll.NCTYPE_CAN_STRUCT rxFrame = new NicanDll.NCTYPE_CAN_STRUCT();
            // The read status is ignored, and the ID and length are taken from the frame as
            // filled.
            int stat = NicanDll.ncRead(CanObjHandle, 22, ref rxFrame);
            readCanId = rxFrame.ArbitrationId;
            length = rxFrame.DataLength;
            for (byte i = 0; i < rxFrame.DataLength; i++)
            {
                // Data64 holds the payload as one integer, and byte i is taken from bits 8*i
                // upward, low byte first. For example, Data64 0x0201 with length 2 gives data
                // {0x01, 0x02}. Bytes from DataLength onward stay 0.
                data[i] = (byte)(rxFrame.Data64 >> (i * 8));
            }
            return data;
        }

        public override int ActionStart()
        {
            // ActionStart, ActionStop and ActionReset each pass their own action code with a 0
            // parameter and return the driver status unchanged.
            int stat = NicanDll.ncAction(CanObjHandle, 0x80000001, 0);
            return stat;
        }

        public override int ActionStop()
        {
            int stat = NicanDll.ncAction(CanObjHandle, 0x80000002, 0);
            return stat;
        }

        public override int ActionReset()
        {
            int stat = NicanDll.ncAction(CanObjHandle, 0x80000003, 0);
            return stat;
        }
    }
}
