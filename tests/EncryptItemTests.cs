/*
 * Checks how an EncryptItem presents its file: the size text for a present and an absent file, the
 * byte-unit formatting, and the status text for every EncryptStatus value in English.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using DRM_X5Client;
using Xunit;

namespace MediaPackager.Tests
{
    public class EncryptItemTests
    {
        [Fact]
        public void SizeShowsForAnExistingFileAndDashForAMissingOne()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(path, new byte[700]);
            try
            {
                Assert.Equal("700 B", new EncryptItem(path).SizeText);
            }
            finally
            {
                File.Delete(path);
            }
            // The file was deleted in the finally block above, so a new item for the same path
            // must show a dash instead of a size.
            Assert.Equal("-", new EncryptItem(path).SizeText);
        }

        [Fact]
        public void SizeUnits()
        {
            // Fixes the decimal separator to a point so the expected strings hold on any machine;
            // 1536 bytes is 1.5 x 1024 and 1610612736 bytes is 1.5 x 1024^3, and the test expects
            // one decimal for KB and MB but two for GB.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("1023 B", EncryptItem.FormatSize(1023));
            Assert.Equal("1.5 KB", EncryptItem.FormatSize(1536));
            Assert.Equal("5.0 MB", EncryptItem.FormatSize(5L * 1024 * 1024));
            Assert.Equal("1.50 GB", EncryptItem.FormatSize(1610612736L));
        }

        [Fact]
        public void StatusTextFollowsTheItemStatus()
        {
            AppStrings.CurrentLanguage = UiLanguage.English;
            var item = new EncryptItem("clip.mp4");
            // Enum.GetValues returns the values in ascending numeric order, so after the loop the
            // item holds the highest status, whose English text the last assert requires to be
            // Failed.
            foreach (EncryptStatus status in Enum.GetValues(typeof(EncryptStatus)))
            {
                item.ItemStatus = status;
                Assert.Equal(AppStrings.L("Status." + status), item.StatusText);
            }
            Assert.Equal("Failed", item.StatusText);
        }
    }
}
