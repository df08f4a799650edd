/*
 * Tests how files move between the page and the disk: export of page data, saving base64 bytes,
 * import, linking documents into the workspace, opening and deleting them, and mailto links. File
 * dialogs are answered through Planner.Dialoog by their window title, and replies are read as
 * prefixed messages. Document paths are checked to stay under the workspace's "documenten" folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Projectplanner.Tests.WerkruimteTests;

namespace Projectplanner.Tests {
    public class BestandenTests {
        [Fact]
        public void Export_schrijft_de_gegevens_naar_het_gekozen_bestand() {
            using (var p = new Planner()) {
                p.Stuur("export:{\"a\":1}");
                // The save dialog titled "Gegevens exporteren" is answered by typing the target
                // path.
                Planner.Dialoog("Gegevens exporteren", Path.Combine(p.Home, "uit.json"));
                // The reply names only the file, not its full path.
                Assert.Equal("Geëxporteerd naar uit.json", p.Wacht("info:"));
                Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(p.Home, "uit.json")));
            }
        }

        [Fact]
        public void Bewaar_schrijft_de_bytes_en_weigert_onzin() {
            using (var p = new Planner()) {
                // A payload that is not JSON is refused with a message, and no dialog is answered
                // for it.
                p.Stuur("bewaar:geen json");
                Assert.Equal("Het bestand kon niet worden opgeslagen.", p.Wacht("info:"));
                p.Stuur("bewaar:{\"naam\":\"lijst.csv\",\"b64\":\"" + Convert.ToBase64String(new byte[] { 97, 59, 98, 10 }) + "\"}");
                Planner.Dialoog("Bestand opslaan", Path.Combine(p.Home, "lijst.csv"));
                Assert.Equal("Opgeslagen: lijst.csv", p.Wacht("info:"));
                Assert.Equal("a;b\n", File.ReadAllText(Path.Combine(p.Home, "lijst.csv")));
            }
        }

        [Fact]
        public void Import_stuurt_de_tekst_van_het_gekozen_bestand() {
            using (var p = new Planner()) {
                File.WriteAllText(Path.Combine(p.Home, "in.json"), "{\"b\":2}");
                p.Stuur("import");
                Planner.Dialoog("Gegevens importeren", Path.Combine(p.Home, "in.json"));
                // The import reply carries the chosen file's text unchanged after the prefix.
                Assert.Equal("{\"b\":2}", p.Wacht("import:"));
            }
        }

        [Fact]
        public void Document_koppelen_kopieert_het_bestand_naar_de_werkruimte() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team"), bron = Path.Combine(home, "tekening.txt");
            File.WriteAllText(bron, "12345");
            using (var p = new Planner(home, "--sta-elke-map-toe")) {
                Maak(p, map, "");
                // Een sleutel zonder letters of cijfers opent geen dialoog: de eerste dialoog hoort bij "Z-12/a".
                p.Stuur("doc-kies:{\"rel\":\"--\"}");
                p.Stuur("doc-kies:{\"rel\":\"Z-12/a\"}");
                Planner.Dialoog("Document koppelen", bron);
                // JavaScriptSerializer turns the reply into a dictionary with rel, naam, grootte
                // and bestand, where small numbers come back as int.
                var d = StartTests.Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(p.Wacht("doc-gekozen:"));
                Assert.Equal("Z-12/a", d["rel"]);
                Assert.Equal("tekening.txt", d["naam"]);
                // grootte is the byte length of "12345".
                Assert.Equal(5, d["grootte"]);
                // The key "Z-12/a" loses its dash and slash, so the copy lands in documenten/Z12a,
                // and it is the only file there.
                string kopie = Directory.GetFiles(Path.Combine(map, "documenten", "Z12a")).Single();
                // The copy's name is prefixed with an 8-digit and a 6-digit group joined by a
                // dash, then a space, for example "20240101-120000 tekening.txt".
                Assert.Matches(@"^\d{8}-\d{6} tekening\.txt$", Path.GetFileName(kopie));
                // bestand is the folder and file name relative to documenten, joined with a
                // forward slash.
                Assert.Equal("Z12a/" + Path.GetFileName(kopie), d["bestand"]);
            }
        }

        [Fact]
        public void Document_openen_en_verwijderen_blijft_binnen_de_documentenmap() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "Team"), doc = Path.Combine(map, "documenten", "Z12a", "a.txt");
            using (var p = new Planner(home, "--sta-elke-map-toe")) {
                Maak(p, map, "");
                Directory.CreateDirectory(Path.GetDirectoryName(doc));
                File.WriteAllText(doc, "x");
                File.WriteAllText(Path.Combine(map, "x"), "x");
                p.Stuur("doc-open:Z12a/weg.txt");
                // A missing document gives "not found", while an existing one reaches the open
                // step, which fails in this environment and reports why.
                Assert.StartsWith("Het bestand is niet gevonden.", p.Wacht("info:"));
                p.Stuur("doc-open:Z12a/a.txt");
                Assert.StartsWith("Het document kon niet worden geopend: ", p.Wacht("info:"));
                p.Stuur("doc-weg:../x");
                p.Stuur("doc-weg:Z12a/a.txt");
                // "backups:" kan ook van de automatische back-up komen; dit antwoord volgt zeker op doc-weg.
                p.Stuur("doc-open:Z12a/a.txt");
                Assert.StartsWith("Het bestand is niet gevonden.", p.Wacht("info:"));
                // Only the document inside documenten is removed.
                Assert.False(File.Exists(doc));
                Assert.True(File.Exists(Path.Combine(map, "x")));
            }
        }

        [Fact]
        public void Mailto_gaat_alleen_met_een_echte_mailto_koppeling_naar_het_bureaublad() {
            using (var p = new Planner()) {
                // The https link produces no message at all; only the real mailto link leads to an
                // info reply.
                p.Stuur("mailto:https://example.com");
                p.Stuur("mailto:mailto:a@example.com");
                Assert.StartsWith("Het mailprogramma kon niet worden geopend: ", p.Wacht("info:"));
                // Gezien holds every message taken so far, so exactly one info message proves the
                // first link was ignored.
                Assert.Single(p.Gezien, m => m.StartsWith("info:"));
            }
        }
    }
}
