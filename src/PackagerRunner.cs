/*
 * Runs an external packager executable on one media or PDF file and reports the outcome.
 * IsSupportedFile and BuildOutputPath decide which inputs qualify and where output goes. Run
 * starts the process with Base64-encoded paths, collects both output streams asynchronously and
 * waits under either a timeout or cancellation polling. It then fills a PackagerResult, whose
 * BuildErrorMessage turns a failure into one line of text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DRM_X5Client
{
    public class PackagerResult
    {
        public int ExitCode { get; set; }

        public bool OutputFileCreated { get; set; }

        public bool TimedOut { get; set; }

        /// <summary>
        /// Needs all three checks to pass: exit code 0 with no output file on disk still counts as
        /// failure.
        /// </summary>
        public bool Success
        {
            get { return ExitCode == 0 && OutputFileCreated && !TimedOut; }
        }

        public string StandardOutput { get; set; } = "";

        public string StandardError { get; set; } = "";

        /// <summary>
        /// Includes the quoted packager path for display; Run starts the process with separately
        /// built arguments, so both must list the same options.
        /// </summary>
        public string CommandLine { get; set; } = "";

        /// <summary>
        /// A timeout wins outright; otherwise the message is standard error, then standard output,
        /// or the Err.ProcessExit text when both are blank. Example: exit code 0, no output text
        /// and no file gives the Err.ProcessExit text followed by the Err.NoOutput text.
        /// </summary>
        public string BuildErrorMessage()
        {
            if (TimedOut)
            {
                return AppStrings.L("Err.Timeout");
            }

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(StandardError))
            {
                parts.Add(StandardError.Trim());
            }

            if (!string.IsNullOrWhiteSpace(StandardOutput))
            {
                parts.Add(StandardOutput.Trim());
            }

            if (parts.Count == 0)
            {
                parts.Add(AppStrings.L("Err.ProcessExit", ExitCode));
            }

            if (ExitCode == 0 && !OutputFileCreated)
            {
                parts.Add(AppStrings.L("Err.NoOutput"));
            }

            return string.Join(" ", parts);
        }
    }

    public static class PackagerRunner
    {
        public const string PackagerFileName = "DRM-X5Packager.exe";

        /// <summary>
        /// Case-insensitive and dot-prefixed to match Path.GetExtension, so movie.MP4 qualifies and
        /// a name without an extension never does.
        /// </summary>
        public static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".webm", ".mp3", ".wav", ".pdf"
        };

        public static string BuildOutputPath(string inputPath)
        {
            return BuildOutputPath(inputPath, "");
        }

        /// <summary>
        /// Appends _P before the extension: C:\in\movie.mp4 becomes C:\in\movie_P.mp4, or
        /// D:\out\movie_P.mp4 when outputFolder is D:\out. A blank folder falls back to the input's
        /// folder, and an empty input returns an empty string.
        /// </summary>
        public static string BuildOutputPath(string inputPath, string outputFolder)
        {
            if (string.IsNullOrEmpty(inputPath))
            {
                return "";
            }

            string fileName = Path.GetFileNameWithoutExtension(inputPath) + "_P" + Path.GetExtension(inputPath);
            string folder = (outputFolder ?? "").Trim();
            if (folder.Length > 0)
            {
                return Path.Combine(folder, fileName);
            }

            string inputFolder = Path.GetDirectoryName(inputPath);
            if (string.IsNullOrEmpty(inputFolder))
            {
                return fileName;
            }

            return Path.Combine(inputFolder, fileName);
        }

        /// <summary>
        /// Blank counts as usable because BuildOutputPath then uses the input's folder. Otherwise
        /// only the root is checked: D:\out\new passes if D:\ exists even though the folder may
        /// not, while a relative name like out has no root and fails.
        /// </summary>
        public static bool IsUsableOutputFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return true;
            }

            try
            {
                string root = Path.GetPathRoot(folder);
                if (string.IsNullOrEmpty(root))
                {
                    return false;
                }

                return Directory.Exists(root);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes keeps spaces, quotes and non-ASCII characters out of
        /// command-line parsing; null encodes as empty.
        /// </summary>
        public static string EncodePath(string path)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(path ?? ""));
        }

        /// <summary>
        /// Null or invalid Base64 throws inside the conversion, and that becomes an empty string.
        /// </summary>
        public static string DecodePath(string base64)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            }
            catch
            {
                return "";
            }
        }

        public static bool IsSupportedFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            string extension = Path.GetExtension(path);
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            return SupportedExtensions.Contains(extension);
        }

        public static string BuildCommandLine(string packagerPath, string serverCode, string profile, string inputPath, string outputPath)
        {
            return string.Join(" ", new[]
            {
                Quote(packagerPath),
                "-server_domain", Quote(serverCode),
                "-profile", Quote(profile),
                "-input_file_utf8_base64_encoded", EncodePath(inputPath),
                "-output_file_utf8_base64_encoded", EncodePath(outputPath)
            });
        }

        /// <summary>
        /// Blocks until the process ends. A positive timeoutMs waits that long, then kills the
        /// process and marks TimedOut, without checking the token. Otherwise it polls every 250 ms
        /// and kills on cancellation, which is not marked as a timeout. Any exception while
        /// starting or waiting gives exit code -1 and the Err.Process text plus the exception
        /// message.
        /// </summary>
        public static PackagerResult Run(string packagerPath, string serverCode, string profile, string inputPath, string outputPath, int timeoutMs = 0, CancellationToken cancelToken = default(CancellationToken))
        {
            var result = new PackagerResult();
            result.CommandLine = BuildCommandLine(packagerPath, serverCode, profile, inputPath, outputPath);

            // No shell or window is used; both streams are redirected as UTF-8, and the working
            // directory is the packager's folder or else the current directory.
            var startInfo = new ProcessStartInfo
            {
                FileName = packagerPath,
                WorkingDirectory = Path.GetDirectoryName(packagerPath) ?? Environment.CurrentDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                Arguments = string.Join(" ", new[]
                {
                    "-server_domain", Quote(serverCode),
                    "-profile", Quote(profile),
                    "-input_file_utf8_base64_encoded", EncodePath(inputPath),
                    "-output_file_utf8_base64_encoded", EncodePath(outputPath)
                })
            };

            using (var process = new Process())
            {
                try
                {
                    process.StartInfo = startInfo;
                    process.Start();

                    var stdout = new StringBuilder();
                    var stderr = new StringBuilder();
                    // The handlers run on other threads, so each builder is locked on every write
                    // and read; each event is set when its stream delivers the final null line.
                    var outDone = new ManualResetEventSlim(false);
                    var errDone = new ManualResetEventSlim(false);

                    process.OutputDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            outDone.Set();
                            return;
                        }

                        lock (stdout)
                        {
                            stdout.AppendLine(e.Data);
                        }
                    };
                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            errDone.Set();
                            return;
                        }

                        lock (stderr)
                        {
                            stderr.AppendLine(e.Data);
                        }
                    };

                    // Reading starts only after the handlers are attached; draining both pipes
                    // asynchronously keeps the process from stalling on a full pipe buffer.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    bool exited = true;
                    if (timeoutMs > 0)
                    {
                        exited = process.WaitForExit(timeoutMs);
                    }
                    else
                    {
                        while (!process.WaitForExit(250))
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                try
                                {
                                    process.Kill();
                                }
                                catch
                                {
                                }

                                break;
                            }
                        }
                    }

                    if (!exited)
                    {
                        result.TimedOut = true;
                        try
                        {
                            process.Kill();
                        }
                        catch
                        {
                        }

                        // Gives the killed process up to 5 seconds to end before results are read.
                        process.WaitForExit(5000);
                    }

                    // Process exit alone does not mean the asynchronous readers have finished, so
                    // these waits of up to 3 seconds each let the last lines arrive; they are
                    // skipped after a timeout.
                    if (!result.TimedOut)
                    {
                        outDone.Wait(3000);
                        errDone.Wait(3000);
                    }

                    if (!result.TimedOut)
                    {
                        // Throws if the process has not exited yet, as can happen right after a
                        // cancellation kill, so -1 is recorded instead.
                        try
                        {
                            result.ExitCode = process.ExitCode;
                        }
                        catch
                        {
                            result.ExitCode = -1;
                        }
                    }
                    else
                    {
                        result.ExitCode = -1;
                    }

                    lock (stdout)
                    {
                        result.StandardOutput = stdout.ToString().Trim();
                    }

                    lock (stderr)
                    {
                        result.StandardError = stderr.ToString().Trim();
                    }

                    result.OutputFileCreated = File.Exists(outputPath);
                }
                catch (Exception ex)
                {
                    result.ExitCode = -1;
                    result.StandardError = AppStrings.L("Err.Process") + " " + ex.Message;
                    result.OutputFileCreated = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Re-reads whether the output file exists into an existing result; a null result is
        /// ignored.
        /// </summary>
        public static void RefreshOutputState(PackagerResult result, string outputPath)
        {
            if (result == null)
            {
                return;
            }

            result.OutputFileCreated = File.Exists(outputPath);
        }

        /// <summary>
        /// Quotes for Windows argument parsing: backslashes right before a quote are doubled and
        /// the quote is escaped, so a\"b becomes a\\\"b. Trailing backslashes are doubled, so
        /// C:\dir\ becomes "C:\dir\\" and the closing quote stays a delimiter. Null gives an empty
        /// quoted pair.
        /// </summary>
        private static string Quote(string value)
        {
            if (value == null)
            {
                return "\"\"";
            }

            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }
    }
}
