/*
 * Declares the NI-CAN C entry points and the two frame layouts that NiUsbCan passes to the driver.
 * ncConfig and ncOpenObject address an object by name, and the handle that ncOpenObject returns is
 * what the attribute, read, write, wait, action and close calls take. ncGetHardwareInfo needs no
 * handle and queries a card and port by index. The structs' byte layouts must match the driver's
 * exactly, so their packing and offsets are fixed here.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PelveTor
{
    /// <summary>
    /// Declarations of the NI-CAN C API (nican.dll) used by NiUsbCan.
    /// </summary>
    static class NicanDll
    {
        const string Dll = "nican.dll";

        /// <summary>
        /// Frame written by ncWrite: 14 bytes, packed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NCTYPE_CAN_FRAME
        {
            /// <summary>
            /// Pack = 1 keeps the fields back to back: 4 + 1 + 1 + 8 = 14 bytes, where default
            /// packing would pad the struct to 16 to align the uint.
            /// </summary>
            public uint ArbitrationId;
            public byte IsRemote;
            public byte DataLength;
            public byte Data0;
            public byte Data1;
            public byte Data2;
            public byte Data3;
            public byte Data4;
            public byte Data5;
            public byte Data6;
            public byte Data7;
        }

        /// <summary>
        /// Frame read by ncRead: 22 bytes, the eight data bytes also seen as Data64.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 22)]
        public struct NCTYPE_CAN_STRUCT
        {
            /// <summary>
            /// Explicit offsets fix the size at 8 + 4 + 1 + 1 + 8 = 22 bytes. Data64 at offset 14
            /// holds the eight data bytes, and on a little-endian host the first data byte is its
            /// lowest byte.
            /// </summary>
            [FieldOffset(0)] public ulong Timestamp;
            [FieldOffset(8)] public uint ArbitrationId;
            [FieldOffset(12)] public byte FrameType;
            [FieldOffset(13)] public byte DataLength;
            [FieldOffset(14)] public ulong Data64;
        }

        [DllImport(Dll)]
        public static extern int ncGetHardwareInfo(uint CardIndex, uint PortIndex, uint AttrId, uint AttrSize, ref uint Attr);

        /// <summary>
        /// Attribute IDs and values are passed as parallel arrays, and NumAttrs tells the driver
        /// how many pairs to read.
        /// </summary>
        [DllImport(Dll)]
        public static extern int ncConfig(StringBuilder ObjName, uint NumAttrs, uint[] AttrIdList, uint[] AttrValueList);

        /// <summary>
        /// The name goes in a StringBuilder so it is marshalled as a writable character buffer;
        /// ObjHandle receives the handle.
        /// </summary>
        [DllImport(Dll)]
        public static extern int ncOpenObject(StringBuilder ObjName, ref uint ObjHandle);

        [DllImport(Dll)]
        public static extern int ncCloseObject(uint ObjHandle);

        [DllImport(Dll)]
        public static extern int ncSetAttribute(uint ObjHandle, uint AttrId, uint AttrSize, ref uint Attr);

        [DllImport(Dll)]
        public static extern int ncGetAttribute(uint ObjHandle, uint AttrId, uint AttrSize, ref uint Attr);

        /// <summary>
        /// DataSize gives the size of the struct being passed, 14 bytes for NCTYPE_CAN_FRAME.
        /// </summary>
        [DllImport(Dll)]
        public static extern int ncWrite(uint ObjHandle, uint DataSize, ref NCTYPE_CAN_FRAME Data);

        /// <summary>
        /// DataSize here matches the 22-byte NCTYPE_CAN_STRUCT.
        /// </summary>
        [DllImport(Dll)]
        public static extern int ncRead(uint ObjHandle, uint DataSize, ref NCTYPE_CAN_STRUCT Data);

        /// <summary>
        /// CurrentState receives the state actually reached, whether or not it matches
        /// DesiredState.
        /// </summary>
        [DllImport(Dll)]
        public static extern int ncWaitForState(uint ObjHandle, uint DesiredState, uint Timeout, ref uint CurrentState);

        [DllImport(Dll)]
        public static extern int ncAction(uint ObjHandle, uint Opcode, uint Param);
    }
}
