/*
 * Opens the driver's system session in its constructor and keeps its handle until Dispose closes
 * it. ListDevices and Interfaces both read handle arrays from that session and wrap each one in a
 * new object. Those objects read their own properties later, on demand.
 */
using System;

namespace NiXnetDotNet
{
    /// <summary>
    /// Class that represents the NI XNET system session.
    /// </summary>
    public class NiXnetSystem : IDisposable
    {
        /// <summary>
        /// Filled by nxSystemOpen through the out parameter; if that fails, CheckStatus throws from
        /// the constructor.
        /// </summary>
        UInt32 m_session;

        /// <summary>
        /// Opens the system session (nxSystemOpen).
        /// </summary>
        public NiXnetSystem()
        {
            NiXnet.CheckStatus(NativeMethods.nxSystemOpen(out m_session));
        }

        #region Methods

        /// <returns><see cref="NiXnetDevice"/> arrays</returns>
        public NiXnetDevice[] ListDevices()
        {
            // The devices and the interfaces come from two separate property ids on the same
            // system session.
            UInt32[] handles = NiXnet.GetArrayValue<UInt32>(m_session, 0x06110002u);
            NiXnetDevice[] devices = new NiXnetDevice[handles.Length];
            for (int h = 0; h < handles.Length; ++h)
            {
                devices[h] = new NiXnetDevice(handles[h]);
            }
            return devices;
        }
        #endregion
        #region Properties

        /// <value><see cref="NiXnetInterface"/> All hardware interfaces on the system.  Read-only.</value>
        public NiXnetInterface[] Interfaces
        {
            get
            {
                // Lists every interface in the system directly, without going through the devices.
                UInt32[] handles = NiXnet.GetArrayValue<UInt32>(m_session, 0x06110003u);
                NiXnetInterface[] interfaces = new NiXnetInterface[handles.Length];
                for (int h = 0; h < handles.Length; ++h)
                {
                    interfaces[h] = new NiXnetInterface(handles[h]);
                }
                return interfaces;
            }
        }

        #endregion

        #region IDisposable Members

        private void Close()
        {
            NiXnet.CheckStatus(NativeMethods.nxSystemClose(m_session));
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closing happens only through the explicit Dispose path; the class defines no
                // finalizer.
                Close();
            }
        }

        public void Dispose()
        {
            // An error from nxSystemClose is thrown from here by CheckStatus.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
