/*
 * Checks that AppStrings.L looks texts up in the current UI language and formats arguments into
 * them, and that each ServerKind maps to its domain code and default UI language.
 */
using DRM_X5Client;
using Xunit;

namespace MediaPackager.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void TextsFollowTheChosenLanguage()
        {
            // The finally block puts English back so the Chinese set here does not carry into
            // other tests.
            try
            {
                AppStrings.CurrentLanguage = UiLanguage.Chinese;
                Assert.Equal("开始加密", AppStrings.L("Main.Encrypt"));
                // A key with no text comes back unchanged as the result.
                Assert.Equal("No.Such.Key", AppStrings.L("No.Such.Key"));
            }
            finally
            {
                AppStrings.CurrentLanguage = UiLanguage.English;
            }
            Assert.Equal("3 license profile(s) loaded.", AppStrings.L("Main.ProfilesLoaded", 3));
            // The test requires extra arguments to leave the Main.Summary text as it is without
            // them.
            Assert.Equal(AppStrings.L("Main.Summary"), AppStrings.L("Main.Summary", 1, 2));
        }

        [Fact]
        public void AutoLanguageAndDomainFollowTheServer()
        {
            Assert.Equal("cn", ServerHelper.ToDomainCode(ServerKind.China));
            Assert.Equal(UiLanguage.Chinese, ServerHelper.ToDefaultLanguage(ServerKind.China));
            Assert.Equal("com", ServerHelper.ToDomainCode(ServerKind.International));
            Assert.Equal(UiLanguage.English, ServerHelper.ToDefaultLanguage(ServerKind.International));
        }
    }
}
