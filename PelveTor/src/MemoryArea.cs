using System;

namespace PelveTor
{
    /// <summary>
    /// One contiguous area of an uploaded hex file: start address, byte count and 32-bit byte sum.
    /// An all-zero entry ends a checksum map.
    /// </summary>
    struct MemoryArea
    {
        public UInt32 startAddress;
        public UInt32 length;
        public UInt32 checksum;
    }
}
