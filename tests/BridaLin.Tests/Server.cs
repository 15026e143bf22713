/*
 * Runs a local HTTP server for playback tests, on a port picked at construction. A background loop
 * accepts requests and answers each one on the thread pool: "/missing/" paths get a 404 after a
 * one second delay, and others get Body in ten 20,000-byte chunks. "/slow/" paths pause 150 ms
 * after each chunk, about 1.5 s in all. Dispose closes the listener, which ends the accept loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BridaLin.Tests
{
    /// <summary>Serves test files on 127.0.0.1: "/slow/NAME" slowly, "/missing/NAME" not at all.</summary>
    public sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        /// <summary>
        /// 200,000 bytes, an exact multiple of the 20,000-byte chunk, so the write loop never runs
        /// past the end.
        /// </summary>
        public static readonly byte[] Body = new byte[200_000];

        public Server()
        {
            // Binding port 0 makes the OS choose a free port; the probe is stopped so that
            // HttpListener can take the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Requests are answered off the accept loop, so a slow response does not delay
                // other requests.
                _ = Task.Run(() => Answer(context));
            }
        }

        static void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            try
            {
                if (path.StartsWith("/missing/"))
                {
                    Thread.Sleep(1000);
                    context.Response.StatusCode = 404;
                }
                else
                {
                    context.Response.ContentLength64 = Body.Length;
                    for (int sent = 0; sent < Body.Length; sent += 20_000)
                    {
                        context.Response.OutputStream.Write(Body, sent, 20_000);
                        context.Response.OutputStream.Flush();
                        Thread.Sleep(path.StartsWith("/slow/") ? 150 : 0);
                    }
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                // If the client drops mid-stream, the write throws, and Abort closes the
                // connection without finishing the response.
                context.Response.Abort();
            }
        }

        public void Dispose() => listener.Close();
    }
}
