/*
 * Supplies the shared test plumbing. UI runs each test body on an STA thread and pumps that
 * thread's WPF dispatcher for timed waits. FakeBase plays a TCP base station for the device tests,
 * and FakeHttp records HTTP requests and answers them. Both fakes accept connections on background
 * threads and hand what they receive to the test through BlockingCollection. The assembly
 * attribute turns off parallel test runs, so tests that set environment variables or open
 * listeners never overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoteCollector.Tests
{
    /// <summary>Runs a test on its own thread, where the collector is created and a dispatcher loop is pushed.</summary>
    static class UI
    {
        public static void Run(Action body)
        {
            // Exceptions from the body are captured on the test thread. After Join they are
            // rethrown on the caller with ExceptionDispatchInfo, which keeps the original stack
            // trace for xUnit to report.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception ex) { error = ex; }
            });
            // An STA apartment is required for the WinForms and WPF objects the bodies create.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Pump(int milliseconds)
        {
            // A nested frame runs the current thread's dispatcher, so queued callbacks, timers and
            // window messages on this thread are processed while waiting.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            // The timer is one-shot: it stops itself, then ends the frame, which returns
            // PushFrame.
            timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        public static bool PumpUntil(Func<bool> done, int milliseconds = 10000)
        {
            // done is checked before the first pump, so a condition that is already true returns
            // at once. Otherwise it is polled after every 20 ms of pumping, and false is returned
            // once the elapsed time passes the limit, 10 s by default.
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Pump(20);
            }
            return true;
        }

        public static VoteCollector Collector(bool allowSimulator = true)
        {
            var collector = new VoteCollector();
            collector.AllowSimulator = allowSimulator;
            return collector;
        }
    }

    /// <summary>A test-side TCP peer that plays a base station: it sends its first line to each connection, records what it receives and sends lines on demand.</summary>
    sealed class FakeBase : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Address reads back.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly string hello;
        /// <summary>
        /// writer and current hold only the most recent connection; Send and Close act on that one.
        /// </summary>
        private StreamWriter writer;
        private TcpClient current;
        /// <summary>
        /// Lines from all connections go into one queue in arrival order.
        /// </summary>
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
        /// <summary>
        /// Counts connections after their first line has been written.
        /// </summary>
        public int Connections;
        /// <summary>Milliseconds that the first line to the second connection waits, as a base that is slow to answer once found.</summary>
        public int SecondHelloDelay;

        /// <summary>
        /// Listening starts before the constructor returns, so Address is valid at once.
        /// </summary>
        public FakeBase(string hello)
        {
            this.hello = hello;
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public string Address { get { return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Send(params string[] lines)
        {
            // AutoFlush and the "\n" NewLine send each line immediately with a bare line feed.
            foreach (var line in lines) writer.WriteLine(line);
        }

        public string WaitFor(string prefix, int milliseconds = 5000)
        {
            string line;
            // Lines that don't start with prefix are taken and dropped. The timeout applies to
            // each take, so the total wait can exceed it while non-matching lines keep arriving.
            while (Received.TryTake(out line, milliseconds))
                if (line.StartsWith(prefix)) return line;
            return null;
        }

        public void Close()
        {
            // Only the current client is closed; the listener keeps accepting.
            current.Close();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    var stream = client.GetStream();
                    var w = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                    // Connections is still 1 while the second client is handled, so only the
                    // second connection's first line is delayed.
                    if (Connections == 1) Thread.Sleep(SecondHelloDelay);
                    w.WriteLine(hello);
                    // The connection becomes current only after its first line is sent, and the
                    // count rises after that.
                    current = client;
                    writer = w;
                    Interlocked.Increment(ref Connections);
                    // A reader thread per connection feeds Received until the peer closes or the
                    // stream fails.
                    new Thread(() =>
                    {
                        try
                        {
                            var reader = new StreamReader(stream);
                            string line;
                            while ((line = reader.ReadLine()) != null) Received.Add(line);
                        }
                        catch (Exception) { }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends the accept loop
            // through its catch.
            listener.Stop();
            if (current != null) current.Close();
        }
    }

    /// <summary>A test-side HTTP server that records each request body and answers with the given text.</summary>
    sealed class FakeHttp : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Each entry is the request's absolute path and its body.
        /// </summary>
        public readonly BlockingCollection<Tuple<string, string>> Requests = new BlockingCollection<Tuple<string, string>>();
        /// <summary>
        /// By default every request is answered with an empty body.
        /// </summary>
        public Func<string, string> Answer = body => string.Empty;
        public string Url;

        public FakeHttp()
        {
            var port = FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binds port 0 to have the OS choose a loopback port, reads it, then releases it for the
        /// caller to bind.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // The request is recorded before the reply is written, so a client that has
                    // its answer finds its request already in Requests.
                    Requests.Add(Tuple.Create(context.Request.Url.AbsolutePath, body));
                    var reply = Encoding.UTF8.GetBytes(Answer(body));
                    // The content type is text/xml, as XML-RPC clients expect.
                    context.Response.ContentType = "text/xml";
                    context.Response.ContentLength64 = reply.Length;
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.OutputStream.Close();
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends Serve.
            listener.Close();
        }
    }
}
