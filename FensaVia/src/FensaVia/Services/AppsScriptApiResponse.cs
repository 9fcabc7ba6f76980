/*
 * Flat carrier for every field any server call can return, so one type serves login, registration,
 * purchase, download, top-up and password-reset results. Each call fills only the fields it uses
 * and leaves the rest at their defaults. CNCMarketDataService reads it after each call, showing
 * Message to the user and treating Success as the outcome.
 */
using System.Collections.Generic;
using FensaVia.Models;

namespace FensaVia.Services
{
    /// <summary>
    /// Kết quả một lần gọi máy chủ, do AppsScriptApiService.Post điền.
    /// </summary>
    public sealed class AppsScriptApiResponse
    {
        public AppsScriptApiResponse()
        {
            // Purchases starts as an empty list and its setter is private, so readers can
            // enumerate it without a null check even when a call returns no history.
            Purchases = new List<CNCPurchase>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public string RawResponse { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Status { get; set; }
        public string Role { get; set; }
        /// <summary>
        /// Nullable numbers separate "not sent" from zero. Callers fall back with ??, e.g. a
        /// missing DeviceLimit becomes 2 and a missing DeviceActive becomes 1 on sign-in.
        /// </summary>
        public int? EarningPending { get; set; }
        public int? EarningAvailable { get; set; }
        public int? DeviceLimit { get; set; }
        public int? DeviceActive { get; set; }
        public string DownloadFolder { get; set; }
        public string SessionToken { get; set; }
        public string PurchaseId { get; set; }
        public string TopupId { get; set; }
        public string OrderCode { get; set; }
        public string Provider { get; set; }
        public int? CreditAmount { get; set; }
        public int? AmountVnd { get; set; }
        public int? PayAmount { get; set; }
        public string TransferContent { get; set; }
        public string QrUrl { get; set; }
        public string TopupStatus { get; set; }
        public string BankName { get; set; }
        public string BankCode { get; set; }
        public string BankAccountNumber { get; set; }
        public string BankAccountName { get; set; }
        public string ExpiredAt { get; set; }
        /// <summary>
        /// PurchaseFile uses CreditBalance first and AfterCredit only when CreditBalance is absent.
        /// </summary>
        public int? CreditBalance { get; set; }
        public int? BeforeCredit { get; set; }
        public int? AfterCredit { get; set; }
        /// <summary>
        /// Set when the server reports that the user already owns the file.
        /// </summary>
        public bool AlreadyPurchased { get; set; }
        public string DownloadType { get; set; }
        /// <summary>
        /// When true, MarkDownload increments the local download count; a logged download that is
        /// not counted only updates the time and remaining count.
        /// </summary>
        public bool Counted { get; set; }
        public int? RemainingDownloads { get; set; }
        public string DownloadUrl { get; set; }
        public string DriveFileId { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public string FileId { get; set; }
        public string ResetDelivery { get; set; }
        public string ResetExpireAt { get; set; }
        /// <summary>
        /// Copied to LastPasswordResetExpireSeconds, with null becoming 0.
        /// </summary>
        public int? ResetExpireSeconds { get; set; }
        public string ResetEmail { get; set; }
        public string ResetEmailStatus { get; set; }
        public int? MailQuotaRemaining { get; set; }
        public string ResetDebugCode { get; set; }
        public List<CNCPurchase> Purchases { get; private set; }
    }
}
