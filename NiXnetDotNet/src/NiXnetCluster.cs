/*
 * Wraps a database cluster handle and reads its name, protocol and child collections through the
 * database getters on every access; nothing is cached. Each collection property fetches an array
 * of child handles and wraps each one in a new ECU, frame, signal or LIN schedule object. Repeated
 * reads therefore return new wrapper objects over the same handles.
 */
using System;

namespace NiXnetDotNet
{
    public class NiXnetCluster
    {
        /// <summary>
        /// Handle supplied by the creating code, in the shown code NiXnetDataBase.Clusters; this
        /// class never closes it.
        /// </summary>
        private UInt32 m_handle;

        internal NiXnetCluster(UInt32 _handle)
        {
            m_handle = _handle;
        }

		#region Properties
        
        public String Name
        {
            get { return NiXnet.GetDbStringValue(m_handle, 0x03010005u); }
        }
        
        public NiXnetProtocol Protocol
        {
            // The raw value is cast straight to the enum: 0 is CAN, 1 is FlexRay, 2 is LIN.
            get { return (NiXnetProtocol)NiXnet.GetDbValue<UInt32>(m_handle, 0x00010006u); }
        }
        
        public NiXnetEcu[] Ecus
        {
            get
            {
                // A cluster with no ECUs yields an empty array, not null.
                UInt32[] handles = NiXnet.GetDbArrayValue<UInt32>(m_handle, 0x06010003u);
                NiXnetEcu[] ecus = new NiXnetEcu[handles.Length];
                for (int h = 0; h < handles.Length; ++h)
                {
                    ecus[h] = new NiXnetEcu(handles[h]);
                }
                return ecus;
            }
        }
        
        public NiXnetFrame[] Frames
        {
            get
            {
                UInt32[] handles = NiXnet.GetDbArrayValue<UInt32>(m_handle, 0x06010004u);
                NiXnetFrame[] frames = new NiXnetFrame[handles.Length];
                for (int h = 0; h < handles.Length; ++h)
                {
                    frames[h] = new NiXnetFrame(handles[h]);
                }
                return frames;
            }
        }
        
        public NiXnetSignal[] Signals
        {
            get
            {
                // Signals are read here directly from the cluster, separately from the Frames
                // list.
                UInt32[] handles = NiXnet.GetDbArrayValue<UInt32>(m_handle, 0x06010007u);
                NiXnetSignal[] signals = new NiXnetSignal[handles.Length];
                for (int h = 0; h < handles.Length; ++h)
                {
                    signals[h] = new NiXnetSignal(handles[h]);
                }
                return signals;
            }
        }

        public NiXnetLinSchedule[] LinSchedules
        {
            get
            {
                // Read from the cluster like the other collections; for a cluster without LIN
                // schedules the array is simply empty.
                UInt32[] handles = NiXnet.GetDbArrayValue<UInt32>(m_handle, 0x06010070u);
                NiXnetLinSchedule[] schedules = new NiXnetLinSchedule[handles.Length];
                for (int h = 0; h < handles.Length; ++h)
                {
                    schedules[h] = new NiXnetLinSchedule(handles[h]);
                }
                return schedules;
            }
        }

        #endregion

        #region Methods

        public override String ToString()
        {
            // Reads the same property as Name, so printing a cluster shows its name.
            return NiXnet.GetDbStringValue(m_handle, 0x03010005u);
        }

        #endregion
    }
}
