/*
 * Runs the stream health check against a local HttpListener that answers 503 on /error, 200 with
 * three body bytes on /stream and an empty 200 on any other path, and checks which answers count
 * as healthy.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WinampAudioWatchdog.Tests
{
    public class StreamHealthcheckTests
    {
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released again so the listener or
            // the watchdog under test can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static Task<bool> Check(string url) =>
            StreamHealthcheck.CheckAsync(new WatchdogConfig { StreamHealthcheckUrl = url, StreamHealthcheckTimeoutSeconds = 2 }, CancellationToken.None);

        [Fact]
        public async Task HealthyOnlyOnSuccessWithBodyBytesOrWithoutUrl()
        {
            Logger.Init(Path.GetTempFileName());
            string url = $"http://127.0.0.1:{FreePort()}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The serving loop is left running and ends when the listener is disposed at the end
            // of the test.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await listener.GetContextAsync();
                    string path = ctx.Request.Url!.AbsolutePath;
                    ctx.Response.StatusCode = path == "/error" ? 503 : 200;
                    if (path == "/stream")
                        ctx.Response.OutputStream.Write(new byte[] { 1, 2, 3 });
                    ctx.Response.Close();
                }
            });

            Assert.True(await Check(url + "stream"));
            Assert.False(await Check(url + "error"));
            // A 200 without body bytes still counts as a failure.
            Assert.False(await Check(url + "empty"));
            // A blank URL means no check is configured, which reads as healthy.
            Assert.True(await Check(" "));
        }
    }
}
