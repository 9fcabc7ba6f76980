/*
 * Tests the purchase, top-up and download flow end to end against the stub server, which the
 * "StubServer" collection shares among all these tests. Each test registers a fresh user, so
 * accounts, balances and purchase history from one test never leak into another on the shared
 * server. The first test walks the whole chain: a refused purchase, a confirmed top-up, a
 * purchase, the download itself, the logged download and the history. The other two tests cover a
 * cancelled top-up order and the downloader's refusal of bad content.
 */
using System.IO;
using FensaVia.Services;
using Xunit;

namespace FensaVia.Tests
{
    [Collection("StubServer")]
    public class PurchaseTests
    {
        private readonly StubServerFixture _server;

        public PurchaseTests(StubServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void FileIsBoughtAfterATopUpThenDownloadedAndCounted()
        {
            string email;
            string token = _server.RegisterNewUser("mat-khau", out email).SessionToken;
            // A brand-new account has no credit, so buying F004 must fail before any top-up.
            Assert.False(_server.Api.PurchaseFile(token, "F004").Success);

            AppsScriptApiResponse order = _server.Api.CreateTopupOrder(token, "PKG-100");
            // Payment confirmation goes through the fixture, not Api, so the order only turns paid
            // once this runs.
            _server.ConfirmTopupPayment(order.TopupId);
            AppsScriptApiResponse status = _server.Api.GetTopupStatus(token, order.TopupId);
            Assert.Equal("paid", status.TopupStatus);
            Assert.Equal(100, status.CreditBalance);

            AppsScriptApiResponse bought = _server.Api.PurchaseFile(token, "F004");
            Assert.True(bought.Success, bought.Message);
            // The balance falls from 100 to 75, so F004 costs 25 credits.
            Assert.Equal(75, bought.CreditBalance);

            AppsScriptApiResponse info = _server.Api.GetDownloadInfo(token, "F004");
            Assert.True(info.Success, info.Message);
            string local = StubServerFixture.TempFile(info.FileName);
            string message;
            Assert.True(CNCFileDownloadService.DownloadFile(info.DownloadUrl, local, out message), message);
            // The downloaded bytes must match khung-tranh-sen.pdf in the stub's files folder,
            // which is the file the stub serves for F004.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server.FilesFolder, "khung-tranh-sen.pdf")), File.ReadAllBytes(local));

            AppsScriptApiResponse logged = _server.Api.LogDownload(token, "F004", info.FileName, local, StubServerFixture.DeviceA);
            Assert.True(logged.Counted);
            // After the first counted download, 2 downloads remain.
            Assert.Equal(2, logged.RemainingDownloads);

            AppsScriptApiResponse history = _server.Api.GetPurchaseHistory(token);
            Assert.Equal("F004", Assert.Single(history.Purchases).FileId);
            Assert.Equal(1, history.Purchases[0].DownloadCount);
        }

        [Fact]
        public void TopupOrderCarriesTheTransferAndStaysPendingUntilCancelled()
        {
            string email;
            string token = _server.RegisterNewUser("mat-khau", out email).SessionToken;

            AppsScriptApiResponse order = _server.Api.CreateTopupOrder(token, "PKG-250");
            Assert.True(order.Success, order.Message);
            Assert.Equal(200000, order.PayAmount);
            // The transfer content must equal the order code, and that content then goes into the
            // QR payload built below.
            Assert.Equal(order.OrderCode, order.TransferContent);
            Assert.NotNull(LocalVietQrGenerator.BuildPayload(order.BankCode, order.BankAccountNumber, order.PayAmount.Value, order.TransferContent));

            Assert.Equal("pending", _server.Api.GetTopupStatus(token, order.TopupId).TopupStatus);
            AppsScriptApiResponse cancelled = _server.Api.CancelTopupOrder(token, order.TopupId);
            Assert.True(cancelled.Success, cancelled.Message);
            Assert.Equal("cancelled", _server.Api.GetTopupStatus(token, order.TopupId).TopupStatus);
        }

        [Fact]
        public void DownloadRefusesAnHtmlPageAndATinyFile()
        {
            // The HTML page is padded past 600 bytes, so it is larger than the 100-byte file
            // refused as too small, and the HTML check is what has to reject it.
            File.WriteAllText(Path.Combine(_server.FilesFolder, "trang.html"), "<!DOCTYPE html><html><body>" + new string('x', 600) + "</body></html>");
            File.WriteAllBytes(Path.Combine(_server.FilesFolder, "nho.cdr"), new byte[100]);
            string message;

            // The target ends in .cdr while the source is .html, so the refusal must come from the
            // content, not the file name.
            string page = StubServerFixture.TempFile("trang.cdr");
            Assert.False(CNCFileDownloadService.DownloadFile(_server.Prefix + "files/trang.html", page, out message));
            Assert.Contains("HTML", message);
            // A refused download must leave no file at the target path.
            Assert.False(File.Exists(page));

            Assert.False(CNCFileDownloadService.DownloadFile(_server.Prefix + "files/nho.cdr", StubServerFixture.TempFile("nho.cdr"), out message));
            Assert.Contains("quá nhỏ", message);
        }
    }
}
