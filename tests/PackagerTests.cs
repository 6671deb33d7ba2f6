using System;
using System.IO;
using DRM_X5Client;
using Xunit;

namespace MediaPackager.Tests
{
    public class PackagerTests : IClassFixture<LicenseServiceFixture>, IDisposable
    {
        static readonly string PackagerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PackagerRunner.PackagerFileName);

        readonly LicenseServiceFixture _service;
        readonly string _folder = Path.Combine(Path.GetTempPath(), "packager-tests-" + Guid.NewGuid().ToString("N"));

        public PackagerTests(LicenseServiceFixture service)
        {
            _service = service;
            Directory.CreateDirectory(_folder);
            AppStrings.CurrentLanguage = UiLanguage.English;
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void EncryptsAFileWithTheServiceParameterIntoTheOutputFolder()
        {
            var session = new LoginSession { Server = ServerKind.International, AdminEmail = LicenseServiceFixture.Email, AuthStr = LicenseServiceFixture.AuthCode };
            // Spaces, an accented letter and CJK characters in the name check that the path
            // survives the UTF-8 Base64 arguments the packager decodes.
            string input = Path.Combine(_folder, "my clip é视频.mp4");
            File.WriteAllBytes(input, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
            var item = new EncryptItem(input, Path.Combine(_folder, "out put"));
            Directory.CreateDirectory(Path.Combine(_folder, "out put"));

            var param = _service.NewService().GetPackagerEncryptedParams(session.AdminEmail, session.AuthStr, "11");
            Assert.True(param.Success);
            var result = PackagerRunner.Run(PackagerPath, session.ServerCode, param.ProfileEncryptedParam, item.InputPath, item.OutputPath);

            Assert.True(result.Success, result.BuildErrorMessage());
            Assert.Equal(Path.Combine(_folder, "out put", "my clip é视频_P.mp4"), item.OutputPath);
            Assert.NotEqual(File.ReadAllBytes(input), File.ReadAllBytes(item.OutputPath));
        }

        [Fact]
        public void AMissingInputFailsWithThePackagersMessage()
        {
            string input = Path.Combine(_folder, "missing.mp3");
            var result = PackagerRunner.Run(PackagerPath, "com", "param", input, PackagerRunner.BuildOutputPath(input));

            Assert.False(result.Success);
            Assert.Contains("Cannot read input file", result.BuildErrorMessage());
            Assert.False(File.Exists(PackagerRunner.BuildOutputPath(input)));
        }

        [Fact]
        public void AMissingPackagerFailsWithTheProcessError()
        {
            string input = Path.Combine(_folder, "a.pdf");
            File.WriteAllText(input, "pdf");
            // No packager exists in the temporary folder, so the process cannot start; the test
            // requires exit code -1 and the Err.Process text in the message.
            var result = PackagerRunner.Run(Path.Combine(_folder, PackagerRunner.PackagerFileName), "com", "param", input, PackagerRunner.BuildOutputPath(input));

            Assert.Equal(-1, result.ExitCode);
            Assert.Contains(AppStrings.L("Err.Process"), result.BuildErrorMessage());
        }

        [Fact]
        public void OutputPathAndFolderRules()
        {
            string source = Path.Combine(_folder, "v", "clip.mp4");
            // A blank folder puts the output next to the source, and the file name gets _P before
            // its extension.
            Assert.Equal(Path.Combine(_folder, "v", "clip_P.mp4"), PackagerRunner.BuildOutputPath(source, "  "));
            Assert.Equal(Path.Combine(_folder, "out", "clip_P.mp4"), PackagerRunner.BuildOutputPath(source, Path.Combine(_folder, "out")));
            Assert.Equal("clip_P.mp4", PackagerRunner.BuildOutputPath("clip.mp4"));
            Assert.Equal("", PackagerRunner.BuildOutputPath(""));

            // The test requires an empty folder and an absolute folder that does not exist yet to
            // count as usable, and a relative folder not to.
            Assert.True(PackagerRunner.IsUsableOutputFolder(""));
            Assert.True(PackagerRunner.IsUsableOutputFolder(Path.Combine(_folder, "not", "yet")));
            Assert.False(PackagerRunner.IsUsableOutputFolder("relative" + Path.DirectorySeparatorChar + "folder"));
        }

        [Fact]
        public void SupportedFileRules()
        {
            // Extensions are matched without regard to case, while a file with no extension or an
            // empty name is not supported.
            Assert.True(PackagerRunner.IsSupportedFile("a.MP4"));
            Assert.True(PackagerRunner.IsSupportedFile("b.webm"));
            Assert.False(PackagerRunner.IsSupportedFile("c.mkv"));
            Assert.False(PackagerRunner.IsSupportedFile("noextension"));
            Assert.False(PackagerRunner.IsSupportedFile(""));
        }
    }
}
