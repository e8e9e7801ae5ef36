using CFLib;
using IxviRio;
using LCLib;
using RQLib;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using UTLib;
using Xunit;

namespace Tests
{
    public class RequestTests
    {
        [Fact]
        public async Task GetRequest_ReturnsTheBodyOfASuccess()
        {
            using (var server = new LocalServer("200 OK", "{\"version\":\"2.0\"}"))
            {
                Assert.True(REST.GetRequest(server.Url + "?edition=1", out string response, out HttpStatusCode status, out string message));
                Assert.Equal("{\"version\":\"2.0\"}", response);
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.StartsWith("GET /api?edition=1 ", await server.Received);
            }
        }

        [Fact]
        public async Task PostRequest_SendsTheDataAsOneJsonObject()
        {
            using (var server = new LocalServer("200 OK", "{\"success\":true}"))
            {
                string response = null, error = null;
                HttpStatusCode status = default;
                var data = new Dictionary<string, object>() { { "json", "{\"app_name\":\"a\"}" } };
                var headers = new Dictionary<string, string>() { { "X-Test", "1" } };

                Assert.True(REST.PostRequest(server.Url, ref response, ref status, ref error, data, CONTENT_TYPES.APPLICATION_JSON, headers, null, new WebProxy()));
                Assert.Equal("{\"success\":true}", response);
                string request = await server.Received;
                Assert.StartsWith("POST /api ", request);
                Assert.Contains("Content-Type: application/json", request);
                Assert.Contains("X-Test: 1", request);
                Assert.EndsWith("{\"json\":\"{\\\"app_name\\\":\\\"a\\\"}\"}", request);
            }
        }

        [Fact]
        public void Requests_FailWithTheReason()
        {
            using (var server = new LocalServer("403 Forbidden", "no"))
            {
                Assert.False(REST.GetRequest(server.Url, out _, out HttpStatusCode status, out string message));
                Assert.Equal(HttpStatusCode.Forbidden, status);
                Assert.Contains("403", message);
            }

            // Nothing listens on that port any more: the connection is refused.
            int port;
            using (var closed = new LocalServer("200 OK", "")) port = closed.Port;
            string response = null, error = null;
            HttpStatusCode code = default;
            Assert.False(REST.PostRequest($"http://127.0.0.1:{port}/", ref response, ref code, ref error, new Dictionary<string, object>(), CONTENT_TYPES.APPLICATION_JSON, null, null, null));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void License_UnreachableServerRefusesAndLogs()
        {
            Assert.False(LICENSE.CheckLicenseKey("KEY-1", "device", out string message));
            Assert.False(string.IsNullOrEmpty(message));
            // Other tests may be writing the log at the same time.
            using (var log = new StreamReader(new FileStream(LOG.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("CheckLicenseKey() - " + message, log.ReadToEnd());
            }

            Assert.False(LICENSE.ResetLicenseKey("KEY-1", "device", out message));
            Assert.Null(LICENSE.CheckTrial("device", 1, out message));
            Assert.False(string.IsNullOrEmpty(message));
            Assert.Null(LICENSE.GetUpdate(1));
        }

        [Fact]
        public async Task Dorrivik_RefusesWithRetry_DirectAndThroughTheProxy()
        {
            Assert.False(DORRIVIK.CheckLicense(REG.Settings.AppName, out bool retry));
            Assert.True(retry);

            // Ctrl+P: with the proxy on, the request goes to the proxy set in REG.Settings.
            using (var proxy = new LocalServer("502 Bad Gateway", ""))
            {
                REG.Settings.UseProxy = true;
                REG.Settings.ProxyAddress = "127.0.0.1";
                REG.Settings.ProxyPort = proxy.Port;
                try
                {
                    Assert.False(DORRIVIK.CheckLicense(REG.Settings.AppName, out retry));
                    Assert.True(retry);
                    Assert.StartsWith("CONNECT script.google.com:443 ", await proxy.Received);
                }
                finally
                {
                    REG.Settings.UseProxy = false;
                }
            }
        }
    }
}
