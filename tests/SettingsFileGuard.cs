using System;
using System.IO;
using DRM_X5Client;

namespace MediaPackager.Tests
{
    /// <summary>Keeps the user's real settings.xml as it was before a test that saves settings.</summary>
    sealed class SettingsFileGuard : IDisposable
    {
        readonly byte[] _original = File.Exists(AppConfig.ConfigFilePath) ? File.ReadAllBytes(AppConfig.ConfigFilePath) : null;

        public void Dispose()
        {
            if (_original != null) File.WriteAllBytes(AppConfig.ConfigFilePath, _original);
            else File.Delete(AppConfig.ConfigFilePath);
        }
    }
}
