namespace FensaVia
{
    /// <summary>
    /// Giữ đối tượng Application mà CorelDRAW truyền cho control của add-in.
    /// Không bao giờ tự tạo instance CorelDRAW mới.
    /// </summary>
    internal static class CorelApp
    {
        private static object _app;

        /// <summary>
        /// Stores whatever the host passes, null included. GetApp returns null until this has run.
        /// </summary>
        public static void SetApp(object app)
        {
            _app = app;
        }

        public static object GetApp()
        {
            return _app;
        }
    }
}
