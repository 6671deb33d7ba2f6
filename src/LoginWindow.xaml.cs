/*
 * Runs the sign-in dialog: it collects a server choice, an email and an authorization string, then
 * calls DrmXService.WebServiceLogin on a worker thread. On a positive account id it stores the
 * remembered settings in AppConfig, exposes a LoginSession and closes with DialogResult true. The
 * interface language is either picked by the user or follows the selected server. ApplyLanguage
 * rebuilds every visible text while the _applying flag makes the selection handlers, which that
 * rebuilding fires, return at once. Remembered authorization strings are kept per server and
 * passed through AuthVault together with the email. They are reloaded when the email or server
 * changes, and _restoredFor skips repeat loads for the same pair.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRM_X5Client
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Never null after construction, because a null argument is replaced with a fresh
        /// AppConfig instance.
        /// </summary>
        private readonly AppConfig _cfg;
        /// <summary>
        /// Set only after a successful sign-in; it stays null when the dialog is exited or closed
        /// any other way.
        /// </summary>
        private LoginSession _session;
        public LoginSession Session => _session;

        // 语言选择：-1 表示自动跟随服务器，0=英文，1=中文。下拉框索引 = 此值 + 1。
        private int _languageSelection = AutoLanguageSelection;       // -1=自动(跟随服务器) 0=English 1=中文
        private const int AutoLanguageSelection = -1;
        /// <summary>
        /// True while the login call runs. SetBusy keeps it in step with the disabled controls and
        /// the sign-in button caption.
        /// </summary>
        private bool _busy;
        private bool _applying;             // 软件内部正在批量赋值/切换语言，屏蔽用户交互回调
        private string _lastErrorKey = "";          // 用于语言切换后重绘状态提示

        // 上次加载的“邮箱|服务器”上下文；用于切换时检测并还原对应的授权密钥。
        private string _restoredFor = "";

        /// <summary>
        /// Building the combos and loading saved state run with _applying set, so the
        /// SelectionChanged handlers fired by these assignments do nothing. ApplyLanguage is called
        /// only after the flag is cleared, because it returns early while the flag is set.
        /// </summary>
        public LoginWindow(AppConfig cfg)
        {
            _cfg = cfg ?? new AppConfig();
            InitializeComponent();
            Icon = AppIcon.GetIcon();

            _applying = true;
            try
            {
                BuildLanguageItems();
                BuildServerItems();
                LoadInitialState();
            }
            finally
            {
                _applying = false;
            }
            ApplyLanguage();
        }

        private ServerKind SelectedServer()
        {
            // 0=COM, 1=CN
            return cboServer.SelectedIndex == 1 ? ServerKind.China : ServerKind.International;
        }

        // 当前应采用的界面语言：用户手动选择优先，否则由所选服务器决定。
        private UiLanguage ResolveLanguage()
        {
            // An explicit choice wins. For example, with _languageSelection at -1 and the CN entry
            // selected, the result is Chinese from ToDefaultLanguage.
            if (_languageSelection == 0) return UiLanguage.English;
            if (_languageSelection == 1) return UiLanguage.Chinese;
            return ServerHelper.ToDefaultLanguage(SelectedServer());
        }

        private void BuildLanguageItems()
        {
            cboLanguage.Items.Clear();
            cboLanguage.Items.Add(AppStrings.L("Lang.Auto"));
            cboLanguage.Items.Add(AppStrings.L("Lang.English"));
            cboLanguage.Items.Add(AppStrings.L("Lang.Chinese"));
            // _languageSelection: -1=自动 / 0=English / 1=中文，下拉索引 = +1。
            int idx = _languageSelection + 1;
            // An out-of-range selection falls back to the Auto entry at index 0; a stray value of
            // 5, for example, would give index 6.
            if (idx < 0 || idx >= cboLanguage.Items.Count) idx = 0;
            cboLanguage.SelectedIndex = idx;
        }

        private void BuildServerItems()
        {
            // Keeps the previous server choice across the rebuild. An empty combo's -1 becomes 0,
            // and any index other than 1 maps back to the first entry.
            int cur = Math.Max(0, cboServer.SelectedIndex);
            cboServer.Items.Clear();
            cboServer.Items.Add(AppStrings.L("Login.Server.Com"));
            cboServer.Items.Add(AppStrings.L("Login.Server.Cn"));
            cboServer.SelectedIndex = cur == 1 ? 1 : 0;
        }

        private void LoadInitialState()
        {
            // The server must be selected before RestoreRememberedAuth runs, because that call
            // reads SelectedServer to pick which stored string to load.
            cboServer.SelectedIndex = _cfg.LastServer == ServerKind.China ? 1 : 0;
            txtEmail.Text = _cfg.LastEmail ?? "";
            // Remember starts checked only when a non-blank last email was saved.
            chkRemember.IsChecked = !string.IsNullOrWhiteSpace(_cfg.LastEmail);
            RestoreRememberedAuth();

            // 语言：{Auto(-1) | English(0) | Chinese(1)}，缺省或未知值统一视为 Auto（-1）。
            if (_cfg.Language == UiLanguage.Chinese || _cfg.Language == UiLanguage.English)
            {
                _languageSelection = _cfg.Language == UiLanguage.Chinese ? 1 : 0;
            }
            else
            {
                _languageSelection = AutoLanguageSelection;
            }
            // Maps -1, 0 and 1 to combo indexes 0, 1 and 2. Since _applying is set during
            // construction, this does not re-enter the selection handler.
            cboLanguage.SelectedIndex = _languageSelection + 1;
        }

        // 还原当前邮箱与服务器组合保存的授权密钥（若有）；没有存档则保持原状不动，不去清空用户输入。
        private void RestoreRememberedAuth()
        {
            string email = txtEmail.Text.Trim();
            // Without an email there is nothing to hand to Unprotect alongside the stored string,
            // so the field is left as is. An empty result is ignored the same way.
            if (email.Length == 0) return;
            string cipher = _cfg.GetEncryptedAuth(SelectedServer());
            if (string.IsNullOrEmpty(cipher)) return;
            string plain = AuthVault.Unprotect(cipher, email);
            if (plain.Length > 0)
            {
                AuthText = plain;
                // Recording the email|server key here makes the first OnCredentialContextChanged
                // for the same pair return early instead of loading again.
                _restoredFor = email + "|" + SelectedServer().ToString();
            }
        }

        private void ApplyLanguage()
        {
            // Re-entry guard: the rebuild below changes combo selections, and the flag makes those
            // nested SelectionChanged calls return immediately.
            if (_applying) return;
            _applying = true;
            try { ApplyLanguageCore(); }
            finally { _applying = false; }
        }

        private void ApplyLanguageCore()
        {
            UiLanguage lang = ResolveLanguage();
            // The resolved language goes both to AppStrings.CurrentLanguage and to the config. The
            // config is written to disk only later, on sign-in or when Remember is unchecked.
            AppStrings.CurrentLanguage = lang;
            _cfg.Language = lang;

            // 保存当前文本、选中与状态（批量赋值必须屏蔽回调，防止内部 SelectionChanged 被误判为用户交互）
            string savedEmail = txtEmail.Text;
            string savedAuth = AuthText;
            bool savedRemember = chkRemember.IsChecked == true;

            Title = AppStrings.L("Login.Title");
            lblHeader.Text = AppStrings.L("Login.Header");
            lblSubHeader.Text = AppStrings.L("Login.SubHeader");
            lblLanguage.Text = AppStrings.L("Login.Language");
            lblServer.Text = AppStrings.L("Login.Server");
            lblEmail.Text = AppStrings.L("Login.Email");
            lblAuthStr.Text = AppStrings.L("Login.AuthStr");
            chkRemember.Content = AppStrings.L("Login.Remember");
            btnSignIn.Content = _busy ? AppStrings.L("Login.SigningIn") : AppStrings.L("Login.SignIn");
            btnExit.Content = AppStrings.L("Login.Exit");
            btnShowAuth.Content = AppStrings.L("Login.ShowAuth");

            // Selections are read before the items are cleared, because clearing resets
            // SelectedIndex to -1. They are then applied to the rebuilt lists, so only the text
            // changes.
            int preLang = cboLanguage.SelectedIndex;
            int preServer = Math.Max(0, cboServer.SelectedIndex);
            cboLanguage.Items.Clear();
            cboLanguage.Items.Add(AppStrings.L("Lang.Auto"));
            cboLanguage.Items.Add(AppStrings.L("Lang.English"));
            cboLanguage.Items.Add(AppStrings.L("Lang.Chinese"));
            cboLanguage.SelectedIndex = preLang < 0 ? 0 : preLang;
            cboServer.Items.Clear();
            cboServer.Items.Add(AppStrings.L("Login.Server.Com"));
            cboServer.Items.Add(AppStrings.L("Login.Server.Cn"));
            cboServer.SelectedIndex = preServer;

            // 若状态提示当前可见，则按新语言重绘
            if (lblStatus.Visibility == Visibility.Visible)
            {
                // Redraws from the remembered key. Hints store an empty key, so a visible hint is
                // collapsed here instead of being redrawn. An error shown with detail comes back
                // without its detail line.
                ShowStatus(_lastErrorKey, false);
            }

            // 还原用户输入/选中/记住状态（批量赋值已在内部屏蔽了用户交互回调）
            txtEmail.Text = savedEmail;
            AuthText = savedAuth;
            chkRemember.IsChecked = savedRemember;
        }

        private void ShowStatus(string messageKey, bool isHint = false)
        {
            // Only error keys are kept for a redraw after a language switch; a hint clears the
            // stored key.
            _lastErrorKey = isHint ? "" : messageKey;
            if (string.IsNullOrEmpty(messageKey))
            {
                lblStatus.Visibility = Visibility.Collapsed;
                lblStatus.Text = "";
                return;
            }
            if (isHint)
            {
                lblStatus.Foreground = (Brush)FindResource("InfoBrush");
            }
            else
            {
                lblStatus.Foreground = (Brush)FindResource("DangerBrush");
            }
            lblStatus.Text = AppStrings.L(messageKey);
            lblStatus.Visibility = Visibility.Visible;
        }

        private void ShowStatusWithDetail(string messageKey, string detail)
        {
            _lastErrorKey = messageKey;
            lblStatus.Foreground = (Brush)FindResource("DangerBrush");
            string text = AppStrings.L(messageKey);
            // The raw detail is appended on its own line only when it is not blank and differs
            // from the text for the key itself.
            if (!string.IsNullOrWhiteSpace(detail) && detail != AppStrings.L(messageKey))
            {
                text += Environment.NewLine + detail;
            }
            lblStatus.Text = text;
            lblStatus.Visibility = Visibility.Visible;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // Every input is disabled during the login call, so nothing can change while the
            // worker uses the values captured before it started.
            btnSignIn.IsEnabled = !busy;
            btnExit.IsEnabled = !busy;
            txtEmail.IsEnabled = !busy;
            txtAuthStr.IsEnabled = !busy;
            cboServer.IsEnabled = !busy;
            cboLanguage.IsEnabled = !busy;
            chkRemember.IsEnabled = !busy;
            btnShowAuth.IsEnabled = !busy;
            btnSignIn.Content = busy ? AppStrings.L("Login.SigningIn") : AppStrings.L("Login.SignIn");
            Cursor = busy ? Cursors.Wait : Cursors.Arrow;
        }

        private void cboLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_applying) return;
            // Maps combo indexes 0, 1 and 2 back to -1, 0 and 1.
            _languageSelection = cboLanguage.SelectedIndex - 1;   // -1=自动,0=English,1=中文
            ApplyLanguage();
        }

        private void cboServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Server selection changes made during a language rebuild are ignored. Otherwise
            // rebuilding the server list would loop back into ApplyLanguage.
            if (_applying) return;

            // 仅“自动 → 跟随服务器”时才随服务器联动界面语言。
            if (_languageSelection == AutoLanguageSelection) ApplyLanguage();

            // 切换服务器时还原该服务器对应的授权密钥（若未保存或尚未填写则保持/清空）。
            OnCredentialContextChanged();
        }

        // 邮箱或服务器变化时，按“邮箱+服务器”上下文加载对应的授权密钥（跳过无变化的重复加载）。
        private void OnCredentialContextChanged()
        {
            if (_applying || _busy) return;
            string email = txtEmail.Text.Trim();
            string key = email + "|" + SelectedServer().ToString();
            if (key == _restoredFor) return;
            _restoredFor = key;

            // The key is recorded before the Remember check. So checking Remember later, for the
            // same email and server, does not load the stored string until the context changes
            // again.
            if (chkRemember.IsChecked != true) return;              // 未勾选记住：由用户自行输入

            string cipher = _cfg.GetEncryptedAuth(SelectedServer());
            if (email.Length == 0 || string.IsNullOrEmpty(cipher))
            {
                if (AuthText.Length > 0) AuthText = "";              // 该上下文无存档：清空，避免残留上一个账号的密钥
                return;
            }

            string plain = AuthVault.Unprotect(cipher, email);
            if (plain == AuthText) return;                          // 已是该密钥，不重复赋值
            AuthText = plain.Length > 0 ? plain : "";
        }

        private void chkRemember_Changed(object sender, RoutedEventArgs e)
        {
            if (_applying || _busy) return;
            if (chkRemember.IsChecked == true)
            {
                // 勾选后的保存统一在登录成功时由 btnSignIn_Click 完成，这里不动。
                return;
            }

            // 用户主动取消勾选 → 立即切断密钥和上次登录邮箱的跨会话留存，使界面表现与持久化状态一致；
            // 否则下次重启窗口会再次回显。
            _cfg.SetEncryptedAuth(SelectedServer(), "");      // 删除当前服务器授权密钥
            _cfg.LastEmail = "";
            _cfg.Save();
            // Clearing the key makes the next context check for any email and server treat it as
            // new.
            _restoredFor = ""; // 让后续的邮箱/服务器上下文计算必然与新 key 视为不同
        }

        // 显示/隐藏：PasswordBox 无法直接显示明文，需与 TextBox 配合方可显示真实密码
        private void btnShowAuth_Changed(object sender, RoutedEventArgs e)
        {
            // The PasswordBox and the plain TextBox carry the same value. Before the visibility
            // swap, the value is copied from the control being hidden into the one being shown, so
            // toggling keeps edits made in either mode.
            bool show = btnShowAuth.IsChecked == true;
            if (show)
            {
                txtAuthStrPlain.Text = txtAuthStr.Password;
                txtAuthStr.Visibility = Visibility.Collapsed;
                txtAuthStrPlain.Visibility = Visibility.Visible;
                txtAuthStrPlain.Focus();
                // The caret goes to the end so typing continues after the existing text.
                txtAuthStrPlain.CaretIndex = txtAuthStrPlain.Text.Length;
            }
            else
            {
                txtAuthStr.Password = txtAuthStrPlain.Text;
                txtAuthStrPlain.Visibility = Visibility.Collapsed;
                txtAuthStr.Visibility = Visibility.Visible;
                txtAuthStr.Focus();
            }
            btnShowAuth.Content = show ? AppStrings.L("Login.HideAuth") : AppStrings.L("Login.ShowAuth");
        }

        // 显示模式编辑授权密钥时，明文与 PasswordBox 值保持一致
        private void txtAuthStrPlain_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (btnShowAuth.IsChecked == true)
            {
                txtAuthStr.Password = txtAuthStrPlain.Text;
            }
        }

        /// <summary>
        /// Reads whichever control is visible. The setter always writes the PasswordBox, and writes
        /// the TextBox as well when it is showing. Switching to plain mode later copies from the
        /// PasswordBox, so both stay in agreement.
        /// </summary>
        private string AuthText
        {
            get
            {
                if (btnShowAuth.IsChecked == true) return txtAuthStrPlain.Text;
                return txtAuthStr.Password;
            }
            set
            {
                txtAuthStr.Password = value;
                if (btnShowAuth.IsChecked == true) txtAuthStrPlain.Text = value;
            }
        }

        // 仅在邮箱文本框失焦时检测密钥还原，避免每键入一字符都触发解密。
        private void txtEmail_LostFocus(object sender, RoutedEventArgs e)
        {
            OnCredentialContextChanged();
        }

        private async void btnSignIn_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Email and the trimmed authorization string are captured on the UI thread before the
            // background call, which uses only these locals.
            string email = txtEmail.Text.Trim();
            string auth = AuthText.Trim();
            ServerKind server = SelectedServer();

            if (email.Length == 0)
            {
                ShowStatus("Login.ErrEmail");
                txtEmail.Focus();
                return;
            }
            if (auth.Length == 0)
            {
                ShowStatus("Login.ErrAuth");
                if (btnShowAuth.IsChecked == true) txtAuthStrPlain.Focus(); else txtAuthStr.Focus();
                return;
            }

            SetBusy(true);
            ShowStatus("Login.SigningIn", true);

            int accountId = 0;
            string errorKey = "";
            string rawMessage = ""; // 异常的原始消息，保留给界面显示

            // The login call runs off the UI thread and reports through captured locals assigned
            // inside the lambda. Those locals are read after the await resumes on the UI thread.
            await Task.Run(() =>
            {
                try
                {
                    DrmXService svc = new DrmXService(server, _cfg.ServiceEndpoint);
                    accountId = svc.WebServiceLogin(email, auth);
                }
                catch (System.Net.WebException wex)
                {
                    // 网络类异常并非“账号或授权密钥错误”；保留原始消息以便排查。
                    errorKey = "Login.ErrNetwork";
                    rawMessage = wex.Message;
                }
                catch (Exception ex)
                {
                    errorKey = "Login.ErrUnknown";
                    rawMessage = ex.Message;
                }
            });

            SetBusy(false);

            // Only a positive account id counts as a successful sign-in.
            if (accountId > 0)
            {
                // 记住我：勾选即持久化本次输入（随登录成功后一次性落盘）；未勾选则清空上次记忆
                if (chkRemember.IsChecked == true)
                {
                    _cfg.LastEmail = email;
                    _cfg.LastServer = server;
                    // The stored value is AuthVault.Protect of the trimmed string with the email,
                    // kept under the chosen server, so each server holds its own remembered value.
                    _cfg.SetEncryptedAuth(server, AuthVault.Protect(auth, email));
                }
                else
                {
                    _cfg.LastEmail = "";
                    _cfg.LastServer = server;
                    // Only the chosen server's stored entry is cleared; any other server's entry
                    // stays in the config.
                    _cfg.SetEncryptedAuth(server, "");          // 清除当前服务器授权密钥
                }
                // Language is resolved again so the saved value and the session's value match what
                // the window shows at sign-in.
                _cfg.Language = ResolveLanguage();
                _cfg.Save();
                _session = new LoginSession
                {
                    Server = server,
                    AdminEmail = email,
                    AuthStr = auth,
                    Language = ResolveLanguage()
                };
                DialogResult = true;
                Close();
            }
            else
            {
                // An empty key after a failed call means the service returned a non-positive id
                // without an exception.
                if (string.IsNullOrEmpty(errorKey)) errorKey = "Login.ErrCreds";
                if (!string.IsNullOrWhiteSpace(rawMessage))
                {
                    ShowStatusWithDetail(errorKey, rawMessage);
                }
                else
                {
                    ShowStatus(errorKey);
                }
                // Focus and selection go to whichever authorization control is visible, so the
                // user can retype at once.
                if (btnShowAuth.IsChecked == true)
                {
                    txtAuthStrPlain.SelectAll();
                    txtAuthStrPlain.Focus();
                }
                else
                {
                    txtAuthStr.SelectAll();
                    txtAuthStr.Focus();
                }
            }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
