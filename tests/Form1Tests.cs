using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace WindowsApplication34.Tests
{
    public class Form1Tests
    {
        [Fact]
        public void StartOpensForm1WithButton1()
        {
            using (Form1 form = new Form1())
            {
                form.Show();
                Control button = Assert.Single(form.Controls.Cast<Control>());
                Assert.IsType<Button>(button);
                Assert.Equal("button1", button.Text);
            }
        }

        [Fact]
        public void Button1DownloadsTheImageShowsThePercentageAndAddsTheButton()
        {
            byte[] data = new byte[10000];
            new Random(1).NextBytes(data);
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            using (TestServer server = new TestServer())
            using (Form1 form = new Form1())
            {
                server.Files["/user1/evolution_final.jpg"] = data;
                // Sends the form's web requests to the local server, which answers with the file
                // registered above.
                WebRequest.DefaultWebProxy = new WebProxy(server.Address);
                Directory.CreateDirectory("C:\\");
                // Removing a leftover file keeps an earlier run from passing the final byte check.
                File.Delete("C:\\evo.jpg");
                try
                {
                    form.Show();
                    ((Button)form.Controls[0]).PerformClick();
                    // The second control appears only after the download ends, so messages are
                    // pumped until then.
                    TestServer.PumpUntil(() => form.Controls.Count > 1);
                }
                finally
                {
                    // Restored even on failure, so later requests do not go to the disposed
                    // server.
                    WebRequest.DefaultWebProxy = proxy;
                }

                Assert.Equal("100", form.Text);
                Control added = form.Controls[1];
                Assert.Equal("gangastas paradise", added.Text);
                Assert.Equal(new System.Drawing.Rectangle(0, 0, 100, 100), added.Bounds);
                Assert.Equal(data, File.ReadAllBytes("C:\\evo.jpg"));
            }
        }
    }
}
