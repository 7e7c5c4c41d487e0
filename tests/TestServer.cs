using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the UI thread's forms and WebRequest.DefaultWebProxy, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsApplication34.Tests
{
    /// <summary>
    /// An HttpListener on a loopback port that serves Files by URL path, also to requests sent to it
    /// as a proxy; paths under /chunked/ are sent without a Content-Length, and paths not in Files
    /// get 404.
    /// </summary>
    public class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Address;

        public TestServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            Address = "http://127.0.0.1:" + port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                string path = c.Request.Url.AbsolutePath;
                byte[] body;
                if (!Files.TryGetValue(path, out body))
                    c.Response.StatusCode = 404;
                else
                {
                    if (path.StartsWith("/chunked/"))
                        c.Response.SendChunked = true;
                    else
                        c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                }
                c.Response.Close();
            }
        }

        /// <summary>
        /// Starts a one-request server that announces a body of 100000 bytes, sends half of it and
        /// then resets the connection; returns its address.
        /// </summary>
        public static string BreakOffServer()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            new Thread(() =>
            {
                Socket s = server.AcceptSocket();
                s.Receive(new byte[4096]);
                s.Send(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n"));
                s.Send(new byte[50000]);
                Thread.Sleep(500);
                s.LingerState = new LingerOption(true, 0);
                s.Close();
                server.Stop();
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port;
        }

        /// <summary>Pumps the UI thread's messages until done() holds or 20 seconds pass.</summary>
        public static void PumpUntil(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
