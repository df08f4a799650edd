/*
 * Makes zip back-ups of a shared workspace folder in its back-ups subfolder, lists them as JSON,
 * logs to a local file and registers a daily Windows task that starts the program with --back-up.
 * Maak builds each zip under a .tmp name and renames it only once the archive is closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Projectplanner {
    // Back-ups van de werkruimte, in de gedeelde map zodat elke pc van het team ze ziet.
    static class BackUp {
        public static string Map(string map) { return Path.Combine(map, "back-ups"); }

        // Een automatische back-up (handmatig false) vervalt als er vandaag al een is: dan null.
        public static string Maak(string map, string client, bool handmatig) {
            string doelMap = Map(map);
            Directory.CreateDirectory(doelMap);
            string vandaag = DateTime.Now.ToString("yyyy-MM-dd");
            // Any zip whose name starts with today's date counts, so a manual back-up made earlier
            // today also stops the automatic one.
            if (!handmatig && Directory.GetFiles(doelMap, vandaag + "*.zip").Length > 0) return null;
            // Manual names carry the time to the second, so several manual back-ups a day get
            // separate files; an automatic name has only the date and the client.
            string doel = Path.Combine(doelMap, DateTime.Now.ToString(handmatig ? "yyyy-MM-dd HHmmss" : "yyyy-MM-dd") + " " + client + ".zip");
            string tijdelijk = doel + ".tmp";
            // A .tmp left by an interrupted run is removed first, because ZipFile.Open in Create
            // mode fails on an existing file.
            if (File.Exists(tijdelijk)) File.Delete(tijdelijk);
            using (ZipArchive zip = ZipFile.Open(tijdelijk, ZipArchiveMode.Create)) {
                foreach (string naam in new[] { Gedeeld.WerkruimteBestand, Gedeeld.MomentBestand })
                    if (File.Exists(Path.Combine(map, naam))) zip.CreateEntryFromFile(Path.Combine(map, naam), naam);
                string berichten = Path.Combine(map, Gedeeld.BerichtenMap);
                if (Directory.Exists(berichten))
                    foreach (string pad in Directory.GetFiles(berichten)) zip.CreateEntryFromFile(pad, Gedeeld.BerichtenMap + "/" + Path.GetFileName(pad));
            }
            // Pas als de zip compleet is, krijgt hij zijn naam.
            if (File.Exists(doel)) File.Delete(doel);
            // File.Move fails if the target exists, which is why an older zip of the same name is
            // deleted just before.
            File.Move(tijdelijk, doel);
            return doel;
        }

        public static string LijstJson(string map) {
            string doelMap = Map(map);
            var lijst = new List<Dictionary<string, object>>();
            // Newest first by last write time; a missing back-up folder gives an empty JSON array.
            if (Directory.Exists(doelMap))
                foreach (FileInfo f in new DirectoryInfo(doelMap).GetFiles("*.zip").OrderByDescending(f => f.LastWriteTime))
                    lijst.Add(new Dictionary<string, object> { { "naam", f.Name }, { "grootte", f.Length }, { "datum", f.LastWriteTime.ToString("yyyy-MM-dd HH:mm") } });
            return new JavaScriptSerializer().Serialize(lijst);
        }

        public static void Log(string appMap, string regel) {
            try {
                Directory.CreateDirectory(appMap);
                File.AppendAllText(Path.Combine(appMap, "backup.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + regel + Environment.NewLine, new UTF8Encoding(false));
            } catch { }
        }

        // Geplande taak van Windows die elke dag "<exe> --back-up" start.
        public static void RegistreerTaak(string exe) {
            try {
                // /F overwrites an existing task of the same name; the exe path sits in escaped
                // quotes inside /TR so a path with spaces stays one argument.
                var info = new ProcessStartInfo("schtasks", "/Create /F /SC DAILY /ST 12:00 /TN \"Projectplanner back-up\" /TR \"\\\"" + exe + "\\\" --back-up\"") {
                    UseShellExecute = false, CreateNoWindow = true };
                using (Process p = Process.Start(info)) p.WaitForExit(30000);
            } catch { }
        }
    }
}
