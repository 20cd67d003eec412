/*
 * Wraps the driver's property get and set calls so the object classes can read typed values,
 * strings and arrays by handle and property id. Each public getter picks either the session
 * property functions or the database ones and passes them as delegates to one shared reader.
 * ReadValue handles fixed-size values. ReadString and ReadArray first ask for the byte size, then
 * fetch into an unmanaged buffer of that size. Every driver status passes through CheckStatus, and
 * every buffer is freed in a finally block, even when that check throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NiXnetDotNet
{
    /// <summary>
    /// Class which provides low-level access to the NI XNET API.
    /// Utility methods in this class are not intended for end users.
    /// </summary>
    public class NiXnet
    {
        /// <summary>
        /// Has no instance members; the other classes call the static helpers below for every
        /// property read and write.
        /// </summary>
        public NiXnet()
        { }

        /// <summary>
        /// Shared shape of the session and database getters, so one reader serves both families;
        /// value points to size bytes of unmanaged memory that the getter fills.
        /// </summary>
        delegate Int32 PropertyGetter(UInt32 handle, UInt32 id, UInt32 size, IntPtr value);
        /// <summary>
        /// Shared shape of the size queries, used before reading strings and arrays whose length is
        /// not fixed.
        /// </summary>
        delegate Int32 PropertySizeGetter(UInt32 handle, UInt32 id, out UInt32 size);

        #region Session, system, device and interface properties

        /// <summary>
        /// Reads a fixed-size value from a session, system, device or interface handle; a negative
        /// status throws before the buffer is read.
        /// </summary>
        public static T GetValue<T>(UInt32 _handle, UInt32 _id) where T : struct
        {
            return ReadValue<T>(NativeMethods.nxGetProperty, _handle, _id);
        }

        /// <summary>
        /// Marshals the value into a buffer sized by SizeOf and hands it to nxSetProperty; an error
        /// status throws, but the buffer is still freed.
        /// </summary>
        public static void SetValue<T>(UInt32 _handle, UInt32 _id, T _value) where T : struct
        {
            UInt32 size = SizeOf<T>();
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                // A Boolean goes out as a single byte 1 or 0, matching the one-byte size from
                // SizeOf; every other type is copied by StructureToPtr, with no old contents to
                // release in the fresh buffer.
                if (_value is Boolean)
                    Marshal.WriteByte(buffer, (Boolean)(object)_value ? (Byte)1 : (Byte)0);
                else
                    Marshal.StructureToPtr(_value, buffer, false);
                CheckStatus(NativeMethods.nxSetProperty(_handle, _id, size, buffer));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static String GetStringValue(UInt32 _handle, UInt32 _id)
        {
            return ReadString(NativeMethods.nxGetProperty, NativeMethods.nxGetPropertySize, _handle, _id);
        }

        /// <summary>
        /// Returns an empty array, not null, when the property holds no elements.
        /// </summary>
        public static T[] GetArrayValue<T>(UInt32 _handle, UInt32 _id) where T : struct
        {
            return ReadArray<T>(NativeMethods.nxGetProperty, NativeMethods.nxGetPropertySize, _handle, _id);
        }

        #endregion

        #region Database properties

        public static T GetDbValue<T>(UInt32 _handle, UInt32 _id) where T : struct
        {
            return ReadValue<T>(NativeMethods.nxdbGetProperty, _handle, _id);
        }

        public static String GetDbStringValue(UInt32 _handle, UInt32 _id)
        {
            return ReadString(NativeMethods.nxdbGetProperty, NativeMethods.nxdbGetPropertySize, _handle, _id);
        }

        public static T[] GetDbArrayValue<T>(UInt32 _handle, UInt32 _id) where T : struct
        {
            return ReadArray<T>(NativeMethods.nxdbGetProperty, NativeMethods.nxdbGetPropertySize, _handle, _id);
        }

        #endregion

        #region Status

        /// <summary>
        /// Throws for an error status (negative) with the driver's description; warnings pass.
        /// </summary>
        public static void CheckStatus(Int32 _status)
        {
            if (_status < 0)
            {
                // The description is read into a fixed 2048-byte buffer.
                Byte[] description = new Byte[2048];
                NativeMethods.nxStatusToString(_status, (UInt32)description.Length, description);
                // The text ends at the first zero byte; if the buffer holds none, IndexOf gives -1
                // and Math.Max turns that into length 0, so the message is empty.
                String message = Encoding.ASCII.GetString(description, 0, Math.Max(0, Array.IndexOf(description, (Byte)0)));
                // The status code becomes the exception's ErrorCode, so callers can still tell
                // errors apart.
                throw new ExternalException(message, _status);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Booleans are one byte in the driver; other types keep their marshalled size.
        /// </summary>
        static UInt32 SizeOf<T>() where T : struct
        {
            return typeof(T) == typeof(Boolean) ? 1u : (UInt32)Marshal.SizeOf(typeof(T));
        }

        static T FromBuffer<T>(IntPtr _buffer) where T : struct
        {
            // Mirrors the one-byte encoding used by SetValue: any nonzero byte reads as true.
            if (typeof(T) == typeof(Boolean))
                return (T)(object)(Marshal.ReadByte(_buffer) != 0);
            return (T)Marshal.PtrToStructure(_buffer, typeof(T));
        }

        static T ReadValue<T>(PropertyGetter _get, UInt32 _handle, UInt32 _id) where T : struct
        {
            // For UInt32 this is 4 bytes and for Double 8; the getter is told exactly this size.
            UInt32 size = SizeOf<T>();
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                CheckStatus(_get(_handle, _id, size, buffer));
                return FromBuffer<T>(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        static String ReadString(PropertyGetter _get, PropertySizeGetter _getSize, UInt32 _handle, UInt32 _id)
        {
            UInt32 size;
            // The size query gives the string length in bytes. One extra byte is allocated so that
            // a zero can be written at offset size, even if the driver wrote no terminator.
            CheckStatus(_getSize(_handle, _id, out size));
            IntPtr buffer = Marshal.AllocHGlobal((int)size + 1);
            try
            {
                CheckStatus(_get(_handle, _id, size, buffer));
                Marshal.WriteByte(buffer, (int)size, 0);
                // PtrToStringAnsi stops at the first zero byte, so a terminator inside the data
                // cuts the string there.
                return Marshal.PtrToStringAnsi(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        static T[] ReadArray<T>(PropertyGetter _get, PropertySizeGetter _getSize, UInt32 _handle, UInt32 _id) where T : struct
        {
            UInt32 size;
            CheckStatus(_getSize(_handle, _id, out size));
            UInt32 elementSize = SizeOf<T>();
            // The element count is the byte size divided by the element size, with any remainder
            // dropped; for example, 12 bytes of UInt32 give 3 elements.
            T[] values = new T[size / elementSize];
            // An empty property returns at once, with no allocation and no second driver call.
            if (values.Length == 0)
                return values;
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                CheckStatus(_get(_handle, _id, size, buffer));
                for (int i = 0; i < values.Length; i++)
                    values[i] = FromBuffer<T>(buffer + i * (int)elementSize);
                return values;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        #endregion
    }
}
