/*
 * Lists the signed-in user's successful purchases, newest first, in a dialog that binds to itself
 * through DataContext. The constructor fills HistoryItems once from the service's Purchases,
 * joining each purchase to its Files entry by id, and HistoryPurchaseView formats each pair for
 * display. Nothing reloads the list while the window is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FensaVia.Models;
using FensaVia.Services;

namespace FensaVia
{
    public partial class HistoryWindow : Window
    {
        private readonly CNCMarketDataService _dataService;

        public HistoryWindow(CNCMarketDataService dataService)
        {
            CorelSafeGuard.Install();
            InitializeComponent();
            _dataService = dataService;
            // The collection is filled before DataContext is set, so the first binding already
            // sees every row; SummaryText raises no change notification and counts the rows at
            // that point.
            HistoryItems = new ObservableCollection<HistoryPurchaseView>();
            BuildItems();
            DataContext = this;
            CorelWindowHelper.PrepareForCorel(this, Owner);
            Loaded += HistoryWindow_Loaded;
        }

        public ObservableCollection<HistoryPurchaseView> HistoryItems { get; private set; }

        public string SummaryText
        {
            get
            {
                // Fallback label used when no user is signed in.
                string name = _dataService != null && _dataService.CurrentUser != null ? _dataService.CurrentUser.DisplayLabel : "Khách";
                return name + " - " + HistoryItems.Count.ToString(CultureInfo.InvariantCulture) + " giao dịch thành công";
            }
        }

        private void BuildItems()
        {
            // With no service or user the list stays empty and the summary reports 0.
            if (_dataService == null || _dataService.CurrentUser == null)
            {
                return;
            }

            string userId = _dataService.CurrentUser.UserId;
            // Null entries are skipped; the user id and the "success" status are matched ignoring
            // case.
            List<CNCPurchase> purchases = _dataService.Purchases
                .Where(x => x != null && string.Equals(x.UserId, userId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Status, "success", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.CreatedAt)
                .ToList();

            foreach (CNCPurchase purchase in purchases)
            {
                // A linear search for each purchase; a missing file gives null, which
                // HistoryPurchaseView handles.
                CNCFileItem file = _dataService.Files.FirstOrDefault(x => string.Equals(x.Id, purchase.FileId, StringComparison.OrdinalIgnoreCase));
                HistoryItems.Add(new HistoryPurchaseView(purchase, file));
            }
        }

        private void HistoryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            Keyboard.Focus(this);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Read-only display wrapper: dates use dd/MM/yyyy HH:mm in the current culture, and prices use
    /// invariant digits plus " cr".
    /// </summary>
    public sealed class HistoryPurchaseView
    {
        private readonly CNCPurchase _purchase;
        private readonly CNCFileItem _file;

        public HistoryPurchaseView(CNCPurchase purchase, CNCFileItem file)
        {
            _purchase = purchase;
            _file = file;
        }

        public string CreatedAtText
        {
            get { return _purchase.CreatedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture); }
        }

        public string FileTitle
        {
            // Falls back to the raw FileId when no matching file was found.
            get { return _file != null ? _file.Title : _purchase.FileId; }
        }

        public string Formats
        {
            get { return _file != null ? _file.Formats : string.Empty; }
        }

        public string PriceText
        {
            get { return _purchase.PriceCredit.ToString(CultureInfo.InvariantCulture) + " cr"; }
        }

        public int DownloadCount
        {
            get { return _purchase.DownloadCount; }
        }

        public string LastDownloadText
        {
            // Shows placeholder text when the purchase has no recorded download.
            get { return _purchase.LastDownloadAt.HasValue ? _purchase.LastDownloadAt.Value.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture) : "Chưa tải"; }
        }
    }
}
