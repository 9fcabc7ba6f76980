/*
 * Drives account calls through the client in _server.Api against the shared server fixture,
 * checking registration, login, password reset, logout and device reset. Each test starts from its
 * own user returned by RegisterNewUser, whose email comes back through the out parameter and is
 * then used as the login identifier.
 */
using System.Globalization;
using FensaVia.Services;
using Xunit;

namespace FensaVia.Tests
{
    /// <summary>
    /// xUnit runs the classes of the StubServer collection one at a time, so these tests don't race
    /// with each other on the fixture's server.
    /// </summary>
    [Collection("StubServer")]
    public class AccountTests
    {
        private readonly StubServerFixture _server;

        public AccountTests(StubServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void RegisteredUserLogsIn()
        {
            string email;
            AppsScriptApiResponse registered = _server.RegisterNewUser("mat-khau-1", out email);
            Assert.True(registered.Success, registered.Message);
            Assert.NotEmpty(registered.SessionToken);

            AppsScriptApiResponse login = _server.Api.Login(email, "mat-khau-1", StubServerFixture.DeviceA);
            Assert.True(login.Success, login.Message);
            Assert.Equal(registered.UserId, login.UserId);
            Assert.Equal(0, login.CreditBalance);
        }

        [Fact]
        public void WrongPasswordAndTakenEmailAreRefused()
        {
            string email;
            _server.RegisterNewUser("mat-khau-1", out email);

            Assert.False(_server.Api.Login(email, "mat-khau-2", StubServerFixture.DeviceA).Success);
            // The second registration reuses the email, which the stub server refuses because
            // FindUser matches an email against existing users ignoring case.
            Assert.False(_server.Api.RegisterUser(new FensaVia.Models.CNCUser { Email = email, PasswordHash = StubServerFixture.Hash("x") }, StubServerFixture.DeviceA).Success);
        }

        [Fact]
        public void PasswordIsResetWithTheEmailedCodeOnly()
        {
            string email;
            _server.RegisterNewUser("cu", out email);

            AppsScriptApiResponse request = _server.Api.RequestPasswordReset(email);
            Assert.True(request.Success, request.Message);
            Assert.Matches("^[0-9]{6}$", request.ResetDebugCode);
            // 600 is ResetCodeMinutes (10) times 60 in the stub server.
            Assert.Equal(600, request.ResetExpireSeconds);

            // Adding one modulo 1000000 always gives a different six-digit code: 123456 becomes
            // 123457, and 999999 wraps to 000000.
            string wrongCode = ((int.Parse(request.ResetDebugCode) + 1) % 1000000).ToString("000000", CultureInfo.InvariantCulture);
            Assert.False(_server.Api.ResetPassword(email, wrongCode, StubServerFixture.Hash("moi")).Success);

            AppsScriptApiResponse reset = _server.Api.ResetPassword(email, request.ResetDebugCode, StubServerFixture.Hash("moi"));
            Assert.True(reset.Success, reset.Message);
            Assert.True(_server.Api.Login(email, "moi", StubServerFixture.DeviceA).Success);
            Assert.False(_server.Api.Login(email, "cu", StubServerFixture.DeviceA).Success);
        }

        [Fact]
        public void LogoutAndDeviceResetEndTheSessionAndTheFolderIsKept()
        {
            string email;
            string token = _server.RegisterNewUser("mat-khau", out email).SessionToken;
            Assert.True(_server.Api.UpdateDownloadFolder(token, @"D:\CNC\Tai ve").Success);

            Assert.True(_server.Api.LogoutSession(token).Success);
            // Logout marks the session inactive, so the stub server's Dispatch finds no active
            // session for this token and refuses restore_session.
            Assert.False(_server.Api.RestoreSession(token, StubServerFixture.DeviceA).Success);

            AppsScriptApiResponse login = _server.Api.Login(email, "mat-khau", StubServerFixture.DeviceA);
            // The folder is kept on the user record, not on the session, so a fresh login still
            // returns it after logout.
            Assert.Equal(@"D:\CNC\Tai ve", login.DownloadFolder);
            Assert.True(_server.Api.RestoreSession(login.SessionToken, StubServerFixture.DeviceA).Success);

            Assert.True(_server.Api.ResetAppDevices(login.SessionToken).Success);
            Assert.False(_server.Api.RestoreSession(login.SessionToken, StubServerFixture.DeviceA).Success);
        }
    }
}
