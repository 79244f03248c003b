/*
 * Defines byte-sized error codes for failures reported while working with a SOCKS5 proxy.
 */
using System.Net.Sockets;

namespace libctxutilsWinDotNet
{
    public enum Socks5Error : byte
    {
        /// <summary>
        /// Zero is the enum's default value, so an uninitialized Socks5Error reads as
        /// UNKNOWN_ERROR.
        /// </summary>
        UNKNOWN_ERROR = 0x00,
        GENERAL_SERVER_FAILURE = 0x01,
        RULESET_PROHIBITS = 0x02,
        NETWORK_UNREACHABLE = 0x03,
        HOST_UNREACHABLE = 0x04,
        CONNECTION_REFUSED = 0x05,
        TTL_EXPIRED = 0x06,
        UNSUPPORTED_COMMAND = 0x07,
        UNSUPPORTED_ADDRESS_TYPE = 0x08,
        BAD_SOCKET_SUPPLIED = 0x09,
        PROXY_UNABLE_TO_COMPLY = 0x0A,
        PREMATURE_EOF = 0x0B
    }
}
