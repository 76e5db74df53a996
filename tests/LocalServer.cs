/*
 * Serves in-memory files over HTTP for the download tests. The constructor picks a free loopback
 * port, starts an HttpListener on it and starts a background thread that hands each request to the
 * thread pool. Answer records "METHOD path" in Requests, then replies with 404, a HEAD length, or
 * the body in 64 KiB chunks. Tests fill Files and may set HeadLength and ChunkDelay before the
 * code under test makes requests. Dispose closes the listener, which ends the serving thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SolveBL.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 serving files from memory, slowly when asked, with the length that
    /// a HEAD request reports settable.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LocalServer()
        {
            // Port 0 lets the OS choose a free port. The probe is stopped again so that the
            // HttpListener can bind to that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Files = new Dictionary<string, byte[]>();
            Requests = new List<string>();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public Dictionary<string, byte[]> Files { get; private set; }

        public List<string> Requests { get; private set; }

        public long HeadLength { get; set; }

        public int ChunkDelay { get; set; }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener, GetContext throws, and returning here ends
                    // the thread.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request is answered on a pool thread, so a slow download does not hold up
                // other requests.
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            byte[] data;
            string path = context.Request.Url.AbsolutePath;
            // Pool threads may add entries at the same time, so additions are serialized on the
            // list itself.
            lock (Requests)
            {
                Requests.Add(context.Request.HttpMethod + " " + path);
            }
            try
            {
                if (!Files.TryGetValue(path, out data))
                {
                    context.Response.StatusCode = 404;
                }
                else if (context.Request.HttpMethod == "HEAD")
                {
                    // A positive HeadLength lets a test report a size other than the body, e.g. 1L
                    // << 52 bytes to fail a free-space check. At 0 the real length is reported.
                    context.Response.ContentLength64 = HeadLength > 0 ? HeadLength : data.Length;
                }
                else
                {
                    context.Response.ContentLength64 = data.Length;
                    // Example: 300000 bytes go out in five writes, four of 65536 and one of 37856,
                    // each flushed and followed by ChunkDelay milliseconds of sleep.
                    for (int offset = 0; offset < data.Length; offset += 65536)
                    {
                        context.Response.OutputStream.Write(data, offset, Math.Min(65536, data.Length - offset));
                        context.Response.OutputStream.Flush();
                        Thread.Sleep(ChunkDelay);
                    }
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                // A failed write, such as a client that stopped reading after a cancel, aborts the
                // response instead of closing it.
                context.Response.Abort();
            }
        }
    }
}
