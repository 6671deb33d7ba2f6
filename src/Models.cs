/*
 * Maps a server choice to its domain code, service endpoint, default interface language and
 * display name. It also defines the session object handed from sign-in to the main window. Each
 * mapping gives China its own value and sends International, or any other enum value, to the
 * international one.
 */
namespace DRM_X5Client
{
    public static class ServerHelper
    {
        // 服务器对应的 DomainCode。
        public static string ToDomainCode(ServerKind kind)
        {
            // The code returned here becomes LoginSession.ServerCode, which the main window passes
            // to PackagerRunner.Run and writes into the exported log.
            switch (kind)
            {
                case ServerKind.China:
                    return "cn";
                case ServerKind.International:
                default:
                    return "com";
            }
        }

        // 服务器对应的默认服务地址。
        public static string ToEndpoint(ServerKind kind)
        {
            switch (kind)
            {
                case ServerKind.China:
                    return "https://cn.license-server.example/licenseservice.asmx";
                case ServerKind.International:
                default:
                    return "https://com.license-server.example/licenseservice.asmx";
            }
        }

        // 按所选服务器决定默认界面语言：COM → 英文，CN → 中文。
        public static UiLanguage ToDefaultLanguage(ServerKind kind)
        {
            // Used by the sign-in window when the language is left on Auto.
            switch (kind)
            {
                case ServerKind.China:
                    return UiLanguage.Chinese;
                case ServerKind.International:
                default:
                    return UiLanguage.English;
            }
        }

        public static string ToDisplayName(ServerKind kind)
        {
            switch (kind)
            {
                case ServerKind.China:
                    return "CN (cn.license-server.example)";
                case ServerKind.International:
                default:
                    return "COM (com.license-server.example)";
            }
        }
    }

    // 登录成功后向主窗口传递的会话信息。
    public class LoginSession
    {
        public ServerKind Server { get; set; }
        public string AdminEmail { get; set; } = "";
        /// <summary>
        /// Holds the trimmed authorization string as entered at sign-in, sent with every service
        /// call from the main window.
        /// </summary>
        public string AuthStr { get; set; } = "";
        public UiLanguage Language { get; set; }

        /// <summary>
        /// Derived from Server on each read, so it always matches it: China gives cn, anything else
        /// gives com.
        /// </summary>
        public string ServerCode => ServerHelper.ToDomainCode(Server);
    }
}
