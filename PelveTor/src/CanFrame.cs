using System;

namespace PelveTor
{
    /// <summary>
    /// One CAN frame as FileUploader and the CAN ports pass it: identifier, data length and the
    /// eight data bytes, allocated here.
    /// </summary>
    class CanFrame
    {
        public UInt32 id;
        public Byte length;
        public Byte[] data = new Byte[8];
    }
}
