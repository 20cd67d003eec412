/*
 * Defines the enums that the wrapper classes cast raw driver values to or from, so each member's
 * number must equal the driver's code. Members without an explicit value continue counting from
 * the previous member.
 */
namespace NiXnetDotNet
{
	public enum NiXnetByteOrder : uint
	{
		LittleEndian,
		BigEndian
	}

	public enum NiXnetCondition : uint
	{
		/// <summary>
		/// Members after this one count on: IntfCommunicating is 32770 and IntfRemoteWakeup is
		/// 32771.
		/// </summary>
		TransmitComplete = 32769u,
		IntfCommunicating,
		IntfRemoteWakeup
	}

	public enum NiXnetDataType : uint
	{
		Signed,
		Unsigned,
		IEEEFloat
	}

	/// <summary>
	/// Backed by a byte. Implicit members count on from their predecessor: CanRemote is 1,
	/// FlexRayNull 33, LinNoResponse 66, SpecialLogTrigger 225 and SpecialStartTrigger 226.
	/// </summary>
	public enum NiXnetFrameType : byte
	{
		CanData,
		CanRemote,
		CanBusError,
		CanData20 = 8,
		CanDataFd = 16,
		CanDataFdBrs = 24,
		FlexRayData = 32,
		FlexRayNull,
		FlexRaySymbol = 34,
		LinData = 64,
		LinBusError = 65,
		LinNoResponse,
		J1939Data = 192,
		SpecialDelay = 224,
		SpecialLogTrigger,
		SpecialStartTrigger
	}

	public enum NiXnetLinProtocolVersion : uint
	{
		/// <summary>
		/// Numbering starts at 2, so Ver_2_1 is 5.
		/// </summary>
		Ver_1_2 = 2u,
		Ver_1_3,
		Ver_2_0,
		Ver_2_1
	}

	public enum NiXnetLinScheduleRunMode : uint
	{
		Continous,
		Once,
		Null
	}

	public enum NiXnetLinSleep : uint
	{
		RemoteSleep,
		RemoteWake,
		LocalSleep,
		LocalWake
	}

	/// <summary>
	/// Enumeration used to denote the signal and frame data modes.
	/// </summary>
	public enum NiXnetMode : uint
	{
		/// <summary>
		/// Declared out of numeric order. Signal input modes are 0 to 2, signal output modes 3 to
		/// 5, frame input modes 6 to 8, frame output modes 9 to 11, and signal conversion is 12.
		/// </summary>
		SignalInSinglePoint,
		SignalOutSinglePoint = 3u,
		SignalInWaveform = 1u,
		SignalOutWaveform = 4u,
		SignalInXY = 2u,
		SignalOutXY = 5u,
		FrameInStream = 6u,
		FrameOutStream = 9u,
		FrameInQueued = 7u,
		FrameOutQueued = 10u,
		FrameInSinglePoint = 8u,
		FrameOutSinglePoint = 11u,
		SignalConversionSinglePoint = 12u
	}

	public enum NiXnetProtocol : uint
	{
		CAN,
		FlexRay,
		LIN
	}

	public enum NiXnetScope : uint
	{
		Normal,
		SessionOnly,
		InterfaceOnly,
		SessionOnlyBlocking
	}
}
