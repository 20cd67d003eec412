/*
 * Wraps a database frame handle and reads its name, identifier and contained signals through the
 * database getters. Signals wraps each returned handle in a new NiXnetSignal.
 */
using System;

namespace NiXnetDotNet
{
    public class NiXnetFrame
    {
        private UInt32 m_handle;

        internal NiXnetFrame(UInt32 _handle)
        {
            m_handle = _handle;
        }

		#region Properties
        
        public String Name
        {
            get { return NiXnet.GetDbStringValue(m_handle, 0x03020004u); }
        }
        
        public UInt32 Identifier
        {
            // Returned as the raw UInt32 read from the database, with no masking or decoding.
            get { return NiXnet.GetDbValue<UInt32>(m_handle, 0x00020003u); }
        }
        
        public NiXnetSignal[] Signals
        {
            get
            {
                // A frame with no signals yields an empty array.
                UInt32[] handles = NiXnet.GetDbArrayValue<UInt32>(m_handle, 0x06020008u);
                NiXnetSignal[] signals = new NiXnetSignal[handles.Length];
                for (int h = 0; h < handles.Length; ++h)
                {
                    signals[h] = new NiXnetSignal(handles[h]);
                }
                return signals;
            }
        }

        #endregion

        #region Methods

        public override String ToString()
        {
            return NiXnet.GetDbStringValue(m_handle, 0x03020004u);
        }

        #endregion
    }
}
