/*
 * Starts the planner either as a window or, with the back-up flag, as a run without a window whose
 * exit code reports the result. Main scans the arguments once and passes the profile and folder
 * flag to MainForm. NachtBackup reads config.json from the roaming application data folder, checks
 * the shared folder, then creates and logs the back-up.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Projectplanner
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string profiel = null;
            bool elkeMap = false;
            for (int i = 0; i < args.Length; i++)
            {
                // A trailing "--profiel" with no value is ignored; ++i skips the value so it is
                // not read as a flag.
                if (args[i] == "--profiel" && i + 1 < args.Length) profiel = args[++i];
                else if (args[i] == "--sta-elke-map-toe") elkeMap = true;
                else if (args[i] == "--back-up")
                {
                    // Returns at once, so arguments after the back-up flag are never read.
                    Environment.ExitCode = NachtBackup();
                    return;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(profiel, elkeMap));
        }

        // "Geplande taak": maakt de back-up van vandaag en stopt weer — zonder het venster van de app.
        // Ontbreken de gegevens, dan blijft het een melding in het logbestand.
        private static int NachtBackup()
        {
            string appMap = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Projectplanner");
            try
            {
                string cfgPad = Path.Combine(appMap, "config.json");
                Instellingen cfg = File.Exists(cfgPad)
                    ? new JavaScriptSerializer().Deserialize<Instellingen>(File.ReadAllText(cfgPad, System.Text.Encoding.UTF8))
                    : null;
                // Short-circuiting means the workspace is only read once the folder exists; a null
                // workspace counts as unreachable.
                if (cfg == null || string.IsNullOrEmpty(cfg.Map) || !Directory.Exists(cfg.Map) ||
                    Gedeeld.LeesWerkruimte(cfg.Map) == null)
                {
                    BackUp.Log(appMap, "Geen back-up: de gedeelde map is niet ingesteld of niet bereikbaar.");
                    return 1;
                }
                // An empty client name becomes "pc"; a null result means today's back-up already
                // existed, still exit code 0.
                string naam = BackUp.Maak(cfg.Map, string.IsNullOrEmpty(cfg.Client) ? "pc" : cfg.Client, false);
                BackUp.Log(appMap, naam == null ? "Back-up van vandaag bestond al." : "Back-up gemaakt: " + naam);
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure while reading or copying gives exit code 2, and 1 is kept for
                // missing settings.
                BackUp.Log(appMap, "Back-up mislukt: " + ex.Message);
                return 2;
            }
        }
    }

    /// <summary>
    /// Filled by JavaScriptSerializer from config.json, so the property names must match the JSON
    /// keys.
    /// </summary>
    public class Instellingen
    {
        public string Map { get; set; }
        public string Client { get; set; }
        public Dictionary<string, string> Ik { get; set; }
    }
}
