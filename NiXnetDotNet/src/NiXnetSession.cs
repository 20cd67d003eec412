using System;

namespace NiXnetDotNet
{
    /// <summary>
    /// Represents a NI-XNET communication session.
    /// </summary>
    public class NiXnetSession : IDisposable
    {
        /// <summary>
        /// Session handle used by every call in this class and cleared on dispose.
        /// </summary>
        UInt32 m_handle;

        /// <summary>
        /// Creates the session (nxCreateSession); the list items are joined with commas.
        /// </summary>
        public NiXnetSession(String _database, String _cluster, String[] _list, String _interface, NiXnetMode _mode)
        {
            NiXnet.CheckStatus(NativeMethods.nxCreateSession(_database, _cluster, String.Join(",", _list), _interface, (UInt32)_mode, out m_handle));
        }

        #region Methods

        #region StartStop

        /// <summary>
        /// Starts communicaion based on the scope defined by the user.
        /// </summary>
        /// <param name="_scope"><see cref="NiXnetScope" /></param>
        public void Start(NiXnetScope _scope)
        {
            NiXnet.CheckStatus(NativeMethods.nxStart(m_handle, (UInt32)_scope));
        }

        /// <summary>
        /// Stops communication based on the scope defined by the user.
        /// </summary>
        /// <param name="_scope"><see cref="NiXnetScope" /></param>
        public void Stop(NiXnetScope _scope)
        {
            NiXnet.CheckStatus(NativeMethods.nxStop(m_handle, (UInt32)_scope));
        }
        #endregion

        #region FramesOrSignals

        /// <summary>
        /// The number of signals to read/write.
        /// </summary>
        /// <returns>UInt32</returns>
        public UInt32 NumberOfFramesOrSignals
        {
            get { return NiXnet.GetValue<UInt32>(m_handle, 0x00100005u); }
        }

        /// <summary>
        /// String array of signal names queued up in the session.
        /// </summary>
        /// <returns>A String array based on the Signals set in the session.</returns>
        public String[] FramesOrSignals
        {
            // Splits the list on commas; an empty string gives one empty element, not an empty
            // array.
            get
            {
                String signals = NiXnet.GetStringValue(m_handle, 0x04100003u);
                return signals.Split(',');
            }
        }

        #endregion
        #region Interface properties
        
        /// <summary>
        /// Determines whether LIN communication is master or slave.
        /// </summary>
        /// <returns>The current state of LIN communication</returns>
        public Boolean LinMaster
        {
            get { return NiXnet.GetValue<Boolean>(m_handle, 0x02100072u); }
            set { NiXnet.SetValue<Boolean>(m_handle, 0x02100072u, value); }
        }
        
        /// <summary>
        /// Sets the bit rate for the CAN frame communication.
        /// </summary>
        /// <returns>The current bit rate</returns>
        public UInt32 CanBitrate
        {
            get { return NiXnet.GetValue<UInt32>(m_handle, 0x00100016u); }
            set { NiXnet.SetValue<UInt32>(m_handle, 0x00100016u, value); }
        }

        /// <summary>
        /// The LIN schedule names in Priority order specified as a commma separated list.
        /// </summary>
        /// <returns>String array of schedule names specified in the session</returns>
        public String[] LinScheduleNames
        {
            get
            {
                String scheduleNames = NiXnet.GetStringValue(m_handle, 0x04100075u);
                // Split the same way as FramesOrSignals, so an empty list gives a single empty
                // name.
                return scheduleNames.Split(',');
            }
        }

        /// <summary>
        /// Sets the LIN sleep state of the interface.
        /// </summary>
        public NiXnetLinSleep LinSleep
        {
            // Write-only; the enum is passed to the driver as its underlying number.
            set { NiXnet.SetValue<UInt32>(m_handle, 0x00100073u, (UInt32)value); }
        }

        #endregion

        #region ReadSignalSinglePoint

