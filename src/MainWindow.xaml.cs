/*
 * Drives the batch encryption screen. It combines a list of EncryptItem rows built from dropped or
 * chosen files and folders, a license profile picked from a list fetched through DrmXService, an
 * output folder and a worker count. Starting a run takes the items not yet Done and, under a
 * SemaphoreSlim sized by the worker count, runs each one through two awaited steps. First
 * GetPackagerEncryptedParams is called for the selected profile, then PackagerRunner.Run with the
 * returned parameter string. The _running flag gates UpdateButtons and many handlers, and a
 * CancellationTokenSource per run lets Stop or window closing end waiting and active items. The
 * output folder, worker count and packager path persist through AppConfig.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace DRM_X5Client
{
    // 批量加密主界面：文件列表 + 操作按钮，底部是进度和统计。
    // 加密流水线：
    //   1. get_packager_encrypted_params  -> 用登录会话换取 X5Packager 加密参数
    //   2. DRM-X5Packager.exe             -> 按文件加密
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static brushes shared by every instance. The output-folder box uses them to tell the
        /// placeholder from a real path.
        /// </summary>
        private static readonly SolidColorBrush PlaceholderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#98A1AE"));
        private static readonly SolidColorBrush NormalTextBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2329"));

        private readonly AppConfig _cfg;
        /// <summary>
        /// Holds the email and authorization string used for every service call from this window.
        /// </summary>
        private readonly LoginSession _session;
        /// <summary>
        /// Built once from the session's server and the configured endpoint, then reused for
        /// profile listing and every parameter request.
        /// </summary>
        private readonly DrmXService _service;
        /// <summary>
        /// Bound as the list view's ItemsSource in the constructor. Adds and removes update the
        /// list, while row text is refreshed through EncryptItem.RaiseAll.
        /// </summary>
        private readonly ObservableCollection<EncryptItem> _items = new ObservableCollection<EncryptItem>();

        /// <summary>
        /// Empty means no packager has been located, and UpdateButtons keeps encryption disabled.
        /// </summary>
        private string _packagerPath = "";
        private List<LicenseProfile> _profiles = new List<LicenseProfile>();
        /// <summary>
        /// Set from the moment a run passes its checks until every item task finishes. It is read
        /// and written from UI-thread code.
        /// </summary>
        private bool _running;
        /// <summary>
        /// A new source is created for each run, and RequestStop cancels the current one.
        /// </summary>
        private CancellationTokenSource _cancelSource;
        /// <summary>
        /// Folder of the most recent successful output. Item task continuations set it after the
        /// awaited Task.Run resumes on the UI thread.
        /// </summary>
        private string _lastOutputFolder = "";
        /// <summary>
        /// Empty means no custom folder is set, and the box then shows the placeholder text.
        /// </summary>
        private string _outputFolder = "";
        private int _concurrency = AppConfig.DefaultConcurrency;
        /// <summary>
        /// Set while the concurrency combo is refilled, so its SelectionChanged handler ignores the
        /// programmatic selection.
        /// </summary>
        private bool _suppressConcurrency;

        /// <summary>
        /// The packager search here shows no warning dialog. The profile list is loaded later, in
        /// Loaded, once the window is shown. ItemsSource is set before ApplyLanguage because that
        /// call refreshes every row.
        /// </summary>
        public MainWindow(AppConfig cfg, LoginSession session)
        {
            _cfg = cfg ?? new AppConfig();
            _session = session;
            _service = new DrmXService(session.Server, _cfg.ServiceEndpoint);
            InitializeComponent();
            Icon = AppIcon.GetIcon();
            _outputFolder = (_cfg.OutputFolder ?? "").Trim();
            _concurrency = AppConfig.ClampConcurrency(_cfg.Concurrency);
            AppStrings.CurrentLanguage = session.Language;
            lvFiles.ItemsSource = _items;
            ResolvePackagerPath(false);
            ReloadConcurrencyCombo();

            ApplyLanguage();
            UpdateButtons();
            UpdateSummary();

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Loads only when no profiles are held yet. The returned task is discarded, and
            // service errors are reported inside LoadProfilesAsync.
            if (_profiles.Count == 0)
                _ = LoadProfilesAsync();
        }

        // ------------------------------------------------------------
        // 打包工具定位
        // ------------------------------------------------------------
        private void ResolvePackagerPath(bool showWarning)
        {
            // Candidates are tried in order and the first existing file wins: the configured path,
            // then the application folder and its packager and bin subfolders, then the parent
            // folder and its packager subfolder.
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(_cfg.PackagerPath)) candidates.Add(_cfg.PackagerPath);

            var baseDir = AppContext.BaseDirectory;
            candidates.Add(Path.Combine(baseDir, PackagerRunner.PackagerFileName));
            candidates.Add(Path.Combine(baseDir, "packager", PackagerRunner.PackagerFileName));
            candidates.Add(Path.Combine(baseDir, "bin", PackagerRunner.PackagerFileName));

            // Trimming a trailing separator makes GetDirectoryName return the parent rather than
            // the folder itself. For example, C:\App\ becomes C:\App, whose parent is C:\.
            var parent = Path.GetDirectoryName(baseDir.TrimEnd(Path.DirectorySeparatorChar));
            if (!string.IsNullOrEmpty(parent))
            {
                candidates.Add(Path.Combine(parent, PackagerRunner.PackagerFileName));
                candidates.Add(Path.Combine(parent, "packager", PackagerRunner.PackagerFileName));
            }

            foreach (var c in candidates)
            {
                try
                {
                    if (File.Exists(c))
                    {
                        _packagerPath = c;
                        // A found path goes into the config without saving; the closing handler
                        // and the chooser save it.
                        _cfg.PackagerPath = c;
                        pnlWarn.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                catch
                {
                }
            }

            // On failure the warning strip is shown. The dialog appears only when the caller asks
            // for it, as when a run is being started.
            _packagerPath = "";
            pnlWarn.Visibility = Visibility.Visible;
            if (showWarning)
                MessageBox.Show(this, L("Packager.NotFoundBody"), L("Packager.NotFoundTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void lnkChoosePackager_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = L("Packager.Choose"),
                Filter = "DRM-X5Packager (DRM-X5Packager.exe)|DRM-X5Packager.exe|Executable (*.exe)|*.exe",
                CheckFileExists = true
            };
            // A chosen path is saved at once, and UpdateButtons re-evaluates whether encryption
            // can start.
            if (dlg.ShowDialog(this) == true)
            {
                _packagerPath = dlg.FileName;
                _cfg.PackagerPath = dlg.FileName;
                _cfg.Save();
                pnlWarn.Visibility = Visibility.Collapsed;
                UpdateButtons();
            }
        }

        // ------------------------------------------------------------
        // 本地化
        // ------------------------------------------------------------
        private static string L(string key) { return AppStrings.L(key); }
        /// <summary>
        /// Both overloads forward to AppStrings.L; this one passes its extra arguments on.
        /// </summary>
        private static string L(string key, params object[] args) { return AppStrings.L(key, args); }

        /// <summary>
        /// Sets the session's language before any string is read, then refreshes every caption. The
        /// encrypt button shows Stop while a run is active. ReloadProfileCombo keeps the selected
        /// profile by id while rebuilding its placeholder text.
        /// </summary>
        private void ApplyLanguage()
        {
            AppStrings.CurrentLanguage = _session.Language;
            Title = L("Main.Title");
            // The account line ends in CN or COM, depending on the session's server.
            lblAccount.Text = L("Main.Welcome") + ": " + _session.AdminEmail + "  [" + (_session.Server == ServerKind.China ? "CN" : "COM") + "]";
            btnSignOut.Content = L("Main.SignOut");
            lblWarn.Text = L("Packager.Missing");
            lnkChoosePackager.Content = L("Packager.Choose");

            lblStep1.Text = L("Main.Step1");
            btnRefreshProfiles.Content = L("Main.RefreshProfiles");

            lblStep2.Text = L("Main.Step2");
            lblDropHere.Text = L("Main.DropHere");
            lblDropHint.Text = L("Main.DropHint");
            lblDropOutput.Text = L("Main.DropOutput");
            btnAddFiles.Content = L("Main.AddFiles");
            btnAddFolder.Content = L("Main.AddFolder");
            btnRemoveSelected.Content = L("Main.RemoveSelected");
            btnClearAll.Content = L("Main.ClearAll");

            UpdateColumnHeaders();

            btnEncrypt.Content = _running ? L("Main.Stop") : L("Main.Encrypt");
            btnRetryFailed.Content = L("Main.RetryFailed");
            btnOpenOutput.Content = L("Main.OpenOutput");
            btnExportLog.Content = L("Main.ExportLog");
            btnExit.Content = L("Main.Exit");

            ReloadProfileCombo();
            ApplyOptionsText();
            RefreshListView();
        }

        private void UpdateColumnHeaders()
        {
            // Headers are set by column position 0 to 3. If the view is not a GridView, nothing is
            // changed.
            var gv = lvFiles.View as System.Windows.Controls.GridView;
            if (gv == null) return;
            gv.Columns[0].Header = L("Col.Name");
            gv.Columns[1].Header = L("Col.Folder");
            gv.Columns[2].Header = L("Col.Size");
            gv.Columns[3].Header = L("Col.Status");
        }

        // ---------------- 输出目录 & 并行数 ----------------
        private string OutputFolderPlaceholder()
        {
            return L("Main.OutputFolderDefault");
        }

        private void ShowOutputFolder()
        {
            // Without a custom folder, the box holds the placeholder text in the grey brush.
            // ApplyOutputFolderFromText and the focus handler recognise it by comparing against
            // that same text.
            bool hasCustom = _outputFolder.Length > 0;
            txtOutputFolder.Text = hasCustom ? _outputFolder : OutputFolderPlaceholder();
            txtOutputFolder.Foreground = hasCustom ? NormalTextBrush : PlaceholderBrush;
        }

        private void ApplyOptionsText()
        {
            lblOutputFolder.Text = L("Main.OutputFolder");
            btnBrowseOutput.Content = L("Main.BrowseFolder");
            btnResetOutput.Content = L("Main.UseSourceFolder");
            lblConcurrency.Text = L("Main.Concurrency");
            txtOutputFolder.ToolTip = L("Main.OutputFolderTip");
            btnBrowseOutput.ToolTip = L("Main.OutputFolderTip");
            btnResetOutput.ToolTip = L("Main.OutputFolderTip");
            lblConcurrency.ToolTip = L("Main.ConcurrencyTip");
            cboConcurrency.ToolTip = L("Main.ConcurrencyTip");
            ShowOutputFolder();
        }

        private void ReloadConcurrencyCombo()
        {
            // Offers 1 up to the smaller of AppConfig.MaxConcurrency and the processor count, with
            // at least one entry. For example, with 4 processors and a higher configured maximum,
            // the list is 1 to 4.
            int max = Math.Min(AppConfig.MaxConcurrency, Math.Max(1, Environment.ProcessorCount));
            _suppressConcurrency = true;
            try
            {
                cboConcurrency.Items.Clear();
                for (int i = 1; i <= max; i++)
                    cboConcurrency.Items.Add(i.ToString());

                // The stored value is clamped and then capped at the list's top, so a saved 6 on
                // that machine becomes 4. If its text is not found, the first entry is selected.
                _concurrency = AppConfig.ClampConcurrency(_concurrency);
                if (_concurrency > max) _concurrency = max;
                int idx = cboConcurrency.Items.IndexOf(_concurrency.ToString());
                cboConcurrency.SelectedIndex = idx >= 0 ? idx : 0;
            }
            finally
            {
                _suppressConcurrency = false;
            }
        }

        /// <summary>
        /// Recomputed at run start and capped at the processor count, with 1 as the floor.
        /// </summary>
        private int EffectiveConcurrency()
        {
            int c = AppConfig.ClampConcurrency(_concurrency);
            int max = Environment.ProcessorCount;
            if (c > max) c = Math.Max(1, max);
            return c;
        }

        private void txtOutputFolder_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all of the placeholder text on focus lets the user type a path straight
            // over it.
            if (string.Equals(txtOutputFolder.Text ?? "", OutputFolderPlaceholder(), StringComparison.OrdinalIgnoreCase))
                txtOutputFolder.SelectAll();
        }

        private void txtOutputFolder_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyOutputFolderFromText();
        }

        private void txtOutputFolder_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return applies the typed path, and marking the key handled stops further processing
            // of it.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                e.Handled = true;
                ApplyOutputFolderFromText();
            }
        }

        private void btnBrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            var folder = BrowseForFolder(L("Main.OutputFolder"), _outputFolder);
            if (folder != null) SetOutputFolder(folder);
        }

        private string BrowseForFolder(string title, string initialPath)
        {
            // Returns null on cancel, which callers treat as no change. The initial path is used
            // only if it exists.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = title;
                if (!string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath))
                    dlg.SelectedPath = initialPath;
                return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        private void btnResetOutput_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            SetOutputFolder("");
        }

        private void cboConcurrency_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Programmatic selections during a refill are ignored. Only a changed, clamped value
            // is stored and saved.
            if (_suppressConcurrency) return;
            if (cboConcurrency.SelectedItem == null) return;
            int value;
            if (!int.TryParse(cboConcurrency.SelectedItem.ToString(), out value)) return;
            value = AppConfig.ClampConcurrency(value);
            if (value == _concurrency) return;
            _concurrency = value;
            SaveOptionSettings();
        }

        private void ApplyOutputFolderFromText()
        {
            if (_running) return;
            // Placeholder text counts as empty. An unchanged value, compared case-insensitively,
            // only redraws the box. A non-empty path that PackagerRunner.IsUsableOutputFolder
            // rejects is refused with a warning, and the box goes back to the current setting.
            // Creating a missing folder is offered at run start.
            var text = (txtOutputFolder.Text ?? "").Trim();
            if (string.Equals(text, OutputFolderPlaceholder(), StringComparison.OrdinalIgnoreCase)) text = "";
            if (string.Equals(text, _outputFolder, StringComparison.OrdinalIgnoreCase))
            {
                ShowOutputFolder();
                return;
            }
            if (text.Length > 0 && !PackagerRunner.IsUsableOutputFolder(text))
            {
                MessageBox.Show(this, L("Main.OutputFolderInvalid", Environment.NewLine + text),
                                L("Warn.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                ShowOutputFolder();
                return;
            }
            SetOutputFolder(text);
        }

        private void SetOutputFolder(string folder)
        {
            // Done items and items still in flight keep their OutputPath, so a finished file's
            // recorded path still points at what was written. Waiting and Failed items are
            // recomputed, and the setting is saved at once.
            _outputFolder = (folder ?? "").Trim();

            // 只重设还没跑过的条目（打包完成/进行中不动）
            foreach (var item in _items)
            {
                if (item.ItemStatus != EncryptStatus.Done
                    && item.ItemStatus != EncryptStatus.Encrypting
                    && item.ItemStatus != EncryptStatus.GettingParams)
                {
                    item.ApplyOutputFolder(_outputFolder);
                }
            }

            ShowOutputFolder();
            SaveOptionSettings();
            RefreshListView();
        }

        private void SaveOptionSettings()
        {
            _cfg.OutputFolder = _outputFolder;
            _cfg.Concurrency = _concurrency;
            _cfg.Save();
        }

        // ------------------------------------------------------------
        // profile 列表
        // ------------------------------------------------------------
        private async Task LoadProfilesAsync()
        {
            if (_running) return;
            btnRefreshProfiles.IsEnabled = false;
            // The selected id is read before the combo is replaced by the loading entry, because
            // afterwards no profile is selected. ReloadProfileCombo gets it so the same profile is
            // reselected if the service still returns it.
            string previousId = SelectedProfileId();
            cboProfile.Items.Clear();
            cboProfile.Items.Add(L("Main.LoadingProfiles"));
            cboProfile.SelectedIndex = 0;
            cboProfile.IsEnabled = false;

            List<LicenseProfile> list = new List<LicenseProfile>();
            string errorText = "";
            string email = _session.AdminEmail;
            string auth = _session.AuthStr;
            // The service call runs off the UI thread. On failure the list stays empty, and the
            // message is shown after the await.
            await Task.Run(delegate()
            {
                try
                {
                    list = _service.ListLicenseProfiles(email, auth, -1);
                }
                catch (Exception ex)
                {
                    errorText = ex.Message;
                }
            });

            // _profiles is replaced even on error, leaving it empty, so the combo and the encrypt
            // button stay disabled.
            _profiles = list;
            ReloadProfileCombo(previousId);
            btnRefreshProfiles.IsEnabled = true;

            if (errorText.Length > 0)
            {
                cboProfile.Items.Clear();
                cboProfile.Items.Add(L("Main.ErrProfiles"));
                cboProfile.SelectedIndex = 0;
                cboProfile.IsEnabled = false;
                UpdateButtons();
                MessageBox.Show(this, L("Main.ErrProfiles") + Environment.NewLine + errorText,
                                L("Err.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (list.Count == 0)
            {
                cboProfile.Items.Clear();
                cboProfile.Items.Add(L("Main.NoProfiles"));
                cboProfile.SelectedIndex = 0;
                cboProfile.IsEnabled = false;
            }
            else if (list.Count == 1 && cboProfile.Items.Count > 1)
            {
                cboProfile.SelectedIndex = 1; // 只有一个时直接选上
            }

            UpdateButtons();
            UpdateProfileHint();
        }

        private void ReloadProfileCombo(string previousId = null)
        {
            // The previous selection is looked up by id, not by object, because a reload creates
            // new profile objects; if the id is gone the placeholder is selected. A caller that has
            // already cleared the combo passes the id it read before.
            if (previousId == null) previousId = SelectedProfileId();
            cboProfile.Items.Clear();
            cboProfile.Items.Add(L("Main.ProfilePlaceholder"));
            foreach (var p in _profiles)
                cboProfile.Items.Add(p);
            if (cboProfile.Items.Count == 0) return;

            // Index 0 is the placeholder, so the search starts at 1. For example, with previous id
            // P2 and profiles P1 and P2, the combo holds placeholder, P1, P2, and index 2 is
            // selected.
            int index = 0;
            if (!string.IsNullOrEmpty(previousId))
            {
                for (int i = 1; i < cboProfile.Items.Count; i++)
                {
                    var p = cboProfile.Items[i] as LicenseProfile;
                    if (p != null && p.ProfileId == previousId) { index = i; break; }
                }
            }
            cboProfile.SelectedIndex = index;
            // Enabled only when profiles exist and no run is active.
            cboProfile.IsEnabled = _profiles.Count > 0 && !_running;
        }

        private LicenseProfile SelectedProfile()
        {
            // The placeholder, loading and error entries are strings, so the cast yields null for
            // them, and callers treat null as no profile chosen.
            return cboProfile.SelectedItem as LicenseProfile;
        }

        private string SelectedProfileId()
        {
            var p = SelectedProfile();
            return p == null ? "" : p.ProfileId;
        }

        private void UpdateProfileHint()
        {
            // A hint is written only when profiles exist; otherwise the summary line is left as
            // is.
            if (_profiles.Count > 0)
            {
                var p = SelectedProfile();
                if (p == null) SetHint(L("Main.ProfileNotChosen"));
                else SetHint(L("Main.ProfileChosen", p.ProfileName));
            }
        }

        private void btnRefreshProfiles_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            _ = LoadProfilesAsync();
        }

        private void cboProfile_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateButtons();
            UpdateProfileHint();
        }

        // ------------------------------------------------------------
        // 文件列表：拖拽 / 添加 / 移除 / 清空
        // ------------------------------------------------------------
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Offers the copy effect only while idle; Drop checks _running again.
            e.Effects = _running ? DragDropEffects.None : DragDropEffects.Copy;
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (_running) return;
            // Only file-drop data is accepted; anything else is ignored.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null) return;
            AddPaths(paths);
        }

        // 把拖入/添加的文件或文件夹加入列表。
        // 拖入文件夹时会递归扫描其中所有支持格式的文件。
        private void AddPaths(string[] paths)
        {
            int scanned = 0;        // 实际扫描到的文件数
            int unsupported = 0;    // 格式不支持被跳过的文件数
            int duplicated = 0;     // 与已有文件重复被跳过的文件数
            int addedCount = 0;     // 本次实际新增的文件数
            bool folderMode = false;

            // 收集当前已有文件路径，做不区分大小写的去重比较
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The set is seeded from the list and extended as files are added, so a file repeated
            // within one drop is also skipped. Comparison ignores case, so C:\Data\File.bin and
            // c:\data\file.BIN count as one.
            foreach (var existingItem in _items) existing.Add(existingItem.InputPath);

            for (int i = 0; i < paths.Length; i++)
            {
                string p = paths[i];
                // Blank entries are skipped, and a path that is neither an existing folder nor an
                // existing file is dropped silently.
                if (string.IsNullOrWhiteSpace(p)) continue;

                if (Directory.Exists(p))
                {
                    folderMode = true;
                    string[] children;
                    try
                    {
                        // All subfolders are searched. If enumeration throws, a message is shown
                        // and that whole folder contributes nothing, while the loop continues with
                        // the next path.
                        children = Directory.GetFiles(p, "*.*", SearchOption.AllDirectories);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, L("Err.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        continue;
                    }

                    // Counts every file found, supported or not.
                    scanned += children.Length;
                    for (int j = 0; j < children.Length; j++)
                    {
                        if (PackagerRunner.IsSupportedFile(children[j]))
                        {
                            if (existing.Contains(children[j]))
                            {
                                duplicated++;
                                continue;
                            }
                            existing.Add(children[j]);
                            _items.Add(new EncryptItem(children[j], _outputFolder));
                            addedCount++;
                        }
                        else
                        {
                            unsupported++;
                        }
                    }
                }
                else if (File.Exists(p))
                {
                    scanned++;
                    if (PackagerRunner.IsSupportedFile(p))
                    {
                        if (existing.Contains(p))
                        {
                            duplicated++;
                            continue;
                        }
                        existing.Add(p);
                        _items.Add(new EncryptItem(p, _outputFolder));
                        addedCount++;
                    }
                    else
                    {
                        unsupported++;
                    }
                }
            }

            RefreshListView();
            UpdateSummary();
            UpdateButtons();

            // Folder drops report the scanned, added and unsupported counts. File-only drops
            // report only when something was added or rejected. SetHint replaces the line each
            // time, so a duplicate notice is the one left showing.
            if (folderMode)
                SetHint(L("Main.FolderScanResult", scanned, addedCount, unsupported));
            else if (addedCount > 0 || unsupported > 0)
                SetHint(L("Main.DropScanResult", addedCount, unsupported));

            if (duplicated > 0)
                SetHint(L("Main.DuplicateSkipped", duplicated));
        }

        private void SetHint(string text)
        {
            // Hint text is followed by the regular summary counts.
            lblSummary.Text = text + "    " + BuildSummaryText();
        }

        private void btnAddFiles_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            var dlg = new OpenFileDialog
            {
                Title = L("Main.AddFiles"),
                Multiselect = true,
                Filter = BuildFileFilter()
            };
            if (dlg.ShowDialog(this) == true)
                AddPaths(dlg.FileNames);
        }

        private string BuildFileFilter()
        {
            // Each extension becomes a wildcard pattern. For example, extensions .a and .b give
            // "Supported files (*.a;*.b)|*.a;*.b|All files (*.*)|*.*".
            string allPatterns = string.Join(";", PackagerRunner.SupportedExtensions.Select(ext => "*" + ext).ToArray());
            return "Supported files (" + allPatterns + ")|" + allPatterns + "|All files (*.*)|*.*";
        }

        private void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            var folder = BrowseForFolder(L("Main.AddFolder"), "");
            // The single folder goes through AddPaths, which scans it recursively.
            if (folder != null) AddPaths(new string[] { folder });
        }

        private void btnRemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            // The selection is copied first, because removing items from the collection changes
            // lvFiles.SelectedItems during enumeration.
            var selected = lvFiles.SelectedItems.Cast<EncryptItem>().ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, L("Main.ErrNoFolderSelected"), L("Warn.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            foreach (var item in selected)
                _items.Remove(item);
            RefreshListView();
            UpdateSummary();
            UpdateButtons();
        }

        private void btnClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            if (_items.Count == 0) return;
            if (MessageBox.Show(this, L("Main.ConfirmClear"), L("Confirm.Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _items.Clear();
            RefreshListView();
            UpdateSummary();
            UpdateButtons();
        }

        private void RefreshListView()
        {
            // The empty-list panel is shown only when there are no items.
            pnlDropEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var item in _items)
                item.RaiseAll();
        }

        private void UpdateRow(EncryptItem item)
        {
            // 单行刷新：触发通知后 WPF 会自动更新界面
            item.RaiseAll();
        }

        private void UpdateButtons()
        {
            // Encryption needs an idle window, at least one item, a real profile selected and a
            // non-blank packager path. Retry needs at least one Failed item.
            bool idle = !_running;
            btnAddFiles.IsEnabled = idle;
            btnAddFolder.IsEnabled = idle;
            btnRemoveSelected.IsEnabled = idle;
            btnClearAll.IsEnabled = idle;
            btnRefreshProfiles.IsEnabled = idle;
            cboProfile.IsEnabled = idle && _profiles.Count > 0;
            btnSignOut.IsEnabled = idle;
            txtOutputFolder.IsEnabled = idle;
            btnBrowseOutput.IsEnabled = idle;
            btnResetOutput.IsEnabled = idle;
            cboConcurrency.IsEnabled = idle;

            bool hasFailed = _items.Any(x => x.ItemStatus == EncryptStatus.Failed);
            btnRetryFailed.IsEnabled = idle && hasFailed;

            bool canEncrypt = idle && _items.Count > 0 && SelectedProfile() != null && !string.IsNullOrWhiteSpace(_packagerPath);
            btnEncrypt.IsEnabled = canEncrypt;
            // The caption is reset only when idle, because the Stop and Stopping captions belong
            // to a run.
            if (!_running)
                btnEncrypt.Content = L("Main.Encrypt");
        }

        private void UpdateSummary()
        {
            int total = _items.Count;
            int done = _items.Count(x => x.ItemStatus == EncryptStatus.Done);
            int failed = _items.Count(x => x.ItemStatus == EncryptStatus.Failed);

            // The maximum is at least 1, so an empty list still gives a valid bar. Value counts
            // finished items, so 3 Done and 1 Failed out of 10 fills 4 of 10.
            prgTotal.Maximum = Math.Max(1, total);
            prgTotal.Value = Math.Min(prgTotal.Maximum, done + failed);

            lblSummary.Text = BuildSummaryText();
        }

        private string BuildSummaryText()
        {
            int total = _items.Count;
            int done = _items.Count(x => x.ItemStatus == EncryptStatus.Done);
            int failed = _items.Count(x => x.ItemStatus == EncryptStatus.Failed);
            // Pending covers every status other than Done and Failed.
            int pending = total - done - failed;
            return L("Main.Summary", total, done, failed, pending);
        }

        // ------------------------------------------------------------
        // 批量加密流水线
        // ------------------------------------------------------------
        private async void btnEncrypt_Click(object sender, RoutedEventArgs e)
        {
            // While a run is active, the same button acts as Stop.
            if (_running)
            {
                RequestStop();
                return;
            }

            if (SelectedProfile() == null)
            {
                MessageBox.Show(this, L("Main.ErrNoProfile"), L("Warn.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_items.Count == 0)
            {
                MessageBox.Show(this, L("Main.ErrNoFiles"), L("Warn.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The packager is searched again if the path is blank or the file is gone, this time
            // with a warning dialog when nothing is found.
            if (string.IsNullOrWhiteSpace(_packagerPath) || !File.Exists(_packagerPath))
            {
                ResolvePackagerPath(true);
                if (string.IsNullOrWhiteSpace(_packagerPath)) return;
            }

            // Failed items are queued too. Unlike with the retry button, their status and detail
            // are not reset before the run starts.
            var targets = _items.Where(x => x.ItemStatus != EncryptStatus.Done).ToList();
            await RunEncryptionAsync(targets);
        }

        private void btnRetryFailed_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            var retry = _items.Where(x => x.ItemStatus == EncryptStatus.Failed).ToList();
            if (retry.Count == 0)
            {
                MessageBox.Show(this, L("Main.NoFailedItems"), L("Warn.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            foreach (var item in retry)
            {
                // Reset to Waiting with the detail cleared, so the row shows the item as queued.
                item.ItemStatus = EncryptStatus.Waiting;
                item.Detail = "";
                UpdateRow(item);
            }
            // The run task is not awaited; results arrive through row updates and the completion
            // dialog.
            _ = RunEncryptionAsync(retry);
        }

        private async Task RunEncryptionAsync(List<EncryptItem> targets)
        {
            if (targets == null || targets.Count == 0) return;
            var profile = SelectedProfile();
            if (profile == null) return;

            // A missing custom folder is created only after the user agrees. Refusal or a creation
            // error ends the start before any item is touched.
            if (_outputFolder.Length > 0 && !Directory.Exists(_outputFolder))
            {
                var answer = MessageBox.Show(this, L("Main.OutputFolderCreate", Environment.NewLine + _outputFolder),
                                             L("Confirm.Title"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes) return;

                try
                {
                    Directory.CreateDirectory(_outputFolder);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, L("Main.OutputFolderInvalid", Environment.NewLine + _outputFolder + Environment.NewLine + ex.Message),
                                    L("Err.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Only checked with a custom folder. Each repeat of an OutputPath, compared
            // case-insensitively, counts as one conflict, so three targets sharing a path give 2,
            // and the run is refused.
            if (_outputFolder.Length > 0)
            {
                var outputPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int conflicts = 0;
                foreach (var target in targets)
                {
                    if (!outputPaths.Add(target.OutputPath))
                        conflicts++;
                }
                if (conflicts > 0)
                {
                    MessageBox.Show(this, L("Main.OutputFolderConflict", conflicts), L("Warn.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // _running is set only after every check passes, so an aborted start leaves the window
            // idle.
            _running = true;
            _cancelSource = new CancellationTokenSource();
            var token = _cancelSource.Token;

            btnEncrypt.Content = L("Main.Stop");
            UpdateButtons();

            // Session values and the profile id are copied here and handed to every item task, so
            // the whole batch uses the same values.
            string serverCode = _session.ServerCode;
            string adminEmail = _session.AdminEmail;
            string authStr = _session.AuthStr;
            string packager = _packagerPath;
            string profileId = profile.ProfileId;

            // For example, 10 targets with an effective concurrency of 4 allow 4 at once, while 2
            // targets allow only 2.
            int workers = Math.Max(1, Math.Min(EffectiveConcurrency(), targets.Count));

            // Every item task is created at once and waits on the semaphore, so at most workers
            // tasks sit between WaitAsync and Release. The semaphore is disposed only after
            // WhenAll completes.
            using (var gate = new SemaphoreSlim(workers, workers))
            {
                var tasks = new List<Task>();
                foreach (var item in targets)
                    tasks.Add(EncryptOneAsync(item, gate, serverCode, adminEmail, authStr, packager, profileId, token));

                try
                {
                    await Task.WhenAll(tasks);
                }
                catch (Exception)
                {
                    // 单个任务的异常已在 EncryptOneAsync 内部处理
                }
            }

            // Cancellation state is read before the flag resets, and it decides which completion
            // dialog is shown.
            bool userStopped = token.IsCancellationRequested;
            _running = false;
            btnEncrypt.Content = L("Main.Encrypt");
            UpdateButtons();
            UpdateSummary();

            ShowCompletionDialog(targets, userStopped);
        }

        private async Task EncryptOneAsync(EncryptItem item, SemaphoreSlim gate, string serverCode,
                                           string adminEmail, string authStr, string packager,
                                           string profileId, CancellationToken token)
        {
            try
            {
                // A cancelled wait returns without holding a slot, so the finally below, which
                // releases, is reached only after a successful wait.
                await gate.WaitAsync(token);
            }
            catch
            {
                return;
            }

            try
            {
                // A stop seen right after acquiring a slot leaves the item untouched.
                if (token.IsCancellationRequested) return;

                // A vanished input fails the item without contacting the service.
                if (!File.Exists(item.InputPath))
                {
                    item.ItemStatus = EncryptStatus.Failed;
                    item.Detail = L("Status.SkippedNotFound");
                    UpdateRow(item);
                    UpdateSummary();
                    return;
                }

                // 第一步：换取 X5Packager 加密参数
                item.ItemStatus = EncryptStatus.GettingParams;
                UpdateRow(item);

                string encryptedParam = "";
                string paramError = "";
                // Parameters are requested once per item inside its slot, so there are at most
                // workers requests in flight.
                await Task.Run(delegate()
                {
                    try
                    {
                        var result = _service.GetPackagerEncryptedParams(adminEmail, authStr, profileId);
                        // A reported failure keeps the service message, and an exception keeps its
                        // own. Either way encryptedParam stays empty.
                        if (result.Success) encryptedParam = result.ProfileEncryptedParam;
                        else paramError = result.Message;
                    }
                    catch (Exception ex)
                    {
                        paramError = ex.Message;
                    }
                });

                // After a stop, the item returns to Waiting even if a parameter arrived, so a
                // later run picks it up again.
                if (token.IsCancellationRequested)
                {
                    item.ItemStatus = EncryptStatus.Waiting;
                    UpdateRow(item);
                    return;
                }

                if (string.IsNullOrWhiteSpace(encryptedParam))
                {
                    item.ItemStatus = EncryptStatus.Failed;
                    // A blank parameter without any message falls back to the generic profile
                    // error text.
                    item.Detail = string.IsNullOrWhiteSpace(paramError) ? L("Main.ErrProfiles") : paramError;
                    UpdateRow(item);
                    UpdateSummary();
                    return;
                }

                // 第二步：调用 DRM-X5Packager 加密
                item.ItemStatus = EncryptStatus.Encrypting;
                UpdateRow(item);

                string inputPath = item.InputPath;
                string outputPath = item.OutputPath;

                PackagerResult packagerResult = null;
                await Task.Run(delegate()
                {
                    packagerResult = PackagerRunner.Run(packager, serverCode, encryptedParam, inputPath, outputPath, 0, token);
                });

                // Order matters here. A null result fails the item; a stopped run that did not
                // succeed returns to Waiting rather than Failed. A success counts even after a
                // stop, and otherwise BuildErrorMessage becomes the detail.
                if (packagerResult == null)
                {
                    item.ItemStatus = EncryptStatus.Failed;
                    item.Detail = L("Err.Process");
                }
                else if (token.IsCancellationRequested && !packagerResult.Success)
                {
                    item.ItemStatus = EncryptStatus.Waiting;
                    item.Detail = "";
                }
                else if (packagerResult.Success)
                {
                    item.ItemStatus = EncryptStatus.Done;
                    item.Detail = "";
                    // Remembered for the Open Output button.
                    _lastOutputFolder = Path.GetDirectoryName(outputPath);
                }
                else
                {
                    item.ItemStatus = EncryptStatus.Failed;
                    item.Detail = packagerResult.BuildErrorMessage();
                }

                UpdateRow(item);
                UpdateSummary();
            }
            finally
            {
                // Releasing in finally frees the slot even if a step throws, so waiting items can
                // continue.
                gate.Release();
            }
        }

        private void RequestStop()
        {
            // The button stays disabled until RunEncryptionAsync finishes and UpdateButtons
            // re-enables it with the Encrypt caption.
            if (_cancelSource != null) _cancelSource.Cancel();
            btnEncrypt.Content = L("Main.Stopping");
            btnEncrypt.IsEnabled = false;
        }

        private void ShowCompletionDialog(List<EncryptItem> targets, bool userStopped)
        {
            // Counts cover only this run's targets, not the whole list.
            int total = targets.Count;
            int done = targets.Count(x => x.ItemStatus == EncryptStatus.Done);
            int failed = targets.Count(x => x.ItemStatus == EncryptStatus.Failed);
            int pending = targets.Count(x => x.ItemStatus == EncryptStatus.Waiting || x.ItemStatus == EncryptStatus.GettingParams || x.ItemStatus == EncryptStatus.Encrypting);

            // A stopped run reports done, failed and pending counts. A finished run shows one
            // message when nothing failed and another, with a hint, when something did.
            if (userStopped)
            {
                MessageBox.Show(this, L("Main.StoppedBody", total, done, failed, pending),
                                L("Main.StoppedTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (failed == 0)
            {
                MessageBox.Show(this, L("Main.DoneBodyAllOk", done), L("Main.DoneTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(this, L("Main.DoneBody", total, done, failed) + Environment.NewLine + L("Main.FailedDetailHint"),
                                L("Main.DoneTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ------------------------------------------------------------
        // 打开输出目录 / 导出日志
        // ------------------------------------------------------------
        private void btnOpenOutput_Click(object sender, RoutedEventArgs e)
        {
            // Prefers the most recent success's folder, otherwise the first Done item's output
            // folder; the folder must exist.
            string folder = _lastOutputFolder;
            if (string.IsNullOrEmpty(folder))
            {
                var doneItem = _items.FirstOrDefault(x => x.ItemStatus == EncryptStatus.Done);
                if (doneItem != null)
                    folder = Path.GetDirectoryName(doneItem.OutputPath);
            }
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                MessageBox.Show(this, L("Main.ErrNoOutputFolder"), L("Warn.Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OpenInExplorer(folder);
        }

        private void lvFiles_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (lvFiles.SelectedItems.Count == 0) return;
            var item = lvFiles.SelectedItems[0] as EncryptItem;
            if (item == null) return;
            // A Done item whose output exists is selected in Explorer; any other item opens its
            // source folder.
            if (item.ItemStatus == EncryptStatus.Done && File.Exists(item.OutputPath))
                OpenInExplorerSelect(item.OutputPath);
            else
            {
                string folder = item.DirectoryName;
                if (Directory.Exists(folder)) OpenInExplorer(folder);
            }
        }

        private static void OpenInExplorer(string folder)
        {
            try
            {
                // Quotes keep a path with spaces as one argument, and start failures are ignored.
                var psi = new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + folder + "\"", UseShellExecute = true };
                Process.Start(psi);
            }
            catch
            {
            }
        }

        private static void OpenInExplorerSelect(string filePath)
        {
            try
            {
                // The /select, switch opens the containing folder with the file highlighted.
                var psi = new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + filePath + "\"", UseShellExecute = true };
                Process.Start(psi);
            }
            catch
            {
            }
        }

        private void btnExportLog_Click(object sender, RoutedEventArgs e)
        {
            // An empty list returns without any message.
            if (_items.Count == 0)
            {
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = L("Main.ExportLog"),
                Filter = "Text log (*.txt)|*.txt",
                FileName = "drm-x5-encryption-log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"
            };
            if (dlg.ShowDialog(this) != true) return;

            var sb = new StringBuilder();
            sb.AppendLine(L("Log.Header"));
            sb.AppendLine(new string('=', 70));
            sb.AppendLine(L("Log.Generated") + ": " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(L("Log.Server") + ": " + _session.ServerCode + "  (" + _service.Endpoint + ")");
            sb.AppendLine(L("Log.Email") + ": " + _session.AdminEmail);
            var p = SelectedProfile();
            if (p != null) sb.AppendLine(L("Log.Profile") + ": " + p.ProfileId + " - " + p.ProfileName);
            sb.AppendLine(new string('=', 70));
            sb.AppendLine();

            // Writes one block per item, numbered from 1 in list order, with status text, input
            // and output paths, and the detail when present.
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                sb.AppendLine("[" + (i + 1) + "] " + it.FileName);
                sb.AppendLine("    " + it.StatusText);
                sb.AppendLine("    IN : " + it.InputPath);
                sb.AppendLine("    OUT: " + it.OutputPath);
                if (!string.IsNullOrWhiteSpace(it.Detail)) sb.AppendLine("    " + it.Detail);
                sb.AppendLine();
            }

            try
            {
                // Written as UTF-8 with a byte order mark; write errors are shown in a dialog.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                MessageBox.Show(this, L("Log.SavedBody", dlg.FileName), L("Log.SavedTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, L("Err.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ------------------------------------------------------------
        // 退出
        // ------------------------------------------------------------
        private void btnSignOut_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            // Blocked while a run is active and confirmed first; DialogResult true is what this
            // window returns on sign-out.
            if (MessageBox.Show(this, L("Main.ConfirmSignOut"), L("Confirm.Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            DialogResult = true;
            Close();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // Only closes; the Closing handler deals with any active run and saves settings.
            Close();
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A close during a run needs confirmation, and refusing cancels the close. After
            // confirmation the run's token is cancelled and the source is disposed.
            if (_running)
            {
                if (MessageBox.Show(this, L("Main.ConfirmExitRunning"), L("Confirm.Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                RequestStop();
            }
            if (_cancelSource != null)
            {
                _cancelSource.Dispose();
                _cancelSource = null;
            }
            // Packager path, output folder and worker count are saved on every close that is not
            // cancelled.
            _cfg.PackagerPath = _packagerPath;
            _cfg.OutputFolder = _outputFolder;
            _cfg.Concurrency = _concurrency;
            _cfg.Save();
        }
    }
}
