/*
 * Tests check that the update checker fetches a JSON manifest over HTTP from a base URL plus a
 * file name, reads its version and per-culture notes, throws on a 404, and compares dotted
 * versions part by part as numbers. Each async test starts a one-shot loopback server that answers
 * a single request with a fixed status and body. The server records the requested path so the test
 * can check how the URL was built.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GarraRia.Core;
using Xunit;

namespace GarraRia.Core.Tests
{
    public class UpdateCheckerTests
    {
        [Fact]
        public async Task GetLatestAsync_ReadsThePublishedManifest_AndANewerVersionIsOffered()
        {
            using (var server = new ManifestServer(200, "{\"version\":\"1.4.0\",\"notes\":{\"en-US\":\"Faster printing\",\"zh-CN\":\"打印更快\"}}"))
            {
                var release = await UpdateChecker.GetLatestAsync(server.BaseUrl, "talmero.json", "1.3");

                // The base URL ends in "/", so the file name is expected to be joined as one path
                // segment.
                Assert.Equal("/talmero.json", server.RequestedPath);
                Assert.Equal("1.4.0", release.Version);
                // "1.4.0" against "1.3": the first parts are both 1, then 4 beats 3, so the
                // release is newer.
                Assert.True(UpdateChecker.IsNewer(release.Version, "1.3"));
                Assert.Equal("打印更快", release.NotesFor("zh-CN"));
            }
        }

        [Fact]
        public async Task GetLatestAsync_ManifestWithoutNotes_GivesEmptyNotes()
        {
            using (var server = new ManifestServer(200, "{\"version\":\"1.4.0\"}"))
            {
                var release = await UpdateChecker.GetLatestAsync(server.BaseUrl, "talmero.json", "1.3");

                // With no notes object in the manifest, any culture should get an empty string
                // rather than null.
                Assert.Equal("", release.NotesFor("en-US"));
            }
        }

        [Fact]
        public async Task GetLatestAsync_MissingManifest_Throws()
        {
            using (var server = new ManifestServer(404, ""))
            {
                await Assert.ThrowsAsync<HttpRequestException>(() => UpdateChecker.GetLatestAsync(server.BaseUrl, "talmero.json", "1.3"));
            }
        }

        [Theory]
        [InlineData("1.10", "1.9", true)]     // parts compare as numbers, not text
        [InlineData("1.2", "1.2.0", false)]   // a missing part is 0
        [InlineData("1.2.0", "1.2.1", false)] // an older release is not offered
        public void IsNewer_ComparesDottedVersions(string candidate, string current, bool expected)
        {
            Assert.Equal(expected, UpdateChecker.IsNewer(candidate, current));
        }

        /// <summary>Answers one request on a free loopback port with the given status and body.</summary>
        private sealed class ManifestServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public ManifestServer(int status, string body)
            {
                // Port 0 makes the OS pick a free loopback port; the probe is stopped so
                // HttpListener can bind that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                // HttpListener prefixes must end with a slash.
                BaseUrl = "http://127.0.0.1:" + port + "/";
                _listener.Prefixes.Add(BaseUrl);
                _listener.Start();
                // The background handler serves one context only. It sets RequestedPath before
                // writing the response, so the value is in place once the client's call returns.
                Task.Run(async () =>
                {
                    var context = await _listener.GetContextAsync();
                    RequestedPath = context.Request.Url.AbsolutePath;
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    // Closing the response ends the body, which lets the client's read finish.
                    context.Response.Close();
                });
            }

            public string BaseUrl { get; }

            public string RequestedPath { get; private set; }

            public void Dispose()
            {
                // Closing the listener releases the port after the test's single request.
                _listener.Close();
            }
        }
    }
}
