/*
 * Wraps a hardware interface handle and reads its name, number, port number and protocol through
 * the session getters on every access. ToString returns the interface name.
 */
using System;

namespace NiXnetDotNet
{
    public class NiXnetInterface
    {
        private UInt32 m_handle;

        internal NiXnetInterface(UInt32 _handle)
        {
            m_handle = _handle;
        }
        
        #region Properties

        public String Name
        {
            get { return NiXnet.GetStringValue(m_handle, 0x03130002u); }
        }

        public UInt32 Number
        {
            get { return NiXnet.GetValue<UInt32>(m_handle, 0x00130003u); }
        }

        public UInt32 PortNumber
        {
            get { return NiXnet.GetValue<UInt32>(m_handle, 0x00130004u); }
        }

        public NiXnetProtocol Protocol
        {
            // Cast directly from the raw value: 0 is CAN, 1 is FlexRay, 2 is LIN.
            get { return (NiXnetProtocol)NiXnet.GetValue<UInt32>(m_handle, 0x00130005u); }
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return NiXnet.GetStringValue(m_handle, 0x03130002u);
        }

        #endregion
    }
}
