/*
 * Declares the P/Invoke entry points into nixnet.dll that the NiXnetDotNet wrapper calls, grouped
 * into session, system and database calls. Sessions are created, started, stopped, flushed,
 * cleared and waited on, move raw frames or single-point signal values through pointer buffers,
 * and read or write properties. Database calls open a file and read object properties. Every
 * import returns an Int32 status except nxStatusToString, which fills a caller-supplied byte
 * buffer with text. Allocate and Free wrap the HGlobal heap for the unmanaged buffers the
 * pointer-taking calls need.
 */
using System;
using System.Runtime.InteropServices;

namespace NiXnetDotNet
{
    /// <summary>
    /// Declarations of the NI-XNET C API (nixnet.dll) called by the wrapper, and the unmanaged
    /// allocate and free pair used for the session buffers.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// DllImport resolves this library name only at the first call, so a missing nixnet.dll
        /// surfaces as DllNotFoundException then, not at load time.
        /// </summary>
        const String Dll = "nixnet.dll";

        #region Session

        /// <summary>
        /// The String parameters use DllImport's default marshalling; SessionRef receives the
        /// handle that every later session call takes.
        /// </summary>
        [DllImport(Dll)]
        public static extern Int32 nxCreateSession(String DatabaseName, String ClusterName, String List, String Interface, UInt32 Mode, out UInt32 SessionRef);

        [DllImport(Dll)]
        public static extern Int32 nxStart(UInt32 SessionRef, UInt32 Scope);

        [DllImport(Dll)]
        public static extern Int32 nxStop(UInt32 SessionRef, UInt32 Scope);

        [DllImport(Dll)]
        public static extern Int32 nxClear(UInt32 SessionRef);

        [DllImport(Dll)]
        public static extern Int32 nxFlush(UInt32 SessionRef);

        [DllImport(Dll)]
        public static extern Int32 nxWait(UInt32 SessionRef, UInt32 Condition, UInt32 ParamIn, Double Timeout, out UInt32 ParamOut);

        /// <summary>
        /// Buffer is a raw pointer, so the caller must keep the memory pinned or unmanaged for the
        /// whole call; NumberOfBytesForFrames counts bytes, not frames.
        /// </summary>
        [DllImport(Dll)]
        public static extern Int32 nxWriteFrame(UInt32 SessionRef, Byte* Buffer, UInt32 NumberOfBytesForFrames, Double Timeout);

        /// <summary>
        /// SizeOfBuffer is the space available; NumberOfBytesReturned reports how much of it the
        /// driver filled.
        /// </summary>
        [DllImport(Dll)]
        public static extern Int32 nxReadFrame(UInt32 SessionRef, Byte* Buffer, UInt32 SizeOfBuffer, Double Timeout, out UInt32 NumberOfBytesReturned);

        /// <summary>
        /// Values and timestamps are filled into two separate buffers, each passed with its own
        /// size.
        /// </summary>
        [DllImport(Dll)]
        public static extern Int32 nxReadSignalSinglePoint(UInt32 SessionRef, Double* ValueBuffer, UInt32 SizeOfValueBuffer, UInt64* TimestampBuffer, UInt32 SizeOfTimestampBuffer);

        [DllImport(Dll)]
        public static extern Int32 nxWriteSignalSinglePoint(UInt32 SessionRef, Double* ValueBuffer, UInt32 SizeOfValueBuffer);

        /// <summary>
        /// PropertyValue must point to PropertySize bytes; querying nxGetPropertySize first gives
        /// the size to allocate before this call.
        /// </summary>
        [DllImport(Dll)]
        public static extern Int32 nxGetProperty(UInt32 SessionRef, UInt32 PropertyID, UInt32 PropertySize, IntPtr PropertyValue);

        [DllImport(Dll)]
        public static extern Int32 nxGetPropertySize(UInt32 SessionRef, UInt32 PropertyID, out UInt32 PropertySize);

        [DllImport(Dll)]
        public static extern Int32 nxSetProperty(UInt32 SessionRef, UInt32 PropertyID, UInt32 PropertySize, IntPtr PropertyValue);

        /// <summary>
        /// The description comes back as raw bytes of at most SizeofString, and the caller decodes
        /// them into text.
        /// </summary>
        [DllImport(Dll)]
        public static extern void nxStatusToString(Int32 Status, UInt32 SizeofString, Byte[] StatusDescription);

        #endregion

        #region System

        [DllImport(Dll)]
        public static extern Int32 nxSystemOpen(out UInt32 SystemRef);

        [DllImport(Dll)]
        public static extern Int32 nxSystemClose(UInt32 SystemRef);

        #endregion

        #region Database

        [DllImport(Dll)]
        public static extern Int32 nxdbOpenDatabase(String DatabaseName, out UInt32 DatabaseRef);

        /// <summary>
        /// CloseAllRefs is passed as a UInt32 flag rather than a bool.
        /// </summary>
        [DllImport(Dll)]
        public static extern Int32 nxdbCloseDatabase(UInt32 DatabaseRef, UInt32 CloseAllRefs);

        /// <summary>
        /// Same size-then-get pairing as the session properties, applied to any database object
        /// reference.
        /// </summary>
        [DllImport(Dll)]
        public static extern Int32 nxdbGetProperty(UInt32 DbObjectRef, UInt32 PropertyID, UInt32 PropertySize, IntPtr PropertyValue);

        [DllImport(Dll)]
        public static extern Int32 nxdbGetPropertySize(UInt32 DbObjectRef, UInt32 PropertyID, out UInt32 PropertySize);

        #endregion

        #region Memory

        /// <summary>
        /// Allocates size bytes of unmanaged memory; Free frees it.
        /// </summary>
        public static void* Allocate(UInt32 size)
        {
            // AllocHGlobal memory is not zeroed and not tracked by the garbage collector, so each
            // Allocate needs exactly one matching Free.
            return (void*)Marshal.AllocHGlobal((int)size);
        }

        public static void Free(void* memory)
        {
            // Only pointers obtained from Allocate may be passed here.
            Marshal.FreeHGlobal((IntPtr)memory);
        }

        #endregion
    }
}
