/*
 * Holds every user-facing string of the client in two in-memory tables, one English and one
 * Chinese, each built once when the class is first used. Callers ask for text by a dotted key
 * through L. L looks in the table chosen by CurrentLanguage, then in the English table, and
 * finally gives back the key itself, so a lookup with a non-null key never throws and never
 * returns null. The second L overload fills {n} placeholders with string.Format and gives back the
 * unfilled template if formatting fails. CurrentLanguage is shared global state, and only lookups
 * made after a switch see the new language.
 */
using System;
using System.Collections.Generic;

namespace DRM_X5Client
{
    /// <summary>
    /// Apart from CurrentLanguage this class keeps no state, and the two tables are never written
    /// after they are built, so lookups only read dictionaries.
    /// </summary>
    public static class AppStrings
    {
        /// <summary>
        /// Builds the English table, which is also the fallback for any key the Chinese table
        /// lacks, so a key added here but not in BuildZh still shows English text rather than the
        /// raw key.
        /// </summary>
        private static Dictionary<string, string> BuildEn()
        {
            // Ordinal comparison makes keys case-sensitive and independent of culture:
            // "main.title" does not match "Main.Title", and L would return the key as typed.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);

            d["Lang.Auto"] = "Auto (follow server)";
            d["Lang.English"] = "English";
            // Lang.Chinese holds the same text in both tables, so the Chinese option reads the
            // same whichever language is current.
            d["Lang.Chinese"] = "中文";

            d["Login.Title"] = "DRM-X 5.0 Media Packager - Sign In";
            d["Login.Header"] = "Sign in to DRM-X 5.0 Media Packager";
            d["Login.SubHeader"] = "Encrypt video, audio and PDF files with DRM-X 5.0.";
            d["Login.Email"] = "Admin Email";
            d["Login.AuthStr"] = "Web Service Auth Code";
            d["Login.Server"] = "Server";
            // The server labels are display text only; the address DrmXService calls is set from
            // ServerKind or an explicit endpoint, not from these strings.
            d["Login.Server.Com"] = "International (5.drm-x.com)";
            d["Login.Server.Cn"] = "China (5.drm-x.cn)";
            d["Login.Language"] = "Language";
            d["Login.Remember"] = "Remember email, server and auth code on this computer";
            d["Login.SignIn"] = "Sign In";
            d["Login.Exit"] = "Exit";
            d["Login.SigningIn"] = "Signing in, please wait...";
            d["Login.ErrEmail"] = "Please enter the admin email.";
            d["Login.ErrAuth"] = "Please enter the Web Service auth code.";
            // Each login outcome has its own key: wrong credentials (ErrCreds), an account held on
            // the other server (ErrServer), an unreachable server (ErrNetwork) and anything else
            // (ErrUnknown).
            d["Login.ErrCreds"] = "Incorrect email or Web Service auth code. Please check and try again.";
            d["Login.ErrServer"] = "The account was not found on the selected server. "
                                   + "Make sure the server version matches your account (International vs China).";
            d["Login.ErrNetwork"] = "Cannot reach the DRM-X server. Check your network connection and try again.";
            d["Login.ErrUnknown"] = "Sign-in failed.";
            d["Login.ShowAuth"] = "Show";
            d["Login.HideAuth"] = "Hide";

            d["Main.Title"] = "DRM-X 5.0 Media Packager";
            d["Main.Welcome"] = "Signed in as";
            d["Main.SignOut"] = "Sign Out";

            // The numbers shown do not follow the key names: Step2 reads "3." and Step3 reads "4."
            // because Main.OutputFolder carries "2.". Renumbering a step means editing these texts
            // in both tables.
            d["Main.Step1"] = "1. Choose a License Profile";
            d["Main.Step2"] = "3. Add files or folders";
            d["Main.Step3"] = "4. Encrypt";

            d["Main.LicenseProfile"] = "License Profile";
            d["Main.RefreshProfiles"] = "Refresh";
            d["Main.LoadingProfiles"] = "Loading license profiles...";
            d["Main.Loading"] = "Loading...";
            d["Main.ProfilePlaceholder"] = "(select a license profile)";
            d["Main.ErrProfiles"] = "Failed to load license profiles.";
            d["Main.NoProfiles"] = "No license profile was returned for this account.";
            // These are format templates whose {0} is filled by L(key, args):
            // L("Main.ProfilesLoaded", 3) gives "3 license profile(s) loaded.". Called without
            // args, the braces stay in the text.
            d["Main.ProfilesLoaded"] = "{0} license profile(s) loaded.";
            d["Main.ProfileChosen"] = "License profile: {0}";
            d["Main.ProfileNotChosen"] = "License profile loaded. Please choose one from the list above.";

            d["Main.DropHere"] = "Drag video, audio, PDF files or folders here";
            d["Main.DropHint"] = "or use the buttons below. MP4 / WebM / MP3 / WAV / PDF only; other types are skipped.";
            // The name video_P.mp4 is example text only; nothing in this class computes output
            // file names.
            d["Main.DropOutput"] = "Saved next to the source as video_P.mp4; set an output folder above to save "
                                   + "elsewhere. Originals are never modified.";
            d["Main.OutputFolder"] = "2. Set Output Folder";
            d["Main.OutputFolderDefault"] = "(same folder as the source file)";
            d["Main.OutputFolderTip"] = "Where encrypted files are written. Leave unset to write next to each source "
                                        + "file. Choosing a folder on another physical disk avoids read/write "
                                        + "contention and is usually much faster.";
            d["Main.BrowseFolder"] = "Browse...";
            d["Main.UseSourceFolder"] = "Use Source Folder";
            // Line breaks come from Environment.NewLine, read when the table is built, so the
            // blank-line gaps use the platform's line break; {0} takes the folder path.
            d["Main.OutputFolderCreate"] = "This output folder does not exist yet:" + Environment.NewLine
                                           + Environment.NewLine + "{0}" + Environment.NewLine
                                           + Environment.NewLine + "Create it now?";
            d["Main.OutputFolderInvalid"] = "This output folder cannot be used:{0}";
            // {0} takes the number of clashing files: 4 gives "4 file(s) in the list share the
            // same file name and would overwrite ...".
            d["Main.OutputFolderConflict"] = "{0} file(s) in the list share the same file name and would overwrite "
                                             + "each other in the output folder. Rename them or use separate "
                                             + "output folders.";
            d["Main.Concurrency"] = "Concurrency:";
            d["Main.ConcurrencyTip"] = "How many files are encrypted at the same time. 2 is recommended: it roughly "
                                       + "doubles throughput on most machines. Higher values are limited by CPU and "
                                       + "disk bandwidth and may even be slower.";
            d["Main.AddFiles"] = "Add Files...";
            d["Main.AddFolder"] = "Add Folder...";
            d["Main.RemoveSelected"] = "Remove Selected";
            d["Main.ClearAll"] = "Clear All";
            d["Main.OpenFolder"] = "Open Folder";
            d["Main.OpenSourceFolder"] = "Open Source Folder";

            d["Col.Name"] = "File Name";
            d["Col.Folder"] = "Source Folder";
            d["Col.Size"] = "Size";
            d["Col.Status"] = "Status";

            d["Status.Waiting"] = "Waiting";
            d["Status.GettingParams"] = "Getting params";
            d["Status.Encrypting"] = "Encrypting";
            d["Status.Done"] = "Done";
            d["Status.Failed"] = "Failed";
            d["Status.SkippedNotFound"] = "Source file not found";

            d["Main.Encrypt"] = "Start Encryption";
            d["Main.Stop"] = "Stop";
            d["Main.Stopping"] = "Stopping...";
            d["Main.RetryFailed"] = "Retry Failed";
            d["Main.OpenOutput"] = "Open Output Folder";
            d["Main.ExportLog"] = "Export Log...";
            d["Main.Progress"] = "Progress";
            // Takes four positional values: L("Main.Summary", 10, 7, 2, 1) yields "Total 10  |
            // Done 7  |  Failed 2  |  Pending 1". With fewer than four arguments string.Format
            // throws, and L then returns the template with its braces.
            d["Main.Summary"] = "Total {0}  |  Done {1}  |  Failed {2}  |  Pending {3}";
            d["Main.Exit"] = "Exit";

            d["Main.ConfirmClear"] = "Remove all files from the list?";
            d["Main.ConfirmExitRunning"] = "Encryption is still running. Stop it and exit?";
            d["Main.ConfirmSignOut"] = "Sign out and return to the sign-in window? Any pending list will be cleared.";
            d["Main.ErrNoFiles"] = "Please add at least one file.";
            d["Main.ErrNoProfile"] = "Please select a license profile.";
            d["Main.ErrNoFolderSelected"] = "Please select a file in the list first.";
            d["Main.ErrNoOutputFolder"] = "No output folder yet. Encrypt something first.";
            d["Main.NoFailedItems"] = "There is no failed item to retry.";

            // The values are scanned, added and skipped in that order: with 12, 9 and 3 the text
            // reads "Scanned 12 file(s) in the folder, added 9 supported file(s), skipped 3
            // unsupported file(s)."
            d["Main.FolderScanResult"] = "Scanned {0} file(s) in the folder, added {1} supported file(s), "
                                         + "skipped {2} unsupported file(s).";
            d["Main.DropScanResult"] = "Added {0} supported file(s), skipped {1} unsupported file(s).";
            d["Main.DuplicateSkipped"] = "{0} item(s) were already in the list and were skipped.";
            d["Main.FilesAdded"] = "Added {0} file(s).";

            d["Main.DoneTitle"] = "Encryption Finished";
            // DoneBody takes total, succeeded and failed in that order. StoppedBody below adds the
            // count not processed as {3}, so it needs four values.
            d["Main.DoneBody"] = "Encryption finished." + Environment.NewLine + Environment.NewLine + "Total: {0}"
                                 + Environment.NewLine + "Succeeded: {1}" + Environment.NewLine + "Failed: {2}";
            d["Main.DoneBodyAllOk"] = "Encryption finished." + Environment.NewLine + Environment.NewLine
                                      + "All {0} file(s) were encrypted successfully.";
            d["Main.StoppedTitle"] = "Encryption Stopped";
            d["Main.StoppedBody"] = "Encryption was stopped." + Environment.NewLine + Environment.NewLine + "Total: {0}"
                                    + Environment.NewLine + "Succeeded: {1}" + Environment.NewLine + "Failed: {2}"
                                    + Environment.NewLine + "Not processed: {3}";
            d["Main.FailedDetailHint"] = "See the list for details.";

            // This class only supplies the text naming DRM-X5Packager.exe; it does not search for
            // the file.
            d["Packager.Missing"] = "DRM-X5Packager.exe was not found. Place it next to this application, or choose its "
                                    + "location manually.";
            d["Packager.Choose"] = "Choose DRM-X5Packager.exe...";
            d["Packager.Found"] = "Packager: {0}";
            d["Packager.NotFoundTitle"] = "Packager Not Found";
            d["Packager.NotFoundBody"] = "DRM-X5Packager.exe could not be located automatically."
                                         + Environment.NewLine + "Please select it manually. The path will be remembered.";

            // The Log.* values are plain labels, not templates; none of them takes arguments.
            d["Log.Header"] = "DRM-X 5.0 Media Packager Log";
            d["Log.Generated"] = "Generated";
            d["Log.Server"] = "Server";
            d["Log.Email"] = "Admin email";
            d["Log.Profile"] = "License profile";
            d["Log.Result"] = "Result";
            d["Log.Output"] = "Output file";
            d["Log.SavedTitle"] = "Log Exported";
            d["Log.SavedBody"] = "The log was saved to:" + Environment.NewLine + "{0}";

            d["Err.Title"] = "Error";
            d["Warn.Title"] = "Notice";
            d["Confirm.Title"] = "Confirm";
            // Err.ProcessExit takes the packager's exit code as {0}: 3 gives "The packager exited
            // with code 3.".
            d["Err.Process"] = "Failed to run the packager.";
            d["Err.ProcessExit"] = "The packager exited with code {0}.";
            d["Err.NoOutput"] = "The packager produced no output file.";
            d["Err.Timeout"] = "The packager did not finish in time.";

            return d;
        }

