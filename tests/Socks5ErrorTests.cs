/*
 * Checks that two SOCKS5 reply codes cast to their Socks5Error names, so any renumbering of the
 * enum shows up as a failure.
 */
using libctxutilsWinDotNet;
using Xunit;

namespace Tests
{
    public class Socks5ErrorTests
    {
        [Fact]
        public void ReplyCodesCastToTheirNames()
        {
            Assert.Equal("CONNECTION_REFUSED", ((Socks5Error)0x05).ToString());
            Assert.Equal("PREMATURE_EOF", ((Socks5Error)0x0B).ToString());
        }
    }
}
