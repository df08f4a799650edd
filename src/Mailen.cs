/*
 * Sends a quote with a PDF attachment through Microsoft 365 or as a draft .eml opened in the
 * default mail program. Sign-in is an OAuth2 device-code flow: StartAanmelden gets a device code,
 * HaalToken is polled until it yields tokens, Ik reads the profile and BewaarToken stores the
 * refresh token encrypted for the current Windows user. Verstuur365 later trades that refresh
 * token for an access token, saves any new refresh token and posts the message to Graph's
 * me/sendMail. PP_M365_LOGIN and PP_M365_GRAPH can point both endpoints elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Projectplanner {
    // Mail van de offerte: via Microsoft 365 (aanmelden met een apparaatcode, versturen via Graph) of als concept.
    static class Mailen {
        const string Scope = "offline_access User.Read Mail.Send";

        static string Aanmelding { get { return Adres("PP_M365_LOGIN", "https://login.microsoftonline.com/organizations/oauth2/v2.0/"); } }
        static string Graph { get { return Adres("PP_M365_GRAPH", "https://graph.microsoft.com/v1.0/"); } }

        static string Adres(string instelling, string standaard) {
            string s = Environment.GetEnvironmentVariable(instelling);
            // Trailing slashes are cut and exactly one added, so the relative names devicecode,
            // token and me can be appended; an unset or empty variable gives the Microsoft
            // default.
            return string.IsNullOrEmpty(s) ? standaard : s.TrimEnd('/') + "/";
        }

        /// <summary>
        /// The default length limit of JavaScriptSerializer is lifted, since a message body carries
        /// the whole PDF as base64.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        // Dezelfde WebClient als voor updates (TLS 1.2, UTF-8), met het token als dat er is.
        static WebClient Client(string token) {
            WebClient wc = Bijwerken.Downloader();
            if (token != null) wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            return wc;
        }

        // Een formulier posten; ook een foutantwoord (HTTP 400) wordt als JSON gelezen.
        static Dictionary<string, object> Formulier(string url, NameValueCollection velden) {
            using (WebClient wc = Client(null)) {
                try {
                    return Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(wc.UploadValues(url, velden)));
                } catch (WebException ex) when (ex.Response != null) {
                    using (var r = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        return Json().Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                }
            }
        }

        static string Tekst(Dictionary<string, object> d, string sleutel) {
            object v;
            // A null dictionary, a missing key, a null value and an empty string all give null, so
            // callers can chain fallbacks with ??.
            return d != null && d.TryGetValue(sleutel, out v) && v != null && Convert.ToString(v) != "" ? Convert.ToString(v) : null;
        }

        static string Fout(Dictionary<string, object> d) { return Tekst(d, "error_description") ?? Tekst(d, "error") ?? "onbekende fout"; }

        public static Dictionary<string, object> StartAanmelden(string clientId) {
            // The whole response is returned so the caller can show user_code and verification_uri
            // and poll HaalToken at the given interval.
            var d = Formulier(Aanmelding + "devicecode", new NameValueCollection { { "client_id", clientId }, { "scope", Scope } });
            if (Tekst(d, "device_code") == null) throw new InvalidOperationException(Fout(d));
            return d;
        }

        // null zolang de gebruiker nog niet heeft aangemeld.
        public static Dictionary<string, object> HaalToken(string clientId, string deviceCode) {
            var d = Formulier(Aanmelding + "token", new NameValueCollection {
                { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" }, { "client_id", clientId }, { "device_code", deviceCode } });
            if (Tekst(d, "access_token") != null) return d;
            string fout = Tekst(d, "error");
            // authorization_pending and slow_down mean the user has not finished, so the caller
            // keeps polling; any other error, such as an expired code, throws.
            if (fout == "authorization_pending" || fout == "slow_down") return null;
            throw new InvalidOperationException(Fout(d));
        }

        public static Dictionary<string, object> Ik(string accessToken) {
            using (WebClient wc = Client(accessToken)) return Json().Deserialize<Dictionary<string, object>>(wc.DownloadString(Graph + "me"));
        }

        /// <summary>
        /// Falls back to userPrincipalName when mail is empty, and to "" when both are missing.
        /// </summary>
        public static string MailUit(Dictionary<string, object> ik) { return Tekst(ik, "mail") ?? Tekst(ik, "userPrincipalName") ?? ""; }

        public static string NaamUit(Dictionary<string, object> ik) { return Tekst(ik, "displayName") ?? ""; }

        static string TokenBestand(string basis) { return Path.Combine(basis, "m365.dat"); }

        // Alleen voor de huidige Windows-gebruiker leesbaar.
        public static void BewaarToken(string basis, string clientId, string refreshToken, string email, string naam) {
            string tekst = Json().Serialize(new Dictionary<string, string> { { "client_id", clientId }, { "refresh_token", refreshToken }, { "email", email }, { "naam", naam } });
            Directory.CreateDirectory(basis);
            // DPAPI with CurrentUser scope: only the same Windows account can decrypt the file, so
            // for another account LeesToken returns null.
            File.WriteAllBytes(TokenBestand(basis), ProtectedData.Protect(Encoding.UTF8.GetBytes(tekst), null, DataProtectionScope.CurrentUser));
        }

        public static Dictionary<string, object> LeesToken(string basis) {
            try {
                string pad = TokenBestand(basis);
                if (!File.Exists(pad)) return null;
                // Every failure, whether a damaged file, another user's file or bad JSON, gives
                // null, the same as never having signed in.
                byte[] tekst = ProtectedData.Unprotect(File.ReadAllBytes(pad), null, DataProtectionScope.CurrentUser);
                return Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(tekst));
            } catch { return null; }
        }

        public static void Afmelden(string basis) { try { File.Delete(TokenBestand(basis)); } catch { } }

        public static void Verstuur365(string basis, string aan, string cc, string bcc, string onderwerp, string tekst, string pdf) {
            var bewaard = LeesToken(basis);
            if (bewaard == null) throw new InvalidOperationException("Je bent niet aangemeld bij Microsoft 365. Meld je eerst aan in de instellingen.");
            string clientId = Tekst(bewaard, "client_id");
            // Each send first trades the stored refresh token for a fresh access token, so no
            // access token is ever stored.
            var token = Formulier(Aanmelding + "token", new NameValueCollection {
                { "grant_type", "refresh_token" }, { "client_id", clientId }, { "refresh_token", Tekst(bewaard, "refresh_token") }, { "scope", Scope } });
            if (Tekst(token, "access_token") == null) throw new InvalidOperationException("De aanmelding bij Microsoft 365 is verlopen: " + Fout(token) + " Meld je opnieuw aan.");
            // If the answer carries a new refresh token it replaces the stored one, keeping email
            // and name, so the next send uses the newest.
            if (Tekst(token, "refresh_token") != null) BewaarToken(basis, clientId, Tekst(token, "refresh_token"), Tekst(bewaard, "email"), Tekst(bewaard, "naam"));

            var bijlage = new Dictionary<string, object> {
                { "@odata.type", "#microsoft.graph.fileAttachment" }, { "name", Path.GetFileName(pdf) },
                { "contentType", "application/pdf" }, { "contentBytes", Convert.ToBase64String(File.ReadAllBytes(pdf)) } };
            var bericht = new Dictionary<string, object> {
                { "subject", onderwerp }, { "body", new Dictionary<string, object> { { "contentType", "Text" }, { "content", tekst } } },
                { "toRecipients", Ontvangers(aan) }, { "ccRecipients", Ontvangers(cc) }, { "bccRecipients", Ontvangers(bcc) },
                { "attachments", new object[] { bijlage } } };
            using (WebClient wc = Client(Tekst(token, "access_token"))) {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                // saveToSentItems keeps a copy in the sender's Sent Items; an HTTP failure becomes
                // an InvalidOperationException carrying only the WebException message.
                try { wc.UploadString(Graph + "me/sendMail", Json().Serialize(new Dictionary<string, object> { { "message", bericht }, { "saveToSentItems", true } })); }
                catch (WebException ex) { throw new InvalidOperationException("Versturen via Microsoft 365 is mislukt: " + ex.Message); }
            }
        }

        static object[] Ontvangers(string lijst) {
            // Addresses may be separated by semicolons or commas; parts are trimmed and empty ones
            // dropped, so "a; b," gives two recipients and null or "" an empty array.
            return (lijst ?? "").Split(';', ',').Select(a => a.Trim()).Where(a => a.Length > 0)
                .Select(a => (object)new Dictionary<string, object> { { "emailAddress", new Dictionary<string, object> { { "address", a } } } }).ToArray();
        }

        // Een conceptbericht (.eml) met de PDF als bijlage, geopend in het standaard mailprogramma.
        public static string OpenConcept(string aan, string cc, string bcc, string onderwerp, string tekst, string pdf, string tijdelijk) {
            // A random boundary makes it unlikely that the body text contains the separator line.
            string grens = "----=_" + Guid.NewGuid().ToString("N");
            var sb = new StringBuilder();
            sb.Append("To: ").Append(aan).Append("\r\n");
            if (cc != "") sb.Append("Cc: ").Append(cc).Append("\r\n");
            if (bcc != "") sb.Append("Bcc: ").Append(bcc).Append("\r\n");
            sb.Append("Subject: ").Append(Kop(onderwerp)).Append("\r\n");
            // X-Unsent: 1 asks the mail program to open the file as an editable draft instead of a
            // received message.
            sb.Append("X-Unsent: 1\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"").Append(grens).Append("\"\r\n\r\n");
            sb.Append("--").Append(grens).Append("\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n");
            // Line endings are first made \n and then \r\n, so text with mixed endings never gets
            // \r\r\n.
            sb.Append(tekst.Replace("\r\n", "\n").Replace("\n", "\r\n")).Append("\r\n\r\n");
            sb.Append("--").Append(grens).Append("\r\nContent-Type: application/pdf; name=\"").Append(Kop(Path.GetFileName(pdf))).Append("\"\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"").Append(Kop(Path.GetFileName(pdf))).Append("\"\r\n\r\n");
            // InsertLineBreaks wraps the base64 at 76 characters as MIME expects; the boundary
            // with trailing -- closes the message.
            sb.Append(Convert.ToBase64String(File.ReadAllBytes(pdf), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n--").Append(grens).Append("--\r\n");
            string eml = Path.Combine(tijdelijk, Path.GetFileNameWithoutExtension(pdf) + ".eml");
            File.WriteAllText(eml, sb.ToString(), new UTF8Encoding(false));
            // Process.Start on a file path opens it with the program registered for .eml;
            // "concept" marks that a draft was opened, not sent.
            Process.Start(eml);
            return "concept";
        }

        // Een kopregel met andere tekens dan ASCII wordt gecodeerd (RFC 2047).
        static string Kop(string s) { return s.All(c => c >= ' ' && c < 127) ? s : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?="; }
    }
}
