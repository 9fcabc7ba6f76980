/*
 * Holds what is kept for a remembered login: device, user and session identifiers, display name,
 * download folder, credit and earning counts, role, and a saved-at time stored as text. The
 * constructor sets every string to empty, the counts to zero and Role to "buyer", so a new
 * instance starts without nulls.
 */
namespace FensaVia.Services
{
    internal sealed class RememberedLoginInfo
    {
        public RememberedLoginInfo()
        {
            DeviceId = string.Empty;
            UserId = string.Empty;
            Identifier = string.Empty;
            DisplayName = string.Empty;
            SessionToken = string.Empty;
            DownloadFolder = string.Empty;
            CreditBalance = 0;
            EarningPending = 0;
            EarningAvailable = 0;
            Role = "buyer";
            SavedAtUtc = string.Empty;
        }

        public string DeviceId { get; set; }
        public string UserId { get; set; }
        public string Identifier { get; set; }
        public string DisplayName { get; set; }
        public string SessionToken { get; set; }
        public string DownloadFolder { get; set; }
        public int CreditBalance { get; set; }
        public int EarningPending { get; set; }
        public int EarningAvailable { get; set; }
        public string Role { get; set; }
        public string SavedAtUtc { get; set; }
    }
}
