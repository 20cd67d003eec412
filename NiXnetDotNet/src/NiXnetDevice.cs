/*
 * Wraps a device handle listed by the system session and reads its product name, product number,
 * serial number and interfaces through the session getters on every access. Interfaces turns the
 * returned handle array into new NiXnetInterface objects.
 */
using System;

namespace NiXnetDotNet
{
    public class NiXnetDevice
    {
        /// <summary>
        /// Handle from NiXnetSystem.ListDevices; this class never closes it.
        /// </summary>
        private UInt32 m_handle;

        internal NiXnetDevice(UInt32 _handle)
        {
            m_handle = _handle;
        }

		#region Properties
        
        public String ProductName
        {
            get { return NiXnet.GetStringValue(m_handle, 0x03120003u); }
        }
        
		public UInt32 ProductNumber
        {
            get { return NiXnet.GetValue<UInt32>(m_handle, 0x00120008u); }
        }
        
		public UInt32 SerialNumber
        {
            get { return NiXnet.GetValue<UInt32>(m_handle, 0x00120005u); }
        }
        
		public NiXnetInterface[] Interfaces
        {
            get
            {
                UInt32[] handles = NiXnet.GetArrayValue<UInt32>(m_handle, 0x06120002u);
                NiXnetInterface[] interfaces = new NiXnetInterface[handles.Length];
                for (int h = 0; h < handles.Length; ++h)
                {
                    interfaces[h] = new NiXnetInterface(handles[h]);
                }
                return interfaces;
            }
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            // Reads the same properties as SerialNumber and ProductName.
            UInt32 serialNumber = NiXnet.GetValue<UInt32>(m_handle, 0x00120005u);
            String productName = NiXnet.GetStringValue(m_handle, 0x03120003u);
            // A product name "Board" with serial 1234 prints as "Board (1234)".
            return String.Format("{0} ({1})", productName, serialNumber);
        }

        #endregion
    }
}
