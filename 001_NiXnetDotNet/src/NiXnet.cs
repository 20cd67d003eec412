namespace NiXnetDotNet
{
    /// <summary>
    /// Class which provides low-level access to the NI XNET API.
    /// Utility methods in this class are not intended for end users.
    /// </summary>
    public class NiXnet
    {
        /// <summary>
        /// Has no members of its own here; the other classes call static helpers on NiXnet for
        /// every property read and write.
        /// </summary>
        public NiXnet()
        { }
    }
}
