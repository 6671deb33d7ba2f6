using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace DRM_X5Client
{
    /// <summary>
    /// Persisted client configuration, stored as XML at
    /// %APPDATA%\DRM-X5MediaPackager\settings.xml.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Loaded attributes that are absent become empty strings, never null.
        /// </summary>
        public string PackagerPath { get; set; } = "";
        public string LastEmail { get; set; } = "";
        public ServerKind LastServer { get; set; }
        public UiLanguage Language { get; set; }

        /// <summary>
        /// Saved, encrypted login credential for the most recently used
        /// server (legacy field; new code uses AuthByServer). Kept for
        /// backward compatibility with existing settings.xml.
        /// </summary>
        public string EncryptedAuth { get; set; } = "";

        /// <summary>
        /// One saved login per server, so switching between servers does not
        /// wipe the other account. LastEmail/LastServer describe whichever
        /// entry is active.
        /// </summary>
        public Dictionary<ServerKind, string> AuthByServer { get; } = new Dictionary<ServerKind, string>();

        /// <summary>License web service address; blank keeps ServerHelper.ToEndpoint's.</summary>
        public string ServiceEndpoint { get; set; } = "";

        /// <summary>Output root folder.</summary>
        public string OutputFolder { get; set; } = "";

        /// <summary>
        /// Degree of parallelism. Values below the minimum fall back to the
        /// default; values above the maximum are capped. Default 2.
        /// </summary>
        public const int DefaultConcurrency = 2;
        /// <summary>
        /// ClampConcurrency treats the two ends differently: 0 or -5 give 2 (the default), while 9
        /// gives 4.
        /// </summary>
        public const int MinConcurrency = 1;
        public const int MaxConcurrency = 4;

        public int Concurrency { get; set; } = DefaultConcurrency;

        public static int ClampConcurrency(int value)
        {
            if (value < MinConcurrency) return DefaultConcurrency;
            if (value > MaxConcurrency) return MaxConcurrency;
            return value;
        }

        private const string FolderName = "DRM-X5MediaPackager";
        private const string FileName = "settings.xml";

        public static string ConfigDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName);
            }
        }

        public static string ConfigFilePath
        {
            get { return Path.Combine(ConfigDirectory, FileName); }
        }

        /// <summary>
        /// Never throws: a missing file gives all defaults, and any read or parse error throws away
        /// every value already read and returns a fresh default config.
        /// </summary>
        public static AppConfig Load()
        {
            AppConfig cfg = new AppConfig();
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    XDocument doc = XDocument.Load(ConfigFilePath);
                    XElement root = doc.Root;
                    if (root != null)
                    {
                        cfg.PackagerPath = Attr(root, "packagerPath", "");
                        cfg.LastEmail = Attr(root, "lastEmail", "");
                        // Unknown or missing server and language names fall back to International
                        // and English; case is ignored.
                        cfg.LastServer = ParseEnum<ServerKind>(Attr(root, "lastServer", ""), ServerKind.International);
                        cfg.Language = ParseEnum<UiLanguage>(Attr(root, "language", ""), UiLanguage.English);
                        cfg.EncryptedAuth = Attr(root, "encryptedAuth", "");
                        cfg.OutputFolder = Attr(root, "outputFolder", "");
                        cfg.ServiceEndpoint = Attr(root, "serviceEndpoint", "");
                        // A non-numeric value gives the default before clamping, so "abc" gives 2
                        // and "7" gives 4.
                        cfg.Concurrency = ClampConcurrency(ParseInt(Attr(root, "concurrency", ""), DefaultConcurrency));
                        // If two auth elements name the same server, the later one wins; empty or
                        // whitespace-only values are skipped.
                        foreach (XElement el in root.Elements("auth"))
                        {
                            // An auth element with a missing or unknown server attribute is stored
                            // under International.
                            ServerKind kind = ParseEnum<ServerKind>(Attr(el, "server", ""), ServerKind.International);
                            string val = (el.Value ?? "").Trim();
                            if (val.Length > 0) cfg.AuthByServer[kind] = val;
                        }
                    }
                }
            }
            catch
            {
                cfg = new AppConfig();
            }
            return cfg;
        }

        /// <summary>Encrypted credential for the given server (legacy
        /// EncryptedAuth covers the last-used one for migration).</summary>
        public string GetEncryptedAuth(ServerKind kind)
        {
            string v;
            // A per-server entry always takes precedence over the legacy field, even for
            // LastServer.
            if (AuthByServer.TryGetValue(kind, out v)) return v ?? "";
            // Legacy/migration: older settings.xml only had the
            // single EncryptedAuth for LastServer.
            if (kind == LastServer) return EncryptedAuth ?? "";
            return "";
        }

        /// <summary>Set (or clear, when encrypted is empty) the credential for
        /// one specific server.</summary>
        public void SetEncryptedAuth(ServerKind kind, string encrypted)
        {
            // Null and empty both clear; the legacy field is only updated when kind is LastServer,
            // so other servers never touch it.
            if (string.IsNullOrEmpty(encrypted)) AuthByServer.Remove(kind);
            else AuthByServer[kind] = encrypted;
            if (kind == LastServer) EncryptedAuth = encrypted ?? "";
        }

        public void Save()
        {
            try
            {
                if (!Directory.Exists(ConfigDirectory)) Directory.CreateDirectory(ConfigDirectory);
                List<object> attrs = new List<object>
                {
                    new XAttribute("packagerPath", PackagerPath ?? ""),
                    new XAttribute("lastServer", LastServer.ToString()),
                    new XAttribute("lastEmail", LastEmail ?? ""),
                    new XAttribute("language", Language.ToString()),
                    new XAttribute("encryptedAuth", GetEncryptedAuth(LastServer)),
                    new XAttribute("outputFolder", OutputFolder ?? ""),
                    new XAttribute("serviceEndpoint", ServiceEndpoint ?? ""),
                    new XAttribute("concurrency", Concurrency.ToString())
                };
                // Persist every saved per-server credential so switching
                // servers keeps both logins.
                foreach (KeyValuePair<ServerKind, string> kv in AuthByServer)
                {
                    // Empty values are skipped so that Load never sees empty auth elements.
                    if (!string.IsNullOrEmpty(kv.Value))
                        attrs.Add(new XElement("auth", new XAttribute("server", kv.Key.ToString()), kv.Value));
                }
                // The list mixes attributes and child elements; XElement sorts each into place.
                XElement root = new XElement("settings", attrs.ToArray());
                XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root);
                // Overwrites the whole file each time, so any other content is lost.
                doc.Save(ConfigFilePath);
            }
            catch
            {
                // Persistence is best-effort; a failed save must never block the UI.
            }
        }

        private static string Attr(XElement root, string name, string fallback)
        {
            XAttribute a = root.Attribute(name);
            return a == null ? fallback : a.Value;
        }

        private static T ParseEnum<T>(string value, T fallback) where T : struct
        {
            if (string.IsNullOrEmpty(value)) return fallback;
            try
            {
                return (T)Enum.Parse(typeof(T), value, true);
            }
            catch
            {
                return fallback;
            }
        }

        private static int ParseInt(string value, int fallback)
        {
            int parsed;
            if (int.TryParse((value ?? "").Trim(), out parsed)) return parsed;
            return fallback;
        }
    }
}