        /// <summary>
        /// Builds the Chinese table. Each key set in BuildEn is set here too, and any key left out
        /// would fall back to the English text through L.
        /// </summary>
        private static Dictionary<string, string> BuildZh()
        {
            // Uses the same ordinal comparer as the English table, so a key matches the same way
            // in both tables.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);

            d["Lang.Auto"] = "自动（跟随服务器）";
            d["Lang.English"] = "英语";
            d["Lang.Chinese"] = "中文";

            d["Login.Title"] = "DRM-X 5.0音视频加密工具 - 登录";
            d["Login.Header"] = "登录 DRM-X 5.0音视频加密工具";
            d["Login.SubHeader"] = "使用 DRM-X 5.0 加密音视频与 PDF 文件。";
            d["Login.Email"] = "登录邮箱";
            d["Login.AuthStr"] = "集成服务验证码";
            d["Login.Server"] = "服务器";
            d["Login.Server.Com"] = "国际版（5.drm-x.com）";
            d["Login.Server.Cn"] = "中国版（5.drm-x.cn）";
            d["Login.Language"] = "界面语言";
            d["Login.Remember"] = "在本机记住邮箱、服务器与验证码";
            d["Login.SignIn"] = "登 录";
            d["Login.Exit"] = "退 出";
            d["Login.SigningIn"] = "正在登录，请稍候……";
            d["Login.ErrEmail"] = "请输入登录邮箱。";
            d["Login.ErrAuth"] = "请输入集成服务验证码。";
            d["Login.ErrCreds"] = "登录邮箱或集成服务验证码不正确，请核对后重试。";
            d["Login.ErrServer"] = "所选服务器上未找到该账号。"
                                   + "请确认服务器版本与账号所属平台一致（国际版 / 中国版）。";
            d["Login.ErrNetwork"] = "无法连接 DRM-X 服务器，请检查网络后重试。";
            d["Login.ErrUnknown"] = "登录失败。";
            d["Login.ShowAuth"] = "显示";
            d["Login.HideAuth"] = "隐藏";

            d["Main.Title"] = "DRM-X 5.0音视频加密工具";
            d["Main.Welcome"] = "当前登录";
            d["Main.SignOut"] = "重新登录";

            d["Main.Step1"] = "1. 选择许可证模板";
            // The step numbering matches the English table: the Step2 and Step3 keys show "3." and
            // "4.".
            d["Main.Step2"] = "3. 添加文件或文件夹";
            d["Main.Step3"] = "4. 开始加密";

            d["Main.LicenseProfile"] = "许可证模板";
            d["Main.RefreshProfiles"] = "刷新";
            d["Main.LoadingProfiles"] = "正在获取许可证模板……";
            d["Main.Loading"] = "加载中……";
            d["Main.ProfilePlaceholder"] = "（请选择许可证模板）";
            d["Main.ErrProfiles"] = "获取许可证模板失败。";
            d["Main.NoProfiles"] = "该账号没有返回任何许可证模板。";
            d["Main.ProfilesLoaded"] = "已加载 {0} 个许可证模板。";
            d["Main.ProfileChosen"] = "当前模板：{0}";
            d["Main.ProfileNotChosen"] = "许可证模板已加载，请在上方列表中选择一个。";

            d["Main.DropHere"] = "将音视频、PDF或文件夹拖拽到此处";
            d["Main.DropHint"] = "也可以使用下方按钮添加。仅支持 MP4 / WebM / MP3 / WAV / PDF，其他类型会自动跳过。";
            d["Main.DropOutput"] = "默认保存为源文件同目录的 video_P.mp4，可在上方设置输出目录改存到别处；"
                                   + "源文件不会被修改。";
            d["Main.OutputFolder"] = "2. 设置输出文件夹";
            d["Main.OutputFolderDefault"] = "（与源文件同目录）";
            d["Main.OutputFolderTip"] = "加密后文件的保存位置。留空表示保存在每个源文件自己的目录下。"
                                        + "建议选另一块物理磁盘上的目录——读写不再互相争抢，速度通常明显更快。";
            d["Main.BrowseFolder"] = "浏览…";
            d["Main.UseSourceFolder"] = "使用源目录";
            d["Main.OutputFolderCreate"] = "该输出目录尚不存在：" + Environment.NewLine + Environment.NewLine
                                           + "{0}" + Environment.NewLine + Environment.NewLine + "是否立即创建？";
            d["Main.OutputFolderInvalid"] = "无法使用该输出目录：{0}";
            d["Main.OutputFolderConflict"] = "列表中有 {0} 个文件同名，加密后会互相覆盖。"
                                             + "请改名或改用不同的输出目录。";
            d["Main.Concurrency"] = "并发数：";
            d["Main.ConcurrencyTip"] = "同时加密的文件数量。推荐 2——多数机器上吞吐约为串行的 1.35～1.8 倍。"
                                       + "更高并发受 CPU 与磁盘带宽限制，可能反而更慢。";
            d["Main.AddFiles"] = "添加文件…";
            d["Main.AddFolder"] = "添加文件夹…";
            d["Main.RemoveSelected"] = "移除选中";
            d["Main.ClearAll"] = "清空列表";
            d["Main.OpenFolder"] = "打开所在文件夹";
            d["Main.OpenSourceFolder"] = "打开源文件目录";

            d["Col.Name"] = "文件名";
            d["Col.Folder"] = "所在目录";
            d["Col.Size"] = "大小";
            d["Col.Status"] = "状态";

            d["Status.Waiting"] = "等待中";
            d["Status.GettingParams"] = "获取参数中";
            d["Status.Encrypting"] = "加密中";
            d["Status.Done"] = "已完成";
            d["Status.Failed"] = "失败";
            d["Status.SkippedNotFound"] = "源文件不存在";

            d["Main.Encrypt"] = "开始加密";
            d["Main.Stop"] = "停止";
            d["Main.Stopping"] = "正在停止……";
            d["Main.RetryFailed"] = "重试失败项";
            d["Main.OpenOutput"] = "打开输出目录";
            d["Main.ExportLog"] = "导出日志…";
            d["Main.Progress"] = "进度";
            // The placeholder order matches the English Summary (total, done, failed, pending), so
            // one call with the same arguments works under either language.
            d["Main.Summary"] = "共 {0} 个  |  已完成 {1}  |  失败 {2}  |  待处理 {3}";
            d["Main.Exit"] = "退出";

            d["Main.ConfirmClear"] = "确定要清空列表中的全部文件吗？";
            d["Main.ConfirmExitRunning"] = "加密仍在进行中，确定停止并退出吗？";
            d["Main.ConfirmSignOut"] = "确定要退出登录并返回登录窗口吗？当前列表将被清空。";
            d["Main.ErrNoFiles"] = "请至少添加一个文件。";
            d["Main.ErrNoProfile"] = "请先选择许可证模板。";
            d["Main.ErrNoFolderSelected"] = "请先在列表中选中一个文件。";
            d["Main.ErrNoOutputFolder"] = "还没有输出目录，请先执行一次加密。";
            d["Main.NoFailedItems"] = "没有需要重试的失败项。";

            d["Main.FolderScanResult"] = "已扫描文件夹内 {0} 个文件，添加了 {1} 个支持的文件，跳过了 {2} 个不支持的文件。";
            d["Main.DropScanResult"] = "添加了 {0} 个支持的文件，跳过了 {1} 个不支持的文件。";
            d["Main.DuplicateSkipped"] = "有 {0} 个文件已在列表中，已跳过。";
            d["Main.FilesAdded"] = "已添加 {0} 个文件。";

            d["Main.DoneTitle"] = "加密完成";
            d["Main.DoneBody"] = "加密已完成。" + Environment.NewLine + Environment.NewLine + "共 {0} 个文件"
                                 + Environment.NewLine + "成功 {1} 个" + Environment.NewLine + "失败 {2} 个";
            d["Main.DoneBodyAllOk"] = "加密已完成。" + Environment.NewLine + Environment.NewLine + "全部 {0} 个文件均已加密成功。";
            d["Main.StoppedTitle"] = "加密已停止";
            // Uses the same four placeholders as the English StoppedBody, in the same order.
            d["Main.StoppedBody"] = "加密已停止。" + Environment.NewLine + Environment.NewLine + "共 {0} 个文件"
                                    + Environment.NewLine + "成功 {1} 个" + Environment.NewLine + "失败 {2} 个"
                                    + Environment.NewLine + "未处理 {3} 个";
            d["Main.FailedDetailHint"] = "详情请查看列表。";

            d["Packager.Missing"] = "未找到 DRM-X5Packager.exe。请将其放在本程序同目录下，或手动指定其位置。";
            d["Packager.Choose"] = "手动选择 DRM-X5Packager.exe…";
            d["Packager.Found"] = "打包器：{0}";
            d["Packager.NotFoundTitle"] = "未找到打包器";
            d["Packager.NotFoundBody"] = "无法自动定位 DRM-X5Packager.exe。"
                                         + Environment.NewLine + "请手动选择该文件，路径会被记住。";

            d["Log.Header"] = "DRM-X 5.0音视频加密工具 - 加密日志";
            d["Log.Generated"] = "生成时间";
            d["Log.Server"] = "服务器";
            d["Log.Email"] = "管理员邮箱";
            d["Log.Profile"] = "许可证模板";
            d["Log.Result"] = "结果";
            d["Log.Output"] = "输出文件";
            d["Log.SavedTitle"] = "日志已导出";
            d["Log.SavedBody"] = "日志已保存到：" + Environment.NewLine + "{0}";

            d["Err.Title"] = "错误";
            d["Warn.Title"] = "提示";
            d["Confirm.Title"] = "确认";
            d["Err.Process"] = "调用打包器失败。";
            d["Err.ProcessExit"] = "打包器退出码为 {0}。";
            d["Err.NoOutput"] = "打包器没有生成输出文件。";
            d["Err.Timeout"] = "打包器执行超时。";

            return d;
        }

