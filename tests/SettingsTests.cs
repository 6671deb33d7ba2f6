/*
 * Checks that AppConfig.Save and AppConfig.Load round-trip per-server sign-in blobs, that
 * AuthVault blobs open only for the same email and unaltered bytes, and how Load handles legacy,
 * out-of-range, unparsable and malformed settings. Tests that touch the settings file run inside a
 * SettingsFileGuard scope. Parallel runs are disabled for the assembly because these tests all
 * share AppConfig.ConfigFilePath.
 */
using System;
using System.IO;
using DRM_X5Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaPackager.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSignInForBothServersComesBackOnNextLoad()
        {
            using (new SettingsFileGuard())
            {
                const string email = "Admin@Example.com";
                var cfg = new AppConfig { LastEmail = email, LastServer = ServerKind.China };
                // Each server gets a different code so the asserts after Load can tell if the two
                // slots were swapped or merged.
                cfg.SetEncryptedAuth(ServerKind.International, AuthVault.Protect("code-com", email));
                cfg.SetEncryptedAuth(ServerKind.China, AuthVault.Protect("code-cn", email));
                cfg.Save();

                var loaded = AppConfig.Load();
                Assert.Equal(email, loaded.LastEmail);
                Assert.Equal(ServerKind.China, loaded.LastServer);
                Assert.Equal("code-com", AuthVault.Unprotect(loaded.GetEncryptedAuth(ServerKind.International), email));
                Assert.Equal("code-cn", AuthVault.Unprotect(loaded.GetEncryptedAuth(ServerKind.China), email));
            }
        }

        [Fact]
        public void AVaultBlobOpensOnlyForItsOwnEmailAndUnchanged()
        {
            string blob = AuthVault.Protect("secret", "a@example.com");
            // A blob opened with a different email gives an empty string, not an exception.
            Assert.Equal("", AuthVault.Unprotect(blob, "b@example.com"));
            // Empty plaintext protects to an empty blob.
            Assert.Equal("", AuthVault.Protect("", "a@example.com"));
            byte[] raw = Convert.FromBase64String(blob);
            // Flipping one bit of the first byte must make Unprotect give an empty string.
            raw[0] ^= 1;
            Assert.Equal("", AuthVault.Unprotect(Convert.ToBase64String(raw), "a@example.com"));
        }

        [Fact]
        public void ForgettingOneServerKeepsTheOther()
        {
            using (new SettingsFileGuard())
            {
                var cfg = new AppConfig { LastServer = ServerKind.China };
                cfg.SetEncryptedAuth(ServerKind.International, "com-blob");
                cfg.SetEncryptedAuth(ServerKind.China, "cn-blob");
                // Setting China to an empty blob clears only that slot; International keeps
                // "com-blob" through Save and Load.
                cfg.SetEncryptedAuth(ServerKind.China, "");
                cfg.Save();

                var loaded = AppConfig.Load();
                Assert.Equal("", loaded.GetEncryptedAuth(ServerKind.China));
                Assert.Equal("com-blob", loaded.GetEncryptedAuth(ServerKind.International));
            }
        }

        [Fact]
        public void SettingsFileValuesAndFallbacks()
        {
            using (new SettingsFileGuard())
            {
                // A single encryptedAuth attribute is read into the China slot here, where
                // lastServer is "china". The non-numeric concurrency gives 2.
                WriteSettings("<settings lastServer=\"china\" encryptedAuth=\"legacy-blob\" concurrency=\"abc\" />");
                var legacy = AppConfig.Load();
                Assert.Equal("legacy-blob", legacy.GetEncryptedAuth(ServerKind.China));
                Assert.Equal("", legacy.GetEncryptedAuth(ServerKind.International));
                Assert.Equal(2, legacy.Concurrency);

                WriteSettings("<settings concurrency=\"7\" />");
                // Seven is above the allowed range, so it comes back as 4. Zero at the next line
                // gives 2.
                Assert.Equal(4, AppConfig.Load().Concurrency);
                Assert.Equal(2, AppConfig.ClampConcurrency(0));

                // Without the closing "/>" the XML cannot be parsed, so every value falls back to
                // its default: empty path, International and DefaultConcurrency.
                WriteSettings("<settings packagerPath=\"C:\\p.exe\" lastServer=\"China\" concurrency=\"3\"");
                var damaged = AppConfig.Load();
                Assert.Equal("", damaged.PackagerPath);
                Assert.Equal(ServerKind.International, damaged.LastServer);
                Assert.Equal(AppConfig.DefaultConcurrency, damaged.Concurrency);
            }
        }

        static void WriteSettings(string xml)
        {
            // File.WriteAllText throws if the folder does not exist, so the folder is created
            // first.
            Directory.CreateDirectory(AppConfig.ConfigDirectory);
            File.WriteAllText(AppConfig.ConfigFilePath, xml);
        }
    }
}
