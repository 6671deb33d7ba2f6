// Stand-in for the license web service (SOAP 1.1) that the client reaches through DrmXService and
// SoapClient. It answers WebServiceLogin, ListLicenseProfilesAsString and GetPackagerEncryptedParams
// from accounts.txt beside it, on http://127.0.0.1:PORT/. Start: LicenseService.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace LicenseService
{
    class Account
    {
        public string Id = "";
        public string Email = "";
        public string AuthCode = "";
        public List<KeyValuePair<string, string>> Profiles = new List<KeyValuePair<string, string>>();
    }

    public sealed class LicenseServer : IDisposable
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Service = "http://tempuri.org/ASPNET.StarterKit.Commerce/CalvefenLicenseService";

        readonly List<Account> _accounts;
        readonly HttpListener _listener = new HttpListener();

        public LicenseServer(int port, string accountsFile)
        {
            _accounts = LoadAccounts(accountsFile);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        static List<Account> LoadAccounts(string path)
        {
            var accounts = new List<Account>();
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                var fields = line.Split('|');
                var account = new Account { Id = fields[0].Trim(), Email = fields[1].Trim(), AuthCode = fields[2].Trim() };
                foreach (var profile in fields[3].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = profile.Split(new[] { '=' }, 2);
                    account.Profiles.Add(new KeyValuePair<string, string>(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : ""));
                }
                accounts.Add(account);
            }
            return accounts;
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Send(context, 500, Fault("soap:Server", ex.Message));
                }
            }
        }

        void Handle(HttpListenerContext context)
        {
            XDocument request;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                request = XDocument.Parse(reader.ReadToEnd());
            }
            XElement call = request.Descendants(Soap + "Body").Elements().First();
            Func<string, string> arg = name => (string)call.Elements().FirstOrDefault(e => e.Name.LocalName == name) ?? "";
            string method = call.Name.LocalName;
            Account account = _accounts.FirstOrDefault(a =>
                string.Equals(a.Email, arg("AdminEmail").Trim(), StringComparison.OrdinalIgnoreCase)
                && a.AuthCode == arg("WebServiceAuthStr"));

            switch (method)
            {
                case "WebServiceLogin":
                    Send(context, 200, Response(method, new XElement(Service + "WebServiceLoginResult", account == null ? "0" : account.Id)));
                    break;
                case "ListLicenseProfilesAsString":
                    if (account == null)
                    {
                        Send(context, 500, Fault("soap:Client", "Incorrect admin email or Web Service auth code."));
                        break;
                    }
                    string list = string.Join(";;", account.Profiles.Select(p => p.Key + "||" + p.Value));
                    Send(context, 200, Response(method, new XElement(Service + "ListLicenseProfilesAsStringResult", list)));
                    break;
                case "GetPackagerEncryptedParams":
                    string profileId = arg("ProfileID").Trim();
                    if (account == null)
                        Send(context, 200, Response(method, new XElement(Service + "GetPackagerEncryptedParamsResult", "Incorrect admin email or Web Service auth code.")));
                    else if (!account.Profiles.Any(p => p.Key == profileId))
                        Send(context, 200, Response(method, new XElement(Service + "GetPackagerEncryptedParamsResult", "License profile " + profileId + " does not belong to this account.")));
                    else
                        Send(context, 200, Response(method,
                            new XElement(Service + "GetPackagerEncryptedParamsResult", "OK"),
                            new XElement(Service + "ProfileEncryptedParam", EncryptedParam(account, profileId))));
                    break;
                default:
                    Send(context, 500, Fault("soap:Client", "Unknown method " + method + "."));
                    break;
            }
        }

        static string EncryptedParam(Account account, string profileId)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(account.Id + "|" + account.Email.ToLowerInvariant() + "|" + profileId)));
            }
        }

        static XElement Response(string method, params XElement[] values)
        {
            return Envelope(new XElement(Service + (method + "Response"), values));
        }

        static XElement Fault(string code, string message)
        {
            return Envelope(new XElement(Soap + "Fault", new XElement("faultcode", code), new XElement("faultstring", message)));
        }

        static XElement Envelope(XElement content)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", content));
        }

        static void Send(HttpListenerContext context, int status, XElement envelope)
        {
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: LicenseService PORT");
                return 2;
            }
            new LicenseServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"));
            Console.WriteLine("License web service stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
