/*
 * Tests the backup features by starting the program through Planner, sending page messages such as
 * "backup-nu", "backups?" and "backup-map", and checking the replies. It also checks the zip files
 * that appear under the workspace's "back-ups" folder and the exit codes of the headless
 * "--back-up" mode. Each test uses its own home folder from NieuweMap, so config, schedules and
 * backups never carry over between tests. Workspaces are prepared through Maak before any backup
 * message is sent.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using static Projectplanner.Tests.StartTests;
using static Projectplanner.Tests.WerkruimteTests;

namespace Projectplanner.Tests {
    public class BackUpTests {
        /// <summary>
        /// Polls lees every 100 ms, at most 100 times (about ten seconds), until the text appears.
        /// It then returns the latest reading whether or not it matched, so a timeout surfaces as a
        /// failed Contains that shows the whole output.
        /// </summary>
        static string Wachten(Func<string> lees, string tekst) {
            for (int i = 0; i < 100 && !lees().Contains(tekst); i++) System.Threading.Thread.Sleep(100);
            return lees();
        }

        [Fact]
        public void Backup_nu_maakt_een_zip_van_de_werkruimte_en_zet_hem_in_de_lijst() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team");
            using (var p = new Planner(home, "--sta-elke-map-toe")) {
                Maak(p, map, "{\"a\":1}");
                // Consumes the backups list that arrives after the workspace is set up, so the
                // next Wacht cannot pick up that earlier message.
                p.Wacht("backups:");
                p.Stuur("backup-nu");
                // The info reply carries only the zip's file name after the prefix, and that name
                // is resolved inside the back-ups folder.
                string naam = p.Wacht("info:Back-up gemaakt: ");
                // Every entry whose name contains a slash is folded into "berichten/". After
                // sorting, the archive must therefore hold exactly two entries: one inside a
                // folder, plus werkruimte.json at the root.
                using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(map, "back-ups", naam)))
                    Assert.Equal(new[] { "berichten/", "werkruimte.json" }, zip.Entries.Select(e => e.FullName.Contains("/") ? "berichten/" : e.FullName).OrderBy(n => n));
                p.Stuur("backups?");
                // The name is JSON-serialized so it matches the escaped form it has inside the
                // backups list.
                Assert.Contains("\"naam\":" + Json.Serialize(naam), p.Wacht("backups:"));
            }
            // A fresh home has no workspace, so the list is empty and backup-nu is refused with a
            // message rather than failing silently.
            using (var p = new Planner()) {
                p.Stuur("backups?");
                Assert.Equal("[]", p.Wacht("backups:"));
                p.Stuur("backup-nu");
                Assert.Equal("Er is geen gedeelde map geopend; er kan geen back-up worden gemaakt.", p.Wacht("info:"));
            }
        }

        [Fact]
        public void Automatische_backup_eenmaal_per_dag() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team");
            using (var p = new Planner(home, "--sta-elke-map-toe")) {
                Maak(p, map, "{\"a\":1}");
                // Opening the workspace alone already produces a backup named after today's date
                // followed by a space, as in the "date client.zip" form checked in the nightly
                // test.
                Assert.Contains(DateTime.Today.ToString("yyyy-MM-dd") + " ", p.Wacht("backups:"));
                // A second klaar brings another backups list, yet the folder still holds one file,
                // so no second backup is made on the same day.
                p.Stuur("klaar");
                p.Wacht("backups:");
                Assert.Single(Directory.GetFiles(Path.Combine(map, "back-ups")));
            }
        }

        [Fact]
        public void Backup_map_opent_de_map_in_verkenner() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team");
            using (var p = new Planner(home, "--profiel a --sta-elke-map-toe")) {
                Maak(p, map, "");
                p.Stuur("backup-map");
                // The explorer call is observed on the program's standard error, which must name
                // explorer.exe together with the back-ups path.
                Assert.Contains("explorer.exe " + Path.Combine(map, "back-ups"), Wachten(() => p.Fouten, "explorer"));
            }
        }

        /// <summary>
        /// Runs the program headless with "--back-up", requires it to exit within 30 seconds and
        /// returns its exit code for comparison.
        /// </summary>
        static int Nacht(string home) {
            using (var p = Planner.Start(home, "--back-up")) { Assert.True(p.WaitForExit(30000)); return p.ExitCode; }
        }

        [Fact]
        public void Nachtelijke_backup_geeft_de_juiste_afsluitcode() {
            string home = Planner.NieuweMap(), app = Path.Combine(home, ".config", "Projectplanner"), map = Path.Combine(home, "Team");
            // With no config at all the exit code is 1.
            Assert.Equal(1, Nacht(home));
            Directory.CreateDirectory(map);
            Gedeeld.MaakWerkruimte(map, "Team");
            // Writes config.json by hand; the Client value "pc1" becomes part of the zip name.
            File.WriteAllText(Path.Combine(app, "config.json"), "{\"Map\":" + Json.Serialize(map) + ",\"Client\":\"pc1\"}");
            Assert.Equal(0, Nacht(home));
            // A second run on the same day still exits with 0, but the log's last line says
            // today's backup already existed.
            Assert.Equal(0, Nacht(home));
            string log = File.ReadAllText(Path.Combine(app, "backup.log"));
            // The zip name is today's date, a space and the client, for example "yyyy-MM-dd
            // pc1.zip".
            Assert.Contains("Back-up gemaakt: " + Path.Combine(map, "back-ups", DateTime.Today.ToString("yyyy-MM-dd") + " pc1.zip"), log);
            Assert.EndsWith("Back-up van vandaag bestond al." + Environment.NewLine, log);
            File.WriteAllText(Path.Combine(app, "config.json"), "geen json");
            // A config.json that is not JSON gives exit code 2.
            Assert.Equal(2, Nacht(home));
        }

        [Fact]
        public void Geplande_taak_alleen_bij_het_hoofdprofiel() {
            string home = Planner.NieuweMap();
            using (var p = new Planner(home)) {
                // With the main profile, the creation of a scheduled task that runs the exe with
                // "--back-up" shows up on standard error.
                string regel = Wachten(() => p.Fouten, "schtasks");
                Assert.Contains("schtasks /Create", regel);
                Assert.Contains("Projectplanner.exe\" --back-up", regel);
            }
            using (var p = new Planner(home, "--profiel b")) {
                p.Stuur("klaar");
                p.Wacht("init:");
                // Waits two seconds after init so that a late schtasks call would still be caught
                // before asserting its absence for profile b.
                System.Threading.Thread.Sleep(2000);
                Assert.DoesNotContain("schtasks", p.Fouten);
            }
        }
    }
}
