/*
 * These tests run JsonRestClient against an HttpListener on a loopback port. Each test starts
 * Reply before calling the client, so the listener answers exactly one request and records what
 * arrived. It then awaits Reply, so the recorded fields are set before the asserts. Two tests work
 * without the listener: one drives a raw TcpListener to check that an unread reply is drained, and
 * one points at a port where nothing listens.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Docker.CSharp.Client;
using Xunit;

namespace Docker.CSharp.Client.Tests
{
    public class JsonRestClientTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own listener and
        /// port, and Dispose closes them.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();
        private readonly JsonRestClient client;
        /// <summary>
        /// These fields are written by Reply and are only valid after the test has awaited its
        /// serving task.
        /// </summary>
        private string method, path, contentType;
        private byte[] body;

        public JsonRestClientTests()
        {
            int port = FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            client = new JsonRestClient($"http://127.0.0.1:{port}");
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free port, which is then released for reuse.
        /// TlsTests also uses this to get an address where nothing listens.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Answers one request with the given status and JSON, keeping what the client sent.
        private async Task Reply(int status, string json)
        {
            // This waits for exactly one request. A second call by the client in the same test
            // would get no answer.
            HttpListenerContext context = await listener.GetContextAsync();
            method = context.Request.HttpMethod;
            path = context.Request.RawUrl;
            contentType = context.Request.ContentType;
            var received = new MemoryStream();
            // The whole request body is copied before replying, so body holds exactly the bytes
            // the client sent.
            await context.Request.InputStream.CopyToAsync(received);
            body = received.ToArray();

            byte[] reply = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(reply, 0, reply.Length);
            // Closing the response finishes sending it to the client.
            context.Response.Close();
        }

        [Fact]
        public async Task GetStringAsyncReturnsTheServersBody()
        {
            Task serving = Reply(200, "[{\"Id\":\"abc\"}]");

            string text = await client.GetStringAsync("/containers/json?all=1");

            await serving;
            Assert.Equal("[{\"Id\":\"abc\"}]", text);
            Assert.Equal("GET", method);
            Assert.Equal("/containers/json?all=1", path);
        }

        [Fact]
        public async Task GetStringAsyncThrowsOnAnErrorStatus()
        {
            Task serving = Reply(404, "{\"message\":\"page not found\"}");

            // GetStringAsync throws HttpRequestException on an error status. GetAsync and
            // PostAsync instead return a Response that reports IsSuccessStatusCode false.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.GetStringAsync("/containers/json"));
            await serving;
        }

        [Fact]
        public async Task PostWithBodySendsExactlyItsJson()
        {
            Task serving = Reply(201, "{\"Id\":\"abc\"}");

            var response = await client.PostAsync("/containers/create?name=web", new { Image = "x" });

            await serving;
            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal("POST", method);
            Assert.Equal("application/json", contentType);
            // The exact byte comparison means compact JSON with no indentation and no byte-order
            // mark.
            Assert.Equal(Encoding.UTF8.GetBytes("{\"Image\":\"x\"}"), body);
        }

        [Fact]
        public async Task PostWithoutBodySendsNoContent()
        {
            Task serving = Reply(204, "");

            var response = await client.PostAsync("/containers/web/start");

            await serving;
            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal("POST", method);
            // A POST without an object sends an empty body.
            Assert.Empty(body);
        }

        [Fact]
        public async Task ErrorStatusIsNotSuccessAndKeepsTheMessage()
        {
            Task serving = Reply(404, "{\"message\":\"No such container: x\"}");

            var response = await client.PostAsync("/containers/x/start");

            await serving;
            Assert.False(response.IsSuccessStatusCode);
            // The error body stays readable from the Response after a non-success status.
            Assert.Equal("{\"message\":\"No such container: x\"}", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ReplyIsReadWholeWhenTheCallerReadsNoBody()
        {
            // More than the socket buffers hold: the server can send it all only if the client reads it.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var raw = new JsonRestClient($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}");
            Task<JsonRestClient.Response> posting = raw.PostAsync("/containers/web/start");
            // 32 << 20 = 33554432 bytes, which is 32 MiB.
            int size = 32 << 20;
            using (TcpClient connection = await server.AcceptTcpClientAsync())
            {
                byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {size}\r\n\r\n");
                await connection.GetStream().WriteAsync(head, 0, head.Length);
                // This write is not awaited. It can only complete if the client drains the body,
                // even though the test reads no content.
                Task sending = connection.GetStream().WriteAsync(new byte[size], 0, size);

                Assert.True((await posting).IsSuccessStatusCode);
                // WhenAny returns sending if the write finishes within 10 seconds, and the delay
                // task otherwise.
                Assert.Same(sending, await Task.WhenAny(sending, Task.Delay(10000)));
            }
            server.Stop();
        }

        [Fact]
        public async Task NoServerIsNotSuccessWithoutException()
        {
            // Nothing listens on this port, so the connection is refused. The test checks that
            // this gives a non-success Response and no exception.
            var nobody = new JsonRestClient($"http://127.0.0.1:{FreePort()}");

            var response = await nobody.GetAsync("/containers/json");

            Assert.False(response.IsSuccessStatusCode);
        }

        [Fact]
        public async Task PutAsyncTarSendsTheStreamFromItsPosition()
        {
            Task serving = Reply(200, "");
            var archive = new MemoryStream(new byte[] { 9, 9, 1, 2, 3, 4 });
            // Position 2 skips the two leading 9s, so the server should receive only {1, 2, 3, 4}.
            archive.Position = 2;

            var response = await client.PutAsyncTar("/containers/web/archive?path=/tmp", archive);

            await serving;
            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal("PUT", method);
            Assert.Equal("application/x-tar", contentType);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, body);
        }
    }
}
