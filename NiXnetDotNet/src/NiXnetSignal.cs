/*
 * Wraps a database signal handle and reads its name, layout, data type, limits, scaling and unit
 * through the database getters on every access. Enum properties cast raw UInt32 values, numeric
 * ones read 8-byte Doubles, and the Handle accessor exposes the raw handle inside the assembly.
 */
using System;

namespace NiXnetDotNet
{
    public class NiXnetSignal
    {
        private UInt32 m_handle;

        internal NiXnetSignal(UInt32 _handle)
        {
            m_handle = _handle;
        }
        
        /// <summary>
        /// Internal, so only code in this assembly can reach the raw driver handle.
        /// </summary>
        internal UInt32 Handle
        {
            get { return m_handle; }
        }

		#region Properties
        
        public String Name
        {
            get { return NiXnet.GetDbStringValue(m_handle, 0x03030008u); }
        }
        
		public String UniqueName
        {
            // Uses a different property id from Name, so the two can differ.
            get { return NiXnet.GetDbStringValue(m_handle, 0x03030010u); }
        }

        public NiXnetByteOrder ByteOrder
        {
            // Cast directly: 0 is LittleEndian, 1 is BigEndian.
            get { return (NiXnetByteOrder)NiXnet.GetDbValue<UInt32>(m_handle, 0x00030001u); }
        }

        public NiXnetDataType DataType
        {
            // Cast directly: 0 is Signed, 1 is Unsigned, 2 is IEEEFloat.
            get { return (NiXnetDataType)NiXnet.GetDbValue<UInt32>(m_handle, 0x00030003u); }
        }

        public Double DefaultValue
        {
            // Doubles take the generic path through Marshal.SizeOf, an 8-byte read.
            get { return NiXnet.GetDbValue<Double>(m_handle, 0x01030004u); }
        }

        public Double MaximumValue
        {
            get { return NiXnet.GetDbValue<Double>(m_handle, 0x01030006u); }
        }

        public Double MinimumValue
        {
            get { return NiXnet.GetDbValue<Double>(m_handle, 0x01030007u); }
        }

        public UInt32 StartBit
        {
            get { return NiXnet.GetDbValue<UInt32>(m_handle, 0x00030015u); }
        }

        public UInt32 NumberOfBits
        {
            get { return NiXnet.GetDbValue<UInt32>(m_handle, 0x00030012u); }
        }

        public Double ScalingFactor
        {
            get { return NiXnet.GetDbValue<Double>(m_handle, 0x01030013u); }
        }

        public Double ScalingOffset
        {
            get { return NiXnet.GetDbValue<Double>(m_handle, 0x01030014u); }
        }

        public String Unit
        {
            get { return NiXnet.GetDbStringValue(m_handle, 0x03030016u); }
        }

        #endregion

        #region Methods

        public override String ToString()
        {
            // Same property as Name.
            return NiXnet.GetDbStringValue(m_handle, 0x03030008u);
        }

        #endregion
    }
}
