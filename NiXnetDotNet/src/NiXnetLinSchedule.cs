/*
 * Wraps a database LIN schedule handle and reads its name, priority and run mode through the
 * database getters. ToString returns the schedule name.
 */
using System;

namespace NiXnetDotNet
{
    public class NiXnetLinSchedule
    {
        private UInt32 m_handle;

        internal NiXnetLinSchedule(UInt32 _handle)
        {
            m_handle = _handle;
        }

		#region Properties

        /// <value>The name of the schedule. | Read-only</value>
        public String Name
        {
            get { return NiXnet.GetDbStringValue(m_handle, 0x03060002u); }
        }

        /// <value>The priority of the schedule.</value>
        public String Priority
        {
            // The UInt32 priority is turned into decimal text, so 3 becomes "3".
            get { return NiXnet.GetDbValue<UInt32>(m_handle, 0x00060003u).ToString(); }
        }

        /// <value>Specifies how the schedule is run.</value>
        public NiXnetLinScheduleRunMode RunMode
        {
            // Cast directly: 0 is Continous, 1 is Once, 2 is Null.
            get { return (NiXnetLinScheduleRunMode)NiXnet.GetDbValue<UInt32>(m_handle, 0x00060004u); }
        }
        
        #endregion

        #region Methods

        public override String ToString()
        {
            return NiXnet.GetDbStringValue(m_handle, 0x03060002u);
        }

        #endregion
    }
}
