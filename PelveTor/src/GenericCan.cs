/*
 * Base CAN adapter whose virtual methods do nothing and return neutral defaults (zero, false,
 * empty arrays), so a subclass can override only the operations its hardware supports. Device
 * details, the open state, the bit rate text and a fixed set of frame slots are kept in public
 * fields for callers to read.
 */
using System;


namespace PelveTor
{
    class GenericCan
    {

        // variable definitions
        public const uint msgBufSize = 1024; 		// size of the buffer to hold messages
        public string deviceName = "";
        public uint deviceNumber = 0;
        public uint deviceSerial = 0;
        public uint deviceVersionUpdate = 0;
        public bool portIsOpen = false;
        public string bitRate = "";
        /// <summary>
        /// The array length is fixed at 16; nothing in this class fills or resizes it.
        /// </summary>
        public CanFrame[] canFrame = new CanFrame[16];


        // overridable functions
        public virtual int Config(uint bitrate)
        {
            return 0;
        }

        public virtual UInt32 GetBitRate()
        {
            return 0;
        }


        /// <summary>
        /// The base version opens nothing, returns false and leaves portIsOpen unchanged.
        /// </summary>
        public virtual bool Open()
        {
            return false;
        }


        public virtual int Close()
        {
            return 0;
        }

        public virtual bool SetFilter(UInt32 type, UInt32 mask, UInt32 comp)
        {
            return false;
        }


        public virtual int WriteDataFrame(uint canId, byte[] data, byte length)
        {
            return 0;
        }

        public virtual int WriteFrameWaitForResponse(uint canId, byte[] data, byte length, int numRetry, uint timeBetweenRetry)
        {
            return 0;
        }

        public virtual int WriteFrameWaitForResponseConnect(uint canId, byte[] data, byte length, int numRetry, uint timeBetweenRetry)
        {
            return 0;
        }


        /// <summary>
        /// The argument defaults to 1 when omitted; the base version ignores it and returns 0.
        /// </summary>
        public virtual int WaitForWriteComplete(uint timout = 1)
        {
            return 0;
        }

        public virtual int WaitForResponse(uint timeout)
        {
            return 0;
        }


        /// <summary>
        /// Returns a non-null zero-length array with readCanId and length set to 0, so a caller
        /// gets an empty result rather than null.
        /// </summary>
        public virtual byte[] ReadDataFrame(out uint readCanId, out byte length)
        {
            byte[] data = new byte[0];
            readCanId = 0;
            length = 0;

            return data;
        }

        /// <summary>
        /// Same defaults as the overload above; timeOut is ignored here and the call returns at
        /// once.
        /// </summary>
        public virtual byte[] ReadDataFrame(out uint readCanId, out byte length, uint timeOut)
        {
            byte[] data = new byte[0];
            readCanId = 0;
            length = 0;

            return data;
        }


        public virtual void WaitForRx()
        {
            return;
        }

        public virtual void FlushRxFrames()
        {
            return;
        }

        /// <summary>
        /// Base version always reports 0.
        /// </summary>
        public virtual UInt32 FrameIsPending()
        {
            return 0;
        }


        public virtual int ActionStart()
        {
            return 0;
        }


        public virtual int ActionStop()
        {
            return 0;
        }


        public virtual int ActionReset()
        {
            return 0;
        }
    }
}
