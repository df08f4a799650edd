/*
 * Fetches the update message from the address in PP_UPDATE_URL and provides helpers for the
 * download: an https-only URL check, a WebClient set up for TLS 1.2, UTF-8 and a versioned
 * User-Agent that Mailen also uses, and a file's SHA-256 as lowercase hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Projectplanner {
    // Updates: het updatebericht ophalen en de download controleren.
    static class Bijwerken {
        // Het updatebericht als er een nieuwere versie is, anders "".
        public static string Haal() {
            string adres = Environment.GetEnvironmentVariable("PP_UPDATE_URL");
            if (string.IsNullOrEmpty(adres)) throw new InvalidOperationException("er is geen adres voor updates ingesteld.");
            string tekst;
            using (WebClient wc = Downloader()) tekst = wc.DownloadString(adres);
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(tekst);
            // The message must hold a field v that parses as a Version; v "1.1.0" against product
            // version "1.0.3" returns the whole text, an equal or lower v returns "".
            return new Version(Convert.ToString(d["v"])) > new Version(Application.ProductVersion) ? tekst : "";
        }

        public static bool UrlToegestaan(string url) {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps;
        }

        public static WebClient Downloader() {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var wc = new WebClient { Encoding = Encoding.UTF8 };
            wc.Headers[HttpRequestHeader.UserAgent] = "Projectplanner/" + Application.ProductVersion;
            return wc;
        }

        public static string Sha256(string pad) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(pad))
                return string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2")));
        }
    }
}
