/*
 * DrmXService is the client side of the DRM-X web service: it sends each SOAP call through a new
 * SoapClient and turns the replies into plain results. Login returns a numeric code, and profile
 * listing parses a delimited string into LicenseProfile items. GetPackagerEncryptedParams fetches
 * the packager parameter for one profile and caches it per profile id for later requests.
 * Exceptions thrown by SoapClient.Invoke are not caught here and reach the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DRM_X5Client
{
    public class LicenseProfile
    {
        public string ProfileId { get; set; } = "";

        public string ProfileName { get; set; } = "";

        /// <summary>
        /// Display text is the name when present, else the id, so a profile parsed from "56" shows
        /// as "56".
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(ProfileName))
            {
                return ProfileName;
            }

            return ProfileId;
        }
    }

    /// <summary>
    /// On failure Success is false and Message holds the server's status text or a fallback
    /// sentence; on a cache hit Message is "cached".
    /// </summary>
    public class EncryptedParamsResult
    {
        public bool Success { get; set; }

        public string ProfileEncryptedParam { get; set; } = "";

        public string Message { get; set; } = "";
    }

    public class DrmXService
    {
        readonly string _endpoint;
        /// <summary>
        /// Keyed by profile id only, not by email or auth code, so an entry stays in use across
        /// credentials until ClearCache. The concurrent dictionary lets several callers read and
        /// add entries without a lock.
        /// </summary>
        readonly ConcurrentDictionary<string, string> _profileCache
            = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// A non-blank endpoint (AppConfig.ServiceEndpoint) replaces the server's own address.
        /// </summary>
        public DrmXService(ServerKind server, string endpoint = "")
        {
            // A blank or whitespace endpoint falls back to the server's own address; a given
            // endpoint is trimmed.
            _endpoint = string.IsNullOrWhiteSpace(endpoint) ? ServerHelper.ToEndpoint(server) : endpoint.Trim();
        }

        public string Endpoint
        {
            get { return _endpoint; }
        }

        SoapClient NewClient()
        {
            // Creating a new client for each call means no connection state is shared between
            // requests.
            return new SoapClient(_endpoint);
        }

        public int WebServiceLogin(string adminEmail, string authStr)
        {
            var values = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("AdminEmail", adminEmail),
                new KeyValuePair<string, string>("WebServiceAuthStr", authStr)
            };

            var doc = NewClient().Invoke("WebServiceLogin", values);
            var result = SoapClient.ChildValue(doc, "WebServiceLoginResult");
            // When the named result element is empty, the value of the whole reply is used
            // instead.
            if (string.IsNullOrWhiteSpace(result))
            {
                result = doc.Value;
            }

            int code;
            // A reply that does not parse as an integer becomes 0, so 0 covers both that case and
            // a server that answers 0.
            if (!int.TryParse((result ?? "").Trim(), out code))
            {
                return 0;
            }

            return code;
        }

        public List<LicenseProfile> ListLicenseProfiles(string adminEmail, string authStr, int groupId)
        {
            var values = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("AdminEmail", adminEmail),
                new KeyValuePair<string, string>("WebServiceAuthStr", authStr),
                new KeyValuePair<string, string>("GroupID", groupId.ToString())
            };

            var doc = NewClient().Invoke("ListLicenseProfilesAsString", values);
            var result = SoapClient.ChildValue(doc, "ListLicenseProfilesAsStringResult");
            if (string.IsNullOrWhiteSpace(result))
            {
                result = doc.Value;
            }

            return ParseProfileList(result);
        }

        /// <summary>
        /// Entries are split on ";;" and each has the form "id||name". Input "12||Basic;;
        /// 34||Trial||x ;;56;;||Orphan" gives (12, Basic); (34, "Trial||x"), since only the first
        /// "||" splits; and (56) with an empty name. The last entry is dropped because its id is
        /// empty. Null or whitespace input gives an empty list.
        /// </summary>
        public static List<LicenseProfile> ParseProfileList(string raw)
        {
            var list = new List<LicenseProfile>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return list;
            }

            var entries = raw.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in entries)
            {
                var trimmed = entry.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                var idRaw = trimmed;
                var name = "";

                var sep = trimmed.IndexOf("||", StringComparison.Ordinal);
                if (sep >= 0)
                {
                    idRaw = trimmed.Substring(0, sep).Trim();
                    name = trimmed.Substring(sep + 2).Trim();
                }

                if (idRaw.Length == 0)
                {
                    continue;
                }

                var sep2 = idRaw.IndexOf("||", StringComparison.Ordinal);
                if (sep2 >= 0)
                {
                    idRaw = idRaw.Substring(0, sep2).Trim();
                }

                list.Add(new LicenseProfile
                {
                    ProfileId = idRaw,
                    ProfileName = name
                });
            }

            return list;
        }

        public EncryptedParamsResult GetPackagerEncryptedParams(string adminEmail, string authStr, string profileId)
        {
            var result = new EncryptedParamsResult();

            string cached;
            // Only a non-empty cached value counts as a hit, and the server is not called then. A
            // null profileId makes the dictionary throw ArgumentNullException.
            if (_profileCache.TryGetValue(profileId, out cached) && !string.IsNullOrEmpty(cached))
            {
                result.Success = true;
                result.ProfileEncryptedParam = cached;
                result.Message = "cached";
                return result;
            }

            // The remaining parameters are sent empty; the value comes back in the reply's
            // ProfileEncryptedParam element.
            var values = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("AdminEmail", adminEmail),
                new KeyValuePair<string, string>("WebServiceAuthStr", authStr),
                new KeyValuePair<string, string>("ProfileID", profileId),
                new KeyValuePair<string, string>("Input", ""),
                new KeyValuePair<string, string>("Output", ""),
                new KeyValuePair<string, string>("ProfileEncryptedParam", ""),
                new KeyValuePair<string, string>("enc_Input", ""),
                new KeyValuePair<string, string>("enc_Output", "")
            };

            var doc = NewClient().Invoke("GetPackagerEncryptedParams", values);

            var statusText = SoapClient.ChildValue(doc, "GetPackagerEncryptedParamsResult");
            var encParam = SoapClient.ChildValue(doc, "ProfileEncryptedParam");

            result.Message = statusText ?? "";

            // A missing parameter means failure. Failures are not cached, so the next call for
            // that profile asks the server again.
            if (string.IsNullOrWhiteSpace(encParam))
            {
                result.Success = false;
                if (string.IsNullOrWhiteSpace(result.Message))
                {
                    result.Message = "The server did not return ProfileEncryptedParam.";
                }

                return result;
            }

            result.Success = true;
            result.ProfileEncryptedParam = encParam.Trim();

            // The trimmed value is stored, so later hits return exactly what this call returned.
            _profileCache[profileId] = result.ProfileEncryptedParam;

            return result;
        }

        public void ClearCache()
        {
            // Empties the parameter cache; afterwards the next request for each profile goes to
            // the server.
            _profileCache.Clear();
        }
    }
}
