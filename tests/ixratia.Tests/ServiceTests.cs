/*
 * Integration tests against the running program: HTTP on port 8800 reaches the ecs.system
 * provider, HTTPS on 8801 uses the certificate from the data folder, and OPTIONS preflights get
 * CORS headers. They also cover the listener-based HttpsSyroTraV1 server on ports of its own, and
 * RequestManager.ProcessExec routing. Each test instance calls TheProgram.Start, which starts the
 * program only once.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using lanlalixDispatcherService;
using Newtonsoft.Json.Linq;
using syroTra;
using Xunit;

namespace ixratia.Tests
{
    /// <summary>
    /// The local service as web pages call it on 127.0.0.1.
    /// </summary>
    public class ServiceTests
    {
        public ServiceTests()
        {
            TheProgram.Start();
        }

        [Fact]
        public async Task HttpRequestReachesTheProvider()
        {
            HttpResponseMessage response = await new HttpClient().GetAsync("http://127.0.0.1:8800/ecs.system?COMMAND=VERSION");

            // Ordinary answers carry the CORS header too, not only preflights.
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            JObject answer = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(0, (int)answer["status"]);
            Assert.Equal("1.7.1.0", (string)answer["version"]);

            // The same command sent as a JSON POST body must answer like the query string form.
            response = await new HttpClient().PostAsync("http://127.0.0.1:8800/ecs.system", new StringContent("{\"COMMAND\":\"VERSION\"}"));
            Assert.Equal("1.7.1.0", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["version"]);
        }

        [Fact]
        public void HttpsRequestIsServedWithTheCertificateOfTheDataFolder()
        {
            Assert.Equal(TheProgram.StartCert.Thumbprint, TheProgram.ServedCertificate().Thumbprint);
        }

        [Fact]
        public async Task PreflightAnswersWithCorsHeaders()
        {
            HttpResponseMessage response = await new HttpClient().SendAsync(new HttpRequestMessage(HttpMethod.Options, "http://127.0.0.1:8800/ecs.system"));

            Assert.Equal(200, (int)response.StatusCode);
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("600", response.Headers.GetValues("Access-Control-Max-Age").Single());
        }

        [Fact]
        public async Task HttpListenerServerHandsOnTheBodyAndStops()
        {
            // Two free ports are taken, but only the first is requested in this test.
            uint port = (uint)TheProgram.FreePort();
            IHttpsServer server = new HttpsSyroTraV1();
            server.Setup(port, (uint)TheProgram.FreePort(), new HttpRequestHandler());
            // The listener must report itself started after Setup alone, before Start is called.
            TheProgram.WaitFor(() => server.IsStarted(false), "the listener");
            server.Start();

            HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) };
            HttpResponseMessage response = await client.PostAsync($"http://127.0.0.1:{port}/ecs.system", new StringContent("{\"COMMAND\":\"VERSION\"}"));
            Assert.Equal("1.7.1.0", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["version"]);

            server.Stop();
            // After Stop, a new request has to fail to connect instead of being answered.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync($"http://127.0.0.1:{port}/ecs.system"));
        }

        [Fact]
        public void RequestManagerRoutesDecodesAndWrapsAnswers()
        {
            // A provider name that is not registered answers with status -18.
            Assert.Equal(-18, (int)JObject.Parse(RequestManager.ProcessExec("/ecs.nothing?a=1", ""))["status"]);

            string wrapped = RequestManager.ProcessExec("/ecs.system?COMMAND=VERSION&callback=app.cb", "");
            Assert.StartsWith("app.cb(", wrapped);
            Assert.EndsWith(");", wrapped);

            // A callback name containing parentheses is not wrapped; the plain JSON answer comes
            // back instead.
            string refused = RequestManager.ProcessExec("/ecs.system?COMMAND=VERSION&callback=alert(1)", "");
            Assert.Equal(0, (int)JObject.Parse(refused)["status"]);

            // DATA carries the JSON as Base64. It is URL-escaped because Base64 may contain '+',
            // '/' and '=', which a query would otherwise alter.
            string data = Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"COMMAND\":\"VERSION\"}")));
            Assert.Equal("1.7.1.0", (string)JObject.Parse(RequestManager.ProcessExec("/ecs.system?DATA=" + data, ""))["version"]);
        }
    }
}
