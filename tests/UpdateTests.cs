using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Projectplanner.Tests {
    public class UpdateTests {
        // Mono vertrouwt het certificaat van de stand-in alleen als het in de opslag van die HOME staat.
        static string Vertrouwd(Server s) {
            string home = Planner.NieuweMap();
            // cert-sync runs with HOME pointing at the new folder, so the certificate lands in
            // that home's user store.
            var info = new ProcessStartInfo("cert-sync", "--quiet --user \"" + s.Pem + "\"") { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = home;
            // Waits up to 60 seconds, then hands back the prepared home for Planner.
            using (var p = Process.Start(info)) p.WaitForExit(60000);
            return home;
        }

        [Fact]
        public void Controle_meldt_een_nieuwere_versie_en_loopt_eenmaal_vanzelf() {
            using (var s = new Server())
            using (var p = new Planner(null, "", "PP_UPDATE_URL=" + s.Url("feed"))) {
                p.Stuur("klaar");
                // The first klaar triggers the automatic check, which reports 1.1.0.
                Assert.Contains("\"v\":\"1.1.0\"", p.Wacht("update:"));
                p.Stuur("klaar");
                p.Wacht("init:");
                // A second klaar does not repeat the check within three seconds.
                Assert.Null(p.Komt("update:", 3));
                p.Stuur("update?");
                Assert.Contains("\"v\":\"1.1.0\"", p.Wacht("update:"));
            }
            using (var s = new Server("1.0.0"))
            using (var p = new Planner(null, "", "PP_UPDATE_URL=" + s.Url("feed"))) {
                p.Stuur("update?");
                // When the feed reports the running version, the update reply is empty.
                Assert.Equal("", p.Wacht("update:"));
            }
        }

        [Fact]
        public void Installeren_downloadt_controleert_en_start_het_installatieprogramma() {
            using (var s = new Server()) {
                string home = Vertrouwd(s), app = Path.Combine(home, ".config", "Projectplanner");
                using (var p = new Planner(home, "--profiel a")) {
                    // The feed's JSON is passed unchanged as the install message.
                    p.Stuur("update-installeer:" + s.Haal("feed"));
                    p.Wacht("updatestatus:De nieuwe versie wordt gedownload… 100%", 30);
                    p.Wacht("updatestatus:Installeren…");
                    // After "Installeren…" the program must exit within 20 seconds.
                    Assert.True(p.Stopt(20));
                }
                // The installer is kept under tmp/Dalvivex-update with the version in its name.
                Assert.True(File.Exists(Path.Combine(home, "tmp", "Dalvivex-update", "Dalvivex-CRM-ERP-Setup-1.1.0.exe")));
                // Polls up to about ten seconds for the installer's log, which must show the
                // /SILENT argument.
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(app, "update-installatie.log")); i++) Thread.Sleep(100);
                Assert.Contains("/SILENT", File.ReadAllText(Path.Combine(app, "update-installatie.log")));
                using (var p = new Planner(home, "--profiel a")) {
                    p.Stuur("klaar");
                    p.Wacht("init:");
                }
                string log = File.ReadAllText(Path.Combine(app, "update.log"));
                Assert.Contains("Installatieprogramma gestart", log);
                // The restarted program still reports 1.0.0, because the installer run here does
                // not replace it.
                Assert.Contains("Programma opnieuw gestart als versie 1.0.0", log);
            }
        }

        [Fact]
        public void Installeren_weigert_een_verkeerde_controlecode_een_onveilig_adres_en_onzin() {
            using (var s = new Server()) {
                string home = Vertrouwd(s), feed = s.Haal("feed");
                // The hash is the 64 characters after the key; 10 is the length of
                // "\"sha256\":\"".
                string sha = feed.Substring(feed.IndexOf("\"sha256\":\"") + 10, 64);
                using (var p = new Planner(home)) {
                    // A zeroed hash does not match, and the downloaded file is removed.
                    p.Stuur("update-installeer:" + feed.Replace(sha, new string('0', 64)));
                    Assert.StartsWith("het gedownloade bestand klopt niet", p.Wacht("updatestatus:fout:", 30));
                    Assert.Empty(Directory.GetFiles(Path.Combine(home, "tmp", "Dalvivex-update")));
                    p.Stuur("update-installeer:" + feed.Replace("https:", "http:"));
                    Assert.Equal("het downloadadres is niet veilig.", p.Wacht("updatestatus:fout:"));
                    // A 63-character hash gets the same "address is not safe" reply as the http
                    // URL.
                    p.Stuur("update-installeer:" + feed.Replace(sha, sha.Substring(1)));
                    Assert.Equal("het downloadadres is niet veilig.", p.Wacht("updatestatus:fout:"));
                    p.Stuur("update-installeer:geen json");
                    // A message that is not JSON is reported as an unknown update message.
                    Assert.Equal("onbekend updatebericht.", p.Wacht("updatestatus:fout:"));
                }
            }
        }
    }
}
