/*
 * Wraps a database ECU handle and reads its name, its received and transmitted frame lists, and
 * its LIN settings through the database getters. Each frame list is a fresh array of new
 * NiXnetFrame wrappers over the handles the driver returns.
 */
using System;

namespace NiXnetDotNet
{
    public class NiXnetEcu
    {
        private UInt32 m_handle;

        internal NiXnetEcu(UInt32 _handle)
        {
            m_handle = _handle;
        }

		#region Properties
        
        public String Name
        {
            get { return NiXnet.GetDbStringValue(m_handle, 0x03050002u); }
        }
        
        public NiXnetFrame[] FramesReceived
        {
            get
            {
                // Received and transmitted frames come from two different property ids; the code
                // builds both lists the same way.
                UInt32[] handles = NiXnet.GetDbArrayValue<UInt32>(m_handle, 0x06050003u);
                NiXnetFrame[] frames = new NiXnetFrame[handles.Length];
                for (int h = 0; h < handles.Length; ++h)
                {
                    frames[h] = new NiXnetFrame(handles[h]);
                }
                return frames;
            }
        }
        
        public NiXnetFrame[] FramesTansmitted
        {
            get
            {
                UInt32[] handles = NiXnet.GetDbArrayValue<UInt32>(m_handle, 0x06050004u);
                NiXnetFrame[] frames = new NiXnetFrame[handles.Length];
                for (int h = 0; h < handles.Length; ++h)
                {
                    frames[h] = new NiXnetFrame(handles[h]);
                }
                return frames;
            }
        }
        
        public Boolean LinMaster
        {
            // Read through the one-byte Boolean path, so any nonzero byte is true.
            get { return NiXnet.GetDbValue<Boolean>(m_handle, 0x02050020u); }
        }

        public NiXnetLinProtocolVersion LinVersion
        {
            // The value is cast directly: 2 is Ver_1_2, 3 is Ver_1_3, 4 is Ver_2_0 and 5 is
            // Ver_2_1.
            get { return (NiXnetLinProtocolVersion)NiXnet.GetDbValue<UInt32>(m_handle, 0x00050021u); }
        }

        #endregion

        #region Methods

        public override String ToString()
        {
            return NiXnet.GetDbStringValue(m_handle, 0x03050002u);
        }

        #endregion
    }
}
