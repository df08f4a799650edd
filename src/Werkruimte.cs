/*
 * Keeps a workspace in a folder shared by a sync service: werkruimte.json names it, each
 * installation appends its changes as lines to its own berichten/<client>.jsonl, and LeesNieuw
 * reads the other clients' files from byte positions kept per file name in a dictionary the caller
 * holds between calls. A snapshot file stores data with those positions, so LeesMomentopname
 * refills the dictionary and later reads pick up only lines added after it. Dienst guesses from a
 * path which sync service holds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Projectplanner {
    // De werkruimte zoals die in de gedeelde map staat.
    public class Werkruimte {
        public string Id { get; set; }
        public string Naam { get; set; }
        public string Aangemaakt { get; set; }          // "yyyy-MM-dd"
    }

    // De gedeelde map: elke installatie schrijft zijn eigen berichtenbestand en leest dat van de anderen.
    static class Gedeeld {
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        internal const string WerkruimteBestand = "werkruimte.json", MomentBestand = "momentopname.json", BerichtenMap = "berichten";

        public static Werkruimte LeesWerkruimte(string map) {
            try {
                string pad = Path.Combine(map, WerkruimteBestand);
                if (!File.Exists(pad)) return null;
                Werkruimte w = new JavaScriptSerializer().Deserialize<Werkruimte>(File.ReadAllText(pad, Encoding.UTF8));
                // A file without an Id counts as no workspace, and so does any read or parse
                // error: both give null.
                return w == null || string.IsNullOrEmpty(w.Id) ? null : w;
            } catch { return null; }
        }

        public static Werkruimte MaakWerkruimte(string pad, string naam) {
            var w = new Werkruimte { Id = Guid.NewGuid().ToString(), Naam = naam, Aangemaakt = DateTime.Today.ToString("yyyy-MM-dd") };
            File.WriteAllText(Path.Combine(pad, WerkruimteBestand), new JavaScriptSerializer().Serialize(w), Utf8);
            return w;
        }

        // Eén bestand per client, zodat twee pc's nooit hetzelfde bestand via de synchronisatie schrijven.
        public static void Voegtoe(string map, string client, string regels) {
            // Trailing newlines are cut and one added back, so "a\nb\n\n" is written as "a\nb\n";
            // null or empty regels writes nothing.
            string blok = (regels ?? "").TrimEnd('\n');
            if (blok.Length == 0) return;
            // De werkruimtemap zelf wordt nooit gemaakt: is die weg, dan gaat het blok in de wachtrij.
            if (!Directory.Exists(map)) throw new DirectoryNotFoundException("De gedeelde map is niet bereikbaar: " + map);
            string berichten = Path.Combine(map, BerichtenMap);
            Directory.CreateDirectory(berichten);
            File.AppendAllText(Path.Combine(berichten, client + ".jsonl"), blok + "\n", Utf8);
        }

        // Leest de nieuwe, volledige regels van de andere clients vanaf de bewaarde posities.
        public static string LeesNieuw(string map, string eigen, Dictionary<string, long> posities) {
            string berichten = Path.Combine(map, BerichtenMap);
            if (!Directory.Exists(berichten)) return "";
            var sb = new StringBuilder();
            // Ordinal order makes the combined text come out in the same file order on every pc.
            foreach (string pad in Directory.GetFiles(berichten, "*.jsonl").OrderBy(p => p, StringComparer.Ordinal)) {
                string naam = Path.GetFileName(pad);
                if (eigen != null && naam == eigen + ".jsonl") continue;
                long van;
                posities.TryGetValue(naam, out van);
                byte[] nieuw;
                // Shared read, write and delete access so a client appending or the sync service
                // replacing the file is not blocked by this read.
                using (var fs = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    if (fs.Length <= van) continue;
                    fs.Position = van;
                    nieuw = new byte[fs.Length - van];
                    int gelezen = 0, n;
                    while (gelezen < nieuw.Length && (n = fs.Read(nieuw, gelezen, nieuw.Length - gelezen)) > 0) gelezen += n;
                }
                // Een laatste regel zonder regeleinde wordt nog gesynchroniseerd: die blijft voor de volgende keer.
                int einde = Array.LastIndexOf(nieuw, (byte)'\n');
                if (einde < 0) continue;
                // Only complete lines are consumed: with van 100 and 50 new bytes whose last \n is
                // at index 39, the position becomes 140 and bytes 140 to 149 are read again next
                // time.
                posities[naam] = van + einde + 1;
                if (sb.Length > 0) sb.Append('\n');
                // The text stops before the final \n, and blocks from different files are joined
                // by one \n; nothing new anywhere gives "".
                sb.Append(Utf8.GetString(nieuw, 0, einde));
            }
            return sb.ToString();
        }

        static JavaScriptSerializer Groot() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        // Eerst naar een tijdelijk bestand, dan over het oude heen: niemand leest een halve momentopname.
        public static void SchrijfMomentopname(string map, string client, string data, Dictionary<string, long> posities) {
            // The positions saved with the data say up to where each message file is already
            // included, so a reader that loads this snapshot continues from there.
            string tekst = Groot().Serialize(new Dictionary<string, object> {
                { "door", client }, { "tijd", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "posities", posities }, { "data", data } });
            // The temporary name includes the client so two pcs writing a snapshot at the same
            // time use different files.
            string pad = Path.Combine(map, MomentBestand), tijdelijk = pad + "." + client + ".tmp";
            File.WriteAllText(tijdelijk, tekst, Utf8);
            if (File.Exists(pad)) File.Replace(tijdelijk, pad, null);
            else File.Move(tijdelijk, pad);
        }

        public static string LeesMomentopname(string map, Dictionary<string, long> posities) {
            // The positions are cleared even when there is no snapshot, which makes LeesNieuw read
            // every file from the start.
            posities.Clear();
            string pad = Path.Combine(map, MomentBestand);
            if (!File.Exists(pad)) return null;
            var d = Groot().Deserialize<Dictionary<string, object>>(File.ReadAllText(pad, Encoding.UTF8));
            // Convert.ToInt64 because JavaScriptSerializer returns numbers as int, long or decimal
            // depending on size; a snapshot without posities or data throws here.
            foreach (var p in (Dictionary<string, object>)d["posities"]) posities[p.Key] = Convert.ToInt64(p.Value);
            return (string)d["data"];
        }

        public static bool Schrijfbaar(string map) {
            try {
                string pad = Path.Combine(map, ".schrijftest-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(pad, "");
                File.Delete(pad);
                return true;
            } catch { return false; }
        }

        // De synchronisatiedienst waarin het pad ligt, of null.
        public static string Dienst(string pad) {
            if (string.IsNullOrEmpty(pad)) return null;
            string p = pad.Replace('\\', '/').TrimEnd('/');
            foreach (string naam in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" }) {
                // Matches the folders in the OneDrive environment variables case-insensitively, as
                // the folder itself or below it; the appended / keeps a sibling such as OneDrive2
                // from matching.
                string od = (Environment.GetEnvironmentVariable(naam) ?? "").Replace('\\', '/').TrimEnd('/');
                if (od.Length > 0 && (p.Equals(od, StringComparison.OrdinalIgnoreCase) || p.StartsWith(od + "/", StringComparison.OrdinalIgnoreCase))) return "OneDrive";
            }
            string ouder = "";
            foreach (string deel in p.Split('/')) {
                string d = deel.ToLowerInvariant();
                if (d == "onedrive" || d.StartsWith("onedrive - ")) return "OneDrive";
                // SharePoint-bibliotheken komen in de map "<Org>" naast "OneDrive - <Org>".
                if (d.Length > 0 && ouder.Length > 0 && Directory.Exists(ouder + "OneDrive - " + deel)) return "SharePoint";
                if (d == "dropbox" || d.StartsWith("dropbox (")) return "Dropbox";
                if (d == "google drive" || d == "my drive" || d == "mijn drive") return "Google Drive";
                ouder += deel + "/";
            }
            return null;
        }
    }
}
