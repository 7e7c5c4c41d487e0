using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WindowsApplication34.Tests
{
    public class HTTPDownloaderTests
    {
        [Fact]
        public void UrlHasKnownSizeTellsWhetherTheServerSendsContentLength()
        {
            using (TestServer server = new TestServer())
            {
                server.Files["/sized.bin"] = new byte[100];
                server.Files["/chunked/unsized.bin"] = new byte[100];

                Assert.True(new HTTPDownloader(server.Address + "/sized.bin", "x", null).urlHasKnownSize());
                Assert.False(new HTTPDownloader(server.Address + "/chunked/unsized.bin", "x", null).urlHasKnownSize());
                Assert.Throws<ProtocolViolationException>(() => new HTTPDownloader("ftp://files.example/a", "x", null).urlHasKnownSize());
            }
        }
    }
}
