/*
 * Container for one set of market data: a current user, lists of users, categories, files,
 * purchases and credit packages, settings, warnings and a download folder, with no behaviour
 * beyond starting everything empty.
 */
using System;
using System.Collections.Generic;
using FensaVia.Models;

namespace FensaVia.Services
{
    internal sealed class GoogleSheetMarketData
    {
        public GoogleSheetMarketData()
        {
            // Keys compare ordinal and case-insensitive, so "Theme" and "theme" address one entry.
            Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Users = new List<CNCUser>();
            Categories = new List<CNCCategory>();
            Files = new List<CNCFileItem>();
            Purchases = new List<CNCPurchase>();
            CreditPackages = new List<CNCCreditPackage>();
            Warnings = new List<string>();
            // User alone stays null after construction.
            DownloadFolder = string.Empty;
        }

        public CNCUser User { get; set; }
        /// <summary>
        /// The private setters mean callers fill these collections in place rather than replace
        /// them.
        /// </summary>
        public List<CNCUser> Users { get; private set; }
        public Dictionary<string, string> Settings { get; private set; }
        public List<CNCCategory> Categories { get; private set; }
        public List<CNCFileItem> Files { get; private set; }
        public List<CNCPurchase> Purchases { get; private set; }
        public List<CNCCreditPackage> CreditPackages { get; private set; }
        public List<string> Warnings { get; private set; }
        public string DownloadFolder { get; set; }
    }
}
