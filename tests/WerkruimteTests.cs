/*
 * Integration tests that start the app through the Planner helper, each with its own temporary
 * home and with profile flags and environment settings. Each test sends text commands with Stuur
 * and waits for prefixed replies with Wacht or Komt. Most tests create a shared workspace folder
 * with Maak, then check the init reply, config.json, werkruimte.json and this client's message
 * file. Two Planner instances with different profiles in one home act as two PCs sharing the same
 * folder. The last tests call Gedeeld directly to check incremental reading and the recognition of
 * sync-service folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using static Projectplanner.Tests.StartTests;

namespace Projectplanner.Tests {
    public class WerkruimteTests {
        /// <summary>
        /// Sends a maak command: a JSON header on the first line, then the initial op lines after a
        /// newline. The header holds the folder (serialized, so backslashes and quotes are
        /// escaped), the name Team and the user Anna. Returns the parsed init reply from Init.
        /// </summary>
        internal static Dictionary<string, object> Maak(Planner p, string map, string regels) {
            p.Stuur("maak:{\"pad\":" + Json.Serialize(map) + ",\"naam\":\"Team\",\"ik\":\"Anna\"}\n" + regels);
            return Init(p);
        }

        /// <summary>
        /// Reads this client's own message file, berichten/&lt;Client&gt;.jsonl in the shared
        /// folder, where Client is taken from the app's config.json.
        /// </summary>
        static string Berichten(string map, Planner p) {
            return File.ReadAllText(Path.Combine(map, "berichten", (string)Lees(Path.Combine(p.AppMap, "config.json"))["Client"] + ".jsonl"));
        }

        [Fact]
        public void Maak_zet_de_werkruimte_in_de_map_met_de_eerste_regels() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team");
            using (var p = new Planner(home, "--sta-elke-map-toe")) {
                var init = Maak(p, map, "{\"a\":1}\n{\"a\":2}");
                Assert.Equal(map, init["pad"]);
                Assert.Equal("gedeelde map", init["soort"]);
                Assert.Equal("Team", init["naam"]);
                Assert.Equal("Anna", init["ik"]);
                Assert.Equal(false, init["readonly"]);
                Assert.Equal(0, init["wachtrij"]);
                Assert.Equal("{\"a\":1}\n{\"a\":2}", init["ops"]);
                // The workspace id in the init reply must equal the Id stored in werkruimte.json
                // inside the shared folder, and config.json must remember the chosen folder under
                // Map.
                Assert.Equal(init["werkruimte"], Lees(Path.Combine(map, "werkruimte.json"))["Id"]);
                Assert.Equal(map, Lees(Path.Combine(p.AppMap, "config.json"))["Map"]);
            }
        }

        [Fact]
        public void Koppel_opent_een_bestaande_werkruimte_en_weigert_een_map_zonder() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team");
            object id;
            // Profile a creates the workspace with --sta-elke-map-toe. Profile b omits that flag
            // and can still connect to the existing folder.
            using (var a = new Planner(home, "--profiel a --sta-elke-map-toe")) id = Maak(a, map, "{\"a\":1}")["werkruimte"];
            using (var b = new Planner(home, "--profiel b")) {
                b.Stuur("koppel:" + map);
                var init = Init(b);
                Assert.Equal(id, init["werkruimte"]);
                Assert.Equal("{\"a\":1}", init["ops"]);
                // Home contains no werkruimte.json, so this koppel is answered with a map: reply
                // holding ok false.
                b.Stuur("koppel:" + home);
                Assert.Contains("\"ok\":false", b.Wacht("map:"));
            }
        }

        [Fact]
        public void Opslaan_komt_bij_de_andere_pc_aan_en_nooit_bij_de_schrijver_zelf() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team");
            using (var a = new Planner(home, "--profiel a --sta-elke-map-toe"))
            using (var b = new Planner(home, "--profiel b")) {
                Maak(a, map, "{\"a\":0}");
                b.Stuur("koppel:" + map);
                Init(b);
                a.Stuur("ops:{\"a\":1}\n{\"a\":2}");
                // An empty suffix after opgeslagen means the write reached the folder. The other
                // instance receives the same lines as an ops: message.
                Assert.Equal("", a.Wacht("opgeslagen"));
                Assert.Equal("{\"a\":1}\n{\"a\":2}", b.Wacht("ops:", 10));
                b.Stuur("ops:{\"b\":1}");
                Assert.Equal("{\"b\":1}", a.Wacht("ops:", 10));
                // Komt returns null when nothing arrives in time, so this shows b gets no echo of
                // its own write.
                Assert.Null(b.Komt("ops:", 5));
            }
        }

        [Fact]
        public void Wachtrij_bewaart_regels_tot_de_map_terug_is_en_schrijft_ze_eerst() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team");
            using (var p = new Planner(home, "--sta-elke-map-toe")) {
                Maak(p, map, "{\"a\":1}");
                // Waiting for backups: lets startup work finish before the folder is moved away
                // and becomes unreachable.
                p.Wacht("backups:");
                Directory.Move(map, map + "-weg");
                p.Stuur("ops:{\"a\":2}");
                // While the folder is gone, the save is queued: the suffix is :wachtrij and the
                // status reports one waiting line with bereikbaar false.
                Assert.Equal(":wachtrij", p.Wacht("opgeslagen"));
                Assert.Equal("{\"wachtrij\":1,\"bereikbaar\":false}", p.Wacht("status:"));
                Directory.Move(map + "-weg", map);
                p.Stuur("ops:{\"a\":3}");
                Assert.Equal("", p.Wacht("opgeslagen"));
                Assert.Equal("{\"wachtrij\":0,\"bereikbaar\":true}", p.Wacht("status:", 10));
                // Once the folder is back, the next save writes the queued line before the new
                // one, so the file holds 1, 2, 3 in order, each ending in a newline.
                Assert.Equal("{\"a\":1}\n{\"a\":2}\n{\"a\":3}\n", Berichten(map, p));
            }
        }

        [Fact]
        public void Momentopname_wordt_gevraagd_bewaard_en_bij_de_volgende_start_gebruikt() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team");
            // With PP_MOMENT_DREMPEL=2, the two initial ops are enough for the app to ask
            // momentopname?. The snapshot sent back is stored.
            using (var p = new Planner(home, "--sta-elke-map-toe", "PP_MOMENT_DREMPEL=2")) {
                Maak(p, map, "{\"a\":1}\n{\"a\":2}");
                p.Wacht("momentopname?");
                p.Stuur("momentopname:{\"stand\":2}");
                p.Stuur("ops:{\"a\":3}");
                p.Wacht("opgeslagen");
            }
            // A second start without flags reuses the remembered folder. The init returns the
            // stored snapshot as basis and only the op written after it.
            using (var p = new Planner(home)) {
                p.Stuur("klaar");
                var init = Init(p);
                Assert.Equal(2, ((Dictionary<string, object>)init["basis"])["stand"]);
                Assert.Equal("{\"a\":3}", init["ops"]);
            }
        }

        [Fact]
        public void Kiesmap_geeft_een_submap_in_onedrive_en_weigert_een_gewone_map() {
            string home = Planner.NieuweMap(), od = Path.Combine(home, "Zakelijk");
            Directory.CreateDirectory(od);
            File.WriteAllText(Path.Combine(od, "iets.txt"), "x");
            // OneDrive points at a non-empty folder. The dialog is found by its title, and the
            // reply proposes a Dalvivex subfolder there with submap true.
            using (var p = new Planner(home, "", "OneDrive=" + od)) {
                p.Stuur("kiesmap");
                Planner.Dialoog("Browse For Folder");
                var map = Json.Deserialize<Dictionary<string, object>>(p.Wacht("map:"));
                Assert.Equal(true, map["ok"]);
                Assert.Equal("OneDrive", map["soort"]);
                Assert.Equal(true, map["submap"]);
                Assert.Equal(Path.Combine(od, "Dalvivex"), map["pad"]);
            }
            // Without a OneDrive setting and without --sta-elke-map-toe, the chosen folder is
            // refused.
            using (var p = new Planner(home)) {
                p.Stuur("kiesmap");
                Planner.Dialoog("Browse For Folder");
                Assert.StartsWith("{\"ok\":false", p.Wacht("map:"));
            }
        }

        [Fact]
        public void Ikben_blijft_per_werkruimte_en_anderemap_laat_de_werkruimte_los() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team");
            using (var p = new Planner(home, "--sta-elke-map-toe")) {
                string id = (string)Maak(p, map, "")["werkruimte"];
                p.Stuur("ikben:Bram");
                p.Stuur("klaar");
                Assert.Equal("Bram", Init(p)["ik"]);
                // The name chosen with ikben is stored in config.json under Ik, keyed by the
                // workspace id.
                Assert.Equal("Bram", ((Dictionary<string, object>)Lees(Path.Combine(p.AppMap, "config.json"))["Ik"])[id]);
                p.Stuur("anderemap");
                // After anderemap, the next init carries an empty pad.
                Assert.Equal("", Init(p)["pad"]);
            }
        }

        [Fact]
        public void LeesNieuw_laat_een_half_gesynchroniseerde_laatste_regel_liggen() {
            string map = Planner.NieuweMap(), bestand = Path.Combine(map, "berichten", "b.jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(bestand));
            // The last line has no newline, like a file that is still half synced.
            File.WriteAllText(bestand, "{\"x\":1}\n{\"x\":");
            var posities = new Dictionary<string, long>();
            // LeesNieuw returns only complete lines and keeps its read position in posities. The
            // second call therefore yields an empty string, and once the rest of the line is
            // appended it returns that line.
            Assert.Equal("{\"x\":1}", Gedeeld.LeesNieuw(map, "a", posities));
            Assert.Equal("", Gedeeld.LeesNieuw(map, "a", posities));
            File.AppendAllText(bestand, "2}\n");
            Assert.Equal("{\"x\":2}", Gedeeld.LeesNieuw(map, "a", posities));
        }

        /// <summary>
        /// Matching ignores case and accepts forms like "OneDrive - X", "Dropbox (X)", "Mijn Drive"
        /// and "My Drive". "Dropboxen" is not recognised.
        /// </summary>
        [Theory]
        [InlineData("/home/a/OneDrive - Firma/Planning", "OneDrive")]
        [InlineData("C:\\Users\\a\\onedrive\\Planning", "OneDrive")]
        [InlineData("/home/a/Dropbox (Firma)/Planning", "Dropbox")]
        [InlineData("/home/a/DROPBOX/Planning", "Dropbox")]
        [InlineData("G:\\Mijn Drive\\Planning", "Google Drive")]
        [InlineData("/home/a/My Drive", "Google Drive")]
        [InlineData("/home/a/Dropboxen/Planning", null)]
        public void Dienst_herkent_de_synchronisatiemappen(string pad, string dienst) {
            Assert.Equal(dienst, Gedeeld.Dienst(pad));
        }

        [Fact]
        public void Dienst_herkent_de_map_uit_OneDrive_en_sharepoint_naast_onedrive() {
            string home = Planner.NieuweMap();
            Directory.CreateDirectory(Path.Combine(home, "OneDrive - Firma"));
            // A folder named Firma next to a sibling "OneDrive - Firma" is reported as SharePoint.
            Assert.Equal("SharePoint", Gedeeld.Dienst(Path.Combine(home, "Firma", "Planning")));
            Environment.SetEnvironmentVariable("OneDriveCommercial", home + "/Werk");
            try {
                // The OneDriveCommercial path matches despite backslashes and different case.
                // Werkplaats shares only a prefix with Werk and gives null. The finally clears the
                // variable so later tests start without it.
                Assert.Equal("OneDrive", Gedeeld.Dienst(home + "\\werk\\Planning"));
                Assert.Null(Gedeeld.Dienst(home + "/Werkplaats"));
            } finally { Environment.SetEnvironmentVariable("OneDriveCommercial", null); }
        }
    }
}
