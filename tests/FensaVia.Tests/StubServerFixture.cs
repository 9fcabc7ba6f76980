/*
 * Runs FensaVia.StubServer.exe from the test output folder on a free loopback port and points an
 * AppsScriptApiService at its api/index.php. The "StubServer" collection makes xUnit build one
 * instance for all tests in that collection and call Dispose at the end, which kills the process.
 * Helpers register users with random emails, confirm top-ups by posting straight to the endpoint,
 * and hand out unique temp paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using FensaVia.Models;
using FensaVia.Services;
using Xunit;

namespace FensaVia.Tests
{
    /// <summary>
    /// Starts the API stand-in (stubs/FensaVia.StubServer) on a free loopback port for the tests.
    /// </summary>
    public sealed class StubServerFixture : IDisposable
    {
        public const string DeviceA = "CNC-TESTDEVICEAAAAAAAAAAAA";
        private readonly Process _process;

        public StubServerFixture()
        {
            // Port 0 makes the OS choose a free port. The probe listener is stopped right away so
            // the stub process can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Prefix = "http://127.0.0.1:" + port + "/";
            _process = Process.Start(new ProcessStartInfo(Path.Combine(BaseDirectory, "FensaVia.StubServer.exe"), Prefix)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            // This blocks until the stub writes its first line of output, so the constructor
            // doesn't return before then. The line's text is ignored.
            _process.StandardOutput.ReadLine();
            Api = new AppsScriptApiService(ApiUrl, string.Empty);
        }

        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public string Prefix { get; private set; }

        public string ApiUrl
        {
            get { return Prefix + "api/index.php"; }
        }

        public string FilesFolder
        {
            get { return Path.Combine(BaseDirectory, "files"); }
        }

        internal AppsScriptApiService Api { get; private set; }

        internal AppsScriptApiResponse RegisterNewUser(string password, out string email)
        {
            // Ten hex characters from a new GUID make each address unique, so repeated
            // registrations on the shared server don't collide.
            email = "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";
            // The password is sent as its SHA-256 hash, the same value Hash returns.
            return Api.RegisterUser(new CNCUser { Username = email, Email = email, DisplayName = "Khách thử", PasswordHash = Hash(password) }, DeviceA);
        }

        /// <summary>The bank's payment notification, which only a test sends.</summary>
        public void ConfirmTopupPayment(string topupId)
        {
            var json = new JavaScriptSerializer();
            string body = json.Serialize(new Dictionary<string, object> { { "action", "confirm_topup_payment" }, { "topup_id", topupId } });
            // The confirmation skips Api and posts raw JSON to the same endpoint. The casts throw
            // if the reply is not a JSON object with a boolean "success".
            var answer = (Dictionary<string, object>)json.DeserializeObject(NetworkBridgeClient.UploadString(ApiUrl, "POST", body, null, 20000));
            Assert.True((bool)answer["success"]);
        }

        public static string Hash(string password)
        {
            return LocalAccountStorage.Sha256(password);
        }

        public static string TempFile(string name)
        {
            // Each file gets its own GUID-named folder, so equal names across tests never clash.
            // This only builds the path and creates nothing on disk.
            return Path.Combine(Path.GetTempPath(), "FensaVia.Tests", Guid.NewGuid().ToString("N"), name);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException once the process has exited. The exception is
            // swallowed so the process handle is still disposed.
            try { _process.Kill(); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }

    /// <summary>
    /// This binds the "StubServer" name used by [Collection] to a single shared StubServerFixture.
    /// </summary>
    [CollectionDefinition("StubServer")]
    public class StubServerCollection : ICollectionFixture<StubServerFixture>
    {
    }
}