        /// <summary>
        /// Reads signal values synchronously.
        /// </summary>
        /// <returns>Signal value and timestamp</returns>
        public unsafe Tuple<Double, DateTime>[] ReadSignalSinglePoint()
        {
            // One slot for each item in the session's frame or signal list, read again on every
            // call.
            Tuple<Double, DateTime>[] returnTuple = new Tuple<double, DateTime>[NiXnet.GetValue<UInt32>(m_handle, 0x00100005u)];
            // Unmanaged buffers, freed in the finally block whether the read succeeds or throws.
            Double* signalValues   = (Double*)NativeMethods.Allocate((UInt32)returnTuple.Length * sizeof(Double));
            UInt64* timestamps     = (UInt64*)NativeMethods.Allocate((UInt32)returnTuple.Length * sizeof(UInt64));
            try
            {
                // One size is used for both buffers, which is right only because Double and UInt64
                // are both 8 bytes; three signals give 24 bytes.
                UInt32 arrayBufferSize = (UInt32)returnTuple.Length * sizeof(UInt64);
                NiXnet.CheckStatus(NativeMethods.nxReadSignalSinglePoint(m_handle, signalValues, arrayBufferSize, timestamps, arrayBufferSize));
                for (int i = 0; i < returnTuple.Length; i++)
                {
                    // The driver's timestamp counts 100 ns units since 1601-01-01 UTC.
                    DateTime timestamp = DateTime.FromFileTimeUtc((Int64)(timestamps[i]));
                    returnTuple[i] = Tuple.Create(signalValues[i], timestamp);
                }
                return returnTuple;
            }
            finally
            {
                NativeMethods.Free(signalValues);
                NativeMethods.Free(timestamps);
            }
        }
        #endregion

        #region WriteSignalSinglePoint

        /// <summary>
        /// Writes an array of signal values synchronously.
        /// </summary>
        /// <param name="_values">Array of signal values to be written to CAN bus</param>
        public unsafe void WriteSignalSinglePoint(Double[] _values)
        {
            // Copies the values into unmanaged memory; the byte count passed is eight times the
            // number of values.
            Double* values = (Double*)NativeMethods.Allocate((UInt32)_values.Length * sizeof(Double));
            try
            {
                for (int i = 0; i < _values.Length; i++)
                    values[i] = _values[i];
                NiXnet.CheckStatus(NativeMethods.nxWriteSignalSinglePoint(m_handle, values, (UInt32)_values.Length * sizeof(Double)));
            }
            finally
            {
                NativeMethods.Free(values);
            }
        }


        #endregion

        #region WriteFrame

        /// <summary>
        /// Writes an array of CAN bytes asynchronously as specified by the frames in the XNET session.
        /// </summary>
        /// <param name="_buffer">Array of CAN bytes</param>
        public unsafe void WriteFrame(Byte[] _buffer)
        {
            // Copies the caller's bytes unchanged; the driver interprets them as packed frames.
            Byte* buffer = (Byte*)NativeMethods.Allocate((UInt32)_buffer.Length);
            try
            {
                for (int i = 0; i < _buffer.Length; i++)
                    buffer[i] = _buffer[i];
                // 2.0 is the timeout passed to the driver for the frame write.
                NiXnet.CheckStatus(NativeMethods.nxWriteFrame(m_handle, buffer, (UInt32)_buffer.Length, 2.0));
            }
            finally
            {
                NativeMethods.Free(buffer);
            }
        }

        #endregion

        #region ReadFrame

        /// <summary>
        /// Reads raw frame bytes into _buffer; _info[0] gets the number of bytes returned. The
        /// driver's status is returned rather than thrown, since a timeout is normal here.
        /// </summary>
        public unsafe Int32 ReadFrame(Byte[] _buffer, UInt32[] _info, Double _timeout)
        {
            Byte* buffer = (Byte*)NativeMethods.Allocate((UInt32)_buffer.Length);
            try
            {
                UInt32 bytesReturned;
                Int32 status = NativeMethods.nxReadFrame(m_handle, buffer, (UInt32)_buffer.Length, _timeout, out bytesReturned);
                for (int i = 0; i < bytesReturned; i++)
                    _buffer[i] = buffer[i];
                _info[0] = bytesReturned;
                return status;
            }
            finally
            {
                NativeMethods.Free(buffer);
            }
        }

        #endregion

        #region Wait

        /// <summary>
        /// Waits for a condition (<see cref="NiXnetCondition" />); returns the driver's status.
        /// </summary>
        public Int32 Wait(UInt32 _condition, UInt32 _paramIn, Double _timeout, UInt32[] _paramOut)
        {
            return NativeMethods.nxWait(m_handle, _condition, _paramIn, _timeout, out _paramOut[0]);
        }

        #endregion
        #region Flush

        /// <summary>
        /// Flushes all data queued in the session.
        /// </summary>
        public void FlushQueue()
        {
            NiXnet.CheckStatus(NativeMethods.nxFlush(m_handle));
        }

        #endregion

        #endregion

        #region IDisposable Members

        private void Clear()
        {
            NiXnet.CheckStatus(NativeMethods.nxClear(m_handle));
        }

        /// <summary>
        /// Clears the session only when disposing is true; no finalizer calls it with false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Clear();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