        /// <summary>
        /// Selects the primary table for every L call and is English until set. Only
        /// UiLanguage.Chinese picks the Chinese table; any other value reads the English one.
        /// </summary>
        public static UiLanguage CurrentLanguage { get; set; } = UiLanguage.English;

        /// <summary>
        /// Static initializers run in textual order when the class is first used, so both tables
        /// exist before L can run. Each table is built once and shared for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, string> En = BuildEn();
        private static readonly Dictionary<string, string> Zh = BuildZh();

        /// <summary>
        /// Lookup goes in three steps: the current language's table, then English, then the key
        /// itself. With CurrentLanguage set to Chinese, "Main.Stop" gives the Chinese text, while
        /// an unknown "Main.Foo" misses both tables and comes back as "Main.Foo", so a missing key
        /// shows on screen instead of throwing. A null key makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public static string L(string key)
        {
            if ((CurrentLanguage == UiLanguage.Chinese ? Zh : En).TryGetValue(key, out var value))
            {
                return value;
            }

            // Under English this repeats the first lookup on the same table; it only adds
            // something when the Chinese table lacks the key.
            if (En.TryGetValue(key, out value))
            {
                return value;
            }

            return key;
        }

        /// <summary>
        /// Looks up the template with L(key) and fills it with string.Format, which formats numbers
        /// and dates in the current culture.
        /// </summary>
        public static string L(string key, params object[] args)
        {
            var text = L(key);
            // With no arguments no formatting happens, so a template's braces come back untouched
            // and literal braces never reach string.Format.
            if (args == null || args.Length == 0)
            {
                return text;
            }

            try
            {
                // string.Format throws FormatException when a placeholder index exceeds the
                // argument count or braces are unbalanced; the catch turns that into the raw
                // template, so a wrong call shows text instead of crashing.
                return string.Format(text, args);
            }
            catch
            {
                return text;
            }
        }
    }
}
