/*
 * Shows the details of one CNC file item and returns the user's choice through DialogResult and
 * two flags that the caller reads after the dialog closes. The window is its own DataContext, so
 * the view binds to the read-only properties below, which fall back to empty or default text when
 * the item or the current user is null. The preview toggles between an image and a fallback text.
 * One download path tries the thumbnail URL, then the preview URL, and rewrites Google Drive links
 * into direct-download URLs before it decodes the fetched bytes. The window only signals purchase
 * or import and does neither itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FensaVia.Models;
using FensaVia.Services;

namespace FensaVia
{
    public partial class FileDetailWindow : Window
    {
        private readonly CNCFileItem _file;
        private readonly CNCMarketDataService _dataService;

        public FileDetailWindow(CNCFileItem file, CNCMarketDataService dataService)
        {
            CorelSafeGuard.Install();
            InitializeComponent();
            _file = file;
            _dataService = dataService;
            // Bindings in the view resolve against this window's own properties, such as FileTitle
            // and PriceText.
            DataContext = this;
            CorelWindowHelper.PrepareForCorel(this, Owner);
            Loaded += FileDetailWindow_Loaded;
        }

        /// <summary>
        /// Set to true only when an unpurchased item passes the credit check in
        /// PrimaryButton_Click. The dialog then closes with DialogResult true.
        /// </summary>
        public bool ConfirmPurchaseRequested { get; private set; }

        /// <summary>
        /// Set to true only when the item is already purchased, so at most one of the two flags is
        /// set per close.
        /// </summary>
        public bool ImportRequested { get; private set; }

        public string FileTitle => _file != null ? _file.Title : string.Empty;

        public string FileId => _file != null ? _file.Id : string.Empty;

        public string Description => _file != null && !string.IsNullOrWhiteSpace(_file.Description) ? _file.Description : "Chưa có mô tả.";

        public string PreviewText => _file != null ? _file.PreviewText : string.Empty;

        /// <summary>
        /// The thumbnail takes priority over the preview URL. An empty result makes the two
        /// visibility properties below show the fallback text instead of the image.
        /// </summary>
        public string PreviewImageUrl
        {
            get
            {
                if (_file == null) return string.Empty;
                if (!string.IsNullOrWhiteSpace(_file.ThumbnailUrl)) return _file.ThumbnailUrl;
                return _file.PreviewUrl ?? string.Empty;
            }
        }

        public Visibility PreviewImageVisibility => !string.IsNullOrWhiteSpace(PreviewImageUrl) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility PreviewFallbackVisibility => !string.IsNullOrWhiteSpace(PreviewImageUrl) ? Visibility.Collapsed : Visibility.Visible;

        public string Formats => _file != null ? _file.Formats : string.Empty;

        public string CorelVersion => _file != null ? _file.CorelVersion : string.Empty;

        public Brush PreviewBrush => _file != null ? _file.ThumbnailBrush : Brushes.WhiteSmoke;

        /// <summary>
        /// For example, a PriceCredit of 50 gives "50 credit".
        /// </summary>
        public string PriceText => _file != null ? _file.PriceCredit.ToString() + " credit" : "0 credit";

        public string CurrentCreditText => _dataService != null && _dataService.CurrentUser != null ? _dataService.CurrentUser.CreditBalance.ToString() + " credit" : "0 credit";

        public string StatusText => _file != null && _file.IsPurchased ? "Đã mua - có thể nạp vào Corel" : "Chưa mua";

        public string ActionLabel => _file != null && _file.IsPurchased ? "Nạp vào Corel" : "Xác nhận mua";

        /// <summary>
        /// Visibility is copied from the URL-based properties here when the window loads, and
        /// keyboard focus goes to the action button.
        /// </summary>
        private void FileDetailWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            Keyboard.Focus(PrimaryButton);
            PreviewImage.Visibility = PreviewImageVisibility;
            PreviewFallbackText.Visibility = PreviewFallbackVisibility;
        }

        /// <summary>
        /// Raised when the image control itself fails to load its source. The fallback text
        /// replaces the image.
        /// </summary>
        private void PreviewImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            PreviewImage.Source = null;
            PreviewImage.Visibility = Visibility.Collapsed;
            PreviewFallbackText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Tries the thumbnail URL and then the preview URL, and the first one that decodes becomes
        /// the source. Distinct drops the second URL when it matches the first ignoring case, so it
        /// is not fetched twice. Downloads are synchronous and block the calling thread.
        /// </summary>
        private void LoadPreviewImage()
        {
            if (_file == null)
            {
                PreviewImage.Source = null;
                PreviewFallbackText.Visibility = Visibility.Visible;
                return;
            }

            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(_file.ThumbnailUrl)) candidates.Add(_file.ThumbnailUrl);
            if (!string.IsNullOrWhiteSpace(_file.PreviewUrl)) candidates.Add(_file.PreviewUrl);

            foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var image = TryLoadBitmapImage(candidate);
                if (image == null)
                {
                    continue;
                }

                PreviewImage.Source = image;
                PreviewFallbackText.Visibility = Visibility.Collapsed;
                return;
            }

            PreviewImage.Source = null;
            PreviewFallbackText.Visibility = Visibility.Visible;
        }

        private static BitmapImage TryLoadBitmapImage(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;

            // Each expanded URL is fetched in order until one yields a bitmap.
            foreach (var candidate in BuildImageCandidateUrls(url).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var image = TryDownloadBitmapImage(candidate);
                if (image != null) return image;
            }

            return null;
        }

        /// <summary>
        /// Yields the trimmed URL first, then two direct-download forms when a Drive id can be
        /// found. For example, ".../file/d/abc/view" yields the original URL, then the usercontent
        /// URL with id=abc, then the uc URL with id=abc.
        /// </summary>
        private static IEnumerable<string> BuildImageCandidateUrls(string url)
        {
            var cleanUrl = (url ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanUrl)) yield break;

            yield return cleanUrl;

            var driveFileId = TryExtractGoogleDriveFileId(cleanUrl);
            if (!string.IsNullOrWhiteSpace(driveFileId))
            {
                yield return "https://drive.usercontent.google.com/download?id="
                    + Uri.EscapeDataString(driveFileId)
                    + "&export=download&confirm=t";
                yield return "https://drive.google.com/uc?export=download&id="
                    + Uri.EscapeDataString(driveFileId);
            }
        }

        private static string TryExtractGoogleDriveFileId(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;

            const string fileMarker = "/file/d/";
            var markerIndex = url.IndexOf(fileMarker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex >= 0)
            {
                var start = markerIndex + fileMarker.Length;
                // The id ends at the next slash, or else at the next '?', or else at the end of
                // the string. For ".../file/d/abc123/view" this gives "abc123".
                var end = url.IndexOf('/', start);
                if (end < 0) end = url.IndexOf('?', start);
                if (end < 0) end = url.Length;
                return url.Substring(start, end - start).Trim().Trim('/', '?', '&', ' ');
            }

            var queryIndex = url.IndexOf('?');
            if (queryIndex >= 0 && queryIndex + 1 < url.Length)
            {
                var query = url.Substring(queryIndex + 1);
                var items = query.Split('&');
                foreach (var item in items)
                {
                    var separator = item.IndexOf('=');
                    // Skips parts that have no '=' or that have an empty key.
                    if (separator <= 0) continue;
                    var key = Uri.UnescapeDataString(item.Substring(0, separator));
                    if (!string.Equals(key, "id", StringComparison.OrdinalIgnoreCase)) continue;
                    var value = Uri.UnescapeDataString(item.Substring(separator + 1));
                    return value.Trim().Trim('/', '?', '&', ' ');
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Any exception becomes null, so the caller moves on to its next candidate URL. Responses
        /// shorter than 64 bytes are rejected before any decoding is tried.
        /// </summary>
        private static BitmapImage TryDownloadBitmapImage(string url)
        {
            try
            {
                using (var client = new WebClient())
                {
                    // Requests carry a browser-like User-Agent header.
                    client.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 FensaVia/1.2";
                    var data = client.DownloadData(url);
                    if (data == null || data.Length < 64) return null;
                    return TryCreateBitmapImage(data);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// OnLoad makes EndInit read the whole stream, so disposing the MemoryStream afterward
        /// leaves the bitmap intact. Freeze makes the bitmap immutable and usable from other
        /// threads. Decode errors return null.
        /// </summary>
        private static BitmapImage TryCreateBitmapImage(byte[] bytes)
        {
            try
            {
                using (var stream = new MemoryStream(bytes))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = stream;
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// There are three outcomes: a missing item closes with false, a purchased item requests
        /// import, and an unpurchased item requests purchase only if credit covers the price.
        /// </summary>
        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_file == null)
            {
                DialogResult = false;
                Close();
                return;
            }

            if (_file.IsPurchased)
            {
                ImportRequested = true;
                DialogResult = true;
                Close();
                return;
            }

            // A missing service or user counts as zero credit, so any priced item is refused while
            // a zero-price item passes. For example, a balance of 30 against a price of 50 shows
            // the message and keeps the window open with both flags false.
            var currentCredit = _dataService != null && _dataService.CurrentUser != null ? _dataService.CurrentUser.CreditBalance : 0;
            if (currentCredit < _file.PriceCredit)
            {
                MessageBox.Show(this, "Credit không đủ. Vui lòng nạp thêm credit để mua file này.", "Không đủ credit", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ConfirmPurchaseRequested = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closes with false and leaves both request flags unset.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
