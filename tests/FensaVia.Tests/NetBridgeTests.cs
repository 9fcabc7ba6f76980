/*
 * Exercises NetworkBridgeClient, which needs FensaVia.NetBridge.exe beside the test binaries,
 * against the fixture's server: a JSON post, a text download, a file download compared byte for
 * byte, and an HTTP error.
 */
using System;
using System.IO;
using FensaVia.Services;
using Xunit;

namespace FensaVia.Tests
{
    [Collection("StubServer")]
    public class NetBridgeTests
    {
        private readonly StubServerFixture _server;

        public NetBridgeTests(StubServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void BridgeUploadsDownloadsAndReportsHttpErrors()
        {
            Assert.True(File.Exists(Path.Combine(StubServerFixture.BaseDirectory, "FensaVia.NetBridge.exe")));

            string bootstrap = NetworkBridgeClient.UploadString(_server.ApiUrl, "POST", "{\"action\":\"bootstrap\"}", null, 20000);
            Assert.Contains("\"credit_packages\"", bootstrap);

            Assert.StartsWith("<?xml", NetworkBridgeClient.DownloadString(_server.Prefix + "files/logo-fv.svg", null, 20000));

            string target = StubServerFixture.TempFile("khung.pdf");
            string message;
            Assert.True(NetworkBridgeClient.DownloadFile(_server.Prefix + "files/khung-tranh-sen.pdf", target, null, 20000, out message));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server.FilesFolder, "khung-tranh-sen.pdf")), File.ReadAllBytes(target));

            // The stub server answers a POST to any path other than /api/index.php with 404, and
            // the client has to turn that into an InvalidOperationException whose message names
            // the path.
            var error = Assert.Throws<InvalidOperationException>(
                () => NetworkBridgeClient.UploadString(_server.Prefix + "api/missing.php", "POST", "{}", null, 20000));
            Assert.Contains("/api/missing.php", error.Message);
        }
    }
}
