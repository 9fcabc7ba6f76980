using System;

namespace FensaVia.Services
{
    /// <summary>
    /// Cấu hình dùng chung.
    /// </summary>
    public static class CNCMarketConfig
    {
        public const string ApiBaseUrl = "https://templates-shop.example/api";
        // FENSAVIA_API_URL trỏ add-in sang máy chủ khác (ví dụ máy chủ thử trong stubs/).
        public static readonly string ApiUrl = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("FENSAVIA_API_URL"))
            ? "https://templates-shop.example/api/index.php"
            : Environment.GetEnvironmentVariable("FENSAVIA_API_URL").Trim();
        public const string ApiVirtualHost = "";

        public static readonly string AppsScriptWebAppUrl = ApiUrl;
        public const string AppsScriptSecret = "";

        public const string GoogleSheetUrl = "";
        public const string GoogleSheetId = "";
    }
}
