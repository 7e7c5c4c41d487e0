using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace WindowsApplication34.Tests
{
    public class HTTPDownloaderTests
    {
        /// <summary>
        /// The downloader takes the part of the path before its last backslash as a folder that must
        /// exist; on Linux this is a folder whose name ends in a backslash.
        /// </summary>
        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "\\";
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Records each event by name and waits for a final state. The extra DoEvents lets handlers
        /// already posted to the form run before the caller asserts.
        /// </summary>
        static HTTPDownloader Download(Form form, string url, string path, List<string> seen)
        {
            HTTPDownloader d = new HTTPDownloader(url, path, form);
            d.connectionStateChanged += e => seen.Add(e.connectionState.ToString());
            d.fileSizeKnown += e => seen.Add("size");
            d.progressChanged += e => seen.Add("progress");
            d.downloadFile();
            TestServer.PumpUntil(() => seen.Contains("DownloadComplete") || seen.Contains("Error"));
            Application.DoEvents();
            return d;
        }

        [Fact]
        public void DownloadFileRaisesItsEventsAndWritesTheFile()
        {
            using (TestServer server = new TestServer())
            using (Form form = new Form())
            {
                form.Show();
                foreach (int length in new int[] { 20000, 1000 })
                {
                    byte[] data = new byte[length];
                    // Seeding with the length gives each file its own repeatable content, so
                    // writing the wrong response fails the byte comparison.
                    new Random(length).NextBytes(data);
                    server.Files["/file" + length] = data;
                    string path = NewFolder() + "file" + length;
                    List<string> seen = new List<string>();

                    HTTPDownloader d = Download(form, server.Address + "/file" + length, path, seen);

                    Assert.Contains("size", seen);
                    Assert.Contains("progress", seen);
                    Assert.Equal(HTTPDownloader.ConnectionState.DownloadComplete, d.connectionState);
                    Assert.Equal(length, d.fileSize);
                    Assert.Equal(length, d.downloaded);
                    // Progress is a percentage, exactly 100 once every byte is written.
                    Assert.Equal(100.0, d.currentProgress);
                    Assert.Equal(data, File.ReadAllBytes(path));
                }
            }
        }

        [Fact]
        public void DownloadFileEndsInErrorWithLastError()
        {
            using (TestServer server = new TestServer())
            using (Form form = new Form())
            {
                form.Show();
                string folder = NewFolder();

                // A non-HTTP scheme is reported as an Error state with a message, not thrown.
                HTTPDownloader d = Download(form, "ftp://files.example/a", folder + "a", new List<string>());
                Assert.Equal(HTTPDownloader.ConnectionState.Error, d.connectionState);
                Assert.Contains("not valid", d.lastError);

                // The folder part was never created, so this fails on the path. The next call,
                // with the folder present, reaches the server and gets the 404.
                d = Download(form, server.Address + "/missing", folder + "missing\\a", new List<string>());
                Assert.Equal(HTTPDownloader.ConnectionState.Error, d.connectionState);
                Assert.Contains("could not be found", d.lastError);

                List<string> seen = new List<string>();
                d = Download(form, server.Address + "/missing", folder + "a", seen);
                // A 404 raises no size or progress event, only the Error state.
                Assert.Equal(new[] { "Error" }, seen);
                Assert.Contains("404", d.lastError);

                // A download that breaks off must release the file, so that it can be written again.
                d = Download(form, TestServer.BreakOffServer() + "/b", folder + "b", new List<string>());
                Assert.Equal(HTTPDownloader.ConnectionState.Error, d.connectionState);
                File.WriteAllBytes(folder + "b", new byte[0]);
            }
        }

        [Fact]
        public void UrlHasKnownSizeTellsWhetherTheServerSendsContentLength()
        {
            using (TestServer server = new TestServer())
            {
                server.Files["/sized.bin"] = new byte[100];
                // Paths under /chunked/ are served without Content-Length.
                server.Files["/chunked/unsized.bin"] = new byte[100];

                Assert.True(new HTTPDownloader(server.Address + "/sized.bin", "x", null).urlHasKnownSize());
                Assert.False(new HTTPDownloader(server.Address + "/chunked/unsized.bin", "x", null).urlHasKnownSize());
                // Unlike downloadFile, the size check throws for a non-HTTP scheme.
                Assert.Throws<ProtocolViolationException>(() => new HTTPDownloader("ftp://files.example/a", "x", null).urlHasKnownSize());
            }
        }
    }
}
