/*
 * Checks that LocalAccountStorage writes and reads back a remembered login, the favourite file ids
 * and the download folder.
 */
using System;
using System.IO;
using FensaVia.Services;
using Xunit;

namespace FensaVia.Tests
{
    /// <summary>
    /// Tests in the LocalAccountStorage collection run one at a time, since both tests here change
    /// the same static storage.
    /// </summary>
    [Collection("LocalAccountStorage")]
    public class LocalAccountStorageTests
    {
        [Fact]
        public void RememberedLoginIsReadBackAndLogoutKeepsOnlyTheIdentifier()
        {
            LocalAccountStorage.Save(new RememberedLoginInfo
            {
                UserId = "U-1",
                Identifier = "an@example.com",
                DisplayName = "An",
                SessionToken = "token-1",
                CreditBalance = 120,
                Role = "seller"
            });

            RememberedLoginInfo loaded = LocalAccountStorage.Load();
            Assert.Equal("an@example.com", loaded.Identifier);
            Assert.Equal("token-1", loaded.SessionToken);
            Assert.Equal(120, loaded.CreditBalance);
            Assert.Equal("seller", loaded.Role);
            // DeviceId is never set on the saved object, so the loaded value has to come from the
            // storage itself and equal GetDeviceId.
            Assert.Equal(LocalAccountStorage.GetDeviceId(), loaded.DeviceId);

            LocalAccountStorage.SaveIdentifierOnly("an@example.com", "An");
            loaded = LocalAccountStorage.Load();
            Assert.Equal("an@example.com", loaded.Identifier);
            Assert.Equal(string.Empty, loaded.SessionToken);

            LocalAccountStorage.Clear();
            Assert.Null(LocalAccountStorage.Load());
        }

        [Fact]
        public void FavoritesAndDownloadFolderAreKept()
        {
            LocalAccountStorage.SaveFavoriteFileIds(new[] { "F-2", " F-1 ", "f-1", "" });
            // Ids are trimmed, blanks are dropped, duplicates are removed ignoring case and the
            // rest are sorted: F-2, " F-1 ", f-1 and an empty string give F-1 and F-2.
            Assert.Equal(new[] { "F-1", "F-2" }, LocalAccountStorage.LoadFavoriteFileIds());

            string folder = Path.Combine(Path.GetTempPath(), "FensaVia-" + Guid.NewGuid().ToString("N"));
            LocalAccountStorage.SaveDownloadFolder("  " + folder + "  ");
            LocalAccountStorage.SaveDownloadFolder("   ");
            Assert.Equal(folder, LocalAccountStorage.LoadDownloadFolder());
        }
    }
}
