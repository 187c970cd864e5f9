/*
 * Holds the protocol version value stored in packet heads and the integer codes for a contact's
 * online state.
 */
namespace Solredex.CC.Protocols
{
    /// <summary>
    /// 协议版本
    /// </summary>
    public enum Version : ushort
    {
        V_0001 = 1
    }

    /// <summary>
    /// 在线状态
    /// </summary>
    public static class ActiveStates
    {
        public const int OffLine = 0;
        public const int OnLine = 1;
        public const int Hidden = 2;
    }
}
