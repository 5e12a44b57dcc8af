/*
 * Tests for licensing and localization. The license test points the license manager at a fresh
 * temporary file, then checks that a new license is Free, that the order URL carries the instance
 * id, and that an invented key is refused. The localization test checks how languages and missing
 * keys fall back.
 */
using CYNOVIA.Core.Services;
using Xunit;

namespace CYNOVIA.Core.Tests
{
    public class LicenseTests
    {
        [Fact]
        public async Task FreshLicenceIsFreeAndRefusesInventedKey()
        {
            // OverrideLicenseFilePath is static, so it must be reset in the finally block, and the
            // temporary file is deleted there.
            LicenseManager.OverrideLicenseFilePath = Path.Combine(Path.GetTempPath(), $"license_{Guid.NewGuid():N}.json");
            try
            {
                var manager = new LicenseManager();
                Assert.Equal(LicenseType.Free, manager.GetStatus());
                // The instance id is escaped with Uri.EscapeDataString before it is put into the
                // URL.
                Assert.Contains("ID=" + Uri.EscapeDataString(manager.Current.InstanceId), manager.GetOrderUrl());

                // A refused key returns success false and a null expiry, and the status stays
                // Free.
                var (success, _, expiry) = await manager.ActivateKeyAsync("ABCD-1234-EF56-7890");
                Assert.False(success);
                Assert.Null(expiry);
                Assert.Equal(LicenseType.Free, manager.GetStatus());
            }
            finally
            {
                File.Delete(LicenseManager.OverrideLicenseFilePath!);
                LicenseManager.OverrideLicenseFilePath = null;
            }
        }
    }

    public class LocalizationTests
    {
        [Fact]
        public void LanguageAndTextFallbacks()
        {
            try
            {
                // The finally block restores Czech, because the current language is shared by the
                // other tests.
                LocalizationManager.SetLanguage("de");
                Assert.Equal("Schließen", LocalizationManager.GetString("Btn_Understand"));
                // A language without a text table falls back to English.
                LocalizationManager.SetLanguage("pl");
                Assert.Equal("en", LocalizationManager.CurrentLanguage);
                // A blank language name falls back to Czech.
                LocalizationManager.SetLanguage("  ");
                Assert.Equal("cs", LocalizationManager.CurrentLanguage);
                Assert.Equal("Soubor", LocalizationManager.GetString("Menu_File"));
                // For an unknown key, the given default is returned.
                Assert.Equal("?", LocalizationManager.GetString("Unknown_Key", "?"));
            }
            finally { LocalizationManager.SetLanguage("cs"); }
        }
    }
}
