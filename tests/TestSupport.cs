using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CleanupUtils.Tests
{
    /// <summary>
    /// A fresh folder for one test, given as a path relative to the current folder because the
    /// backup helpers keep a source's path under the backup root and a rooted path would stay rooted.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// The folder's relative path.
        /// </summary>
        public string Path { get; } = "tmp-" + Guid.NewGuid().ToString("N");

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        /// <summary>
        /// Write a file under the folder, creating its parent folders, and return its path.
        /// </summary>
        public string Write(string relativePath, int length)
        {
            var path = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[length]);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Path, recursive: true);
        }
    }

    /// <summary>
    /// Collects reports as they are made; Progress&lt;T&gt; would post them later to the thread pool.
    /// </summary>
    internal sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T>? onReport;

        public SyncProgress(Action<T>? onReport = null)
        {
            this.onReport = onReport;
        }

        /// <summary>
        /// Every value reported, in order.
        /// </summary>
        public List<T> Reports { get; } = new();

        public void Report(T value)
        {
            Reports.Add(value);
            onReport?.Invoke(value);
        }
    }

    /// <summary>
    /// An HttpListener on a free port of 127.0.0.1 that hands each request to the test's handler.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new();

        public TestServer(Func<HttpListenerContext, Task> handle)
        {
            // HttpListener can't bind port 0, so a free port is found first and released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch
                    {
                        return;
                    }

                    _ = Task.Run(async () =>
                    {
                        // A client that gave up makes the handler's writes fail; that is expected.
                        try { await handle(context); } catch { }
                        try { context.Response.Close(); } catch { }
                    });
                }
            });
        }

        /// <summary>
        /// The server's root, ending in '/'.
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// Serve fixed bytes at fixed paths with their Content-Length, and 404 anywhere else.
        /// </summary>
        public static TestServer Serving(Dictionary<string, byte[]> files)
        {
            return new TestServer(async context =>
            {
                if (!files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
