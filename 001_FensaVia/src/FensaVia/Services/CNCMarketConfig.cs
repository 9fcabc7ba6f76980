namespace FensaVia.Services
{
    /// <summary>
    /// Cấu hình dùng chung.
    /// </summary>
    public static class CNCMarketConfig
    {
        public const string ApiBaseUrl = "https://templates-shop.example/api";
        public const string ApiUrl = "https://templates-shop.example/api/index.php";
        public const string ApiVirtualHost = "";

        public const string AppsScriptWebAppUrl = ApiUrl;
        public const string AppsScriptSecret = "";

        public const string GoogleSheetUrl = "";
        public const string GoogleSheetId = "";
    }
}
