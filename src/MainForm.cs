/*
 * Hosts a local web page in a WebView2 control and acts as its bridge to the file system. The page
 * sends string messages that OnWebMessage routes to handlers, and handlers answer through Post
 * with "prefix:payload" strings. Once a folder is linked, StuurInit sends its snapshot and newer
 * lines to the page. Schrijf appends the page's changes to the folder, or to a local per-workspace
 * queue file when that fails, and a three-second timer reads lines from other clients and replays
 * the queue. The posities dictionary, guarded by slot, is shared by startup reads, background
 * timer reads and snapshot requests, while an hourly timer drives backups and update checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Projectplanner {
    /// <summary>
    /// Most fields are touched only on the UI thread; background tasks first copy werkDir and
    /// cfg.Client into locals and hand results back with BeginInvoke, which is why continuations
    /// compare their copy with werkDir before acting.
    /// </summary>
    internal class MainForm : Form {
        /// <summary>
        /// Passing false omits the byte-order mark, so config, queue, export and log files start
        /// directly with their text; reads use Encoding.UTF8, which accepts files with or without a
        /// mark.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Virtual host that OnFormLoad maps onto the app folder; the navigation filter repeats the
        /// same name as a literal https prefix.
        /// </summary>
        const string Host = "planner.local";
        readonly WebView2 web;
        /// <summary>
        /// appDir is the executable's folder and holds the "app" web files; basisDir is the roaming
        /// per-user folder shared by all profiles (logs, mail tokens); dataDir is basisDir itself
        /// or a profile subfolder and holds config.json and the queue files.
        /// </summary>
        readonly string appDir, basisDir, dataDir, cfgFile;
        /// <summary>
        /// When true, Controleer accepts any folder and MaakPdf may take its output path from
        /// PP_PDF_TEST instead of asking.
        /// </summary>
        readonly bool elkeMap;
        /// <summary>
        /// Loaded once in the constructor and written back by BewaarInstellingen whenever Map or Ik
        /// changes.
        /// </summary>
        Instellingen cfg;
        /// <summary>
        /// Set only by StuurInit, and only when Gedeeld.LeesWerkruimte finds a workspace in
        /// cfg.Map; handlers return early or post empty results while it is null.
        /// </summary>
        string werkDir;                       // gedeelde map van de werkruimte (null = geen)
        Werkruimte werkruimte;
        /// <summary>
        /// Recomputed by every StuurInit; while true, Schrijf, backups, snapshot requests, queue
        /// replay and document add or delete are all skipped.
        /// </summary>
        bool alleenLezen;
        System.Windows.Forms.Timer timer;
        /// <summary>
        /// Prevents OnTick from starting a second background read while the previous one has not
        /// been handed back to the UI thread yet.
        /// </summary>
        bool bezig;
        // Lezen en schrijven van de posities gebeurt onder dit slot.
        readonly object slot = new object();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Shared with Gedeeld's read and snapshot methods, which receive this dictionary; every
        /// access goes through slot because OnTick reads on a pool thread.
        /// </summary>
        readonly Dictionary<string, long> posities = new Dictionary<string, long>();
        /// <summary>
        /// -1 can never equal a real queue count, so the first StuurStatus(false) always posts a
        /// status.
        /// </summary>
        int laatsteWachtrij = -1;
        bool laatsteBereikbaar = true;

        System.Windows.Forms.Timer uurTimer;
        /// <summary>
        /// Counts hourly ticks; ++uren % 6 == 0 is true on ticks 6, 12, 18 and so on, so updates
        /// are checked every six hours of running time.
        /// </summary>
        int uren;
        /// <summary>
        /// Only one backup runs at a time; set before the task starts and cleared on the UI thread
        /// when it ends.
        /// </summary>
        bool backupBezig;
        /// <summary>
        /// Makes only the first "klaar" message of a run start an update check, so page reloads do
        /// not repeat it.
        /// </summary>
        bool updateGestart;
        /// <summary>
        /// Cleared only when an update attempt fails; a successful one closes the form instead.
        /// </summary>
        bool updateBezig;

        // ── Momentopnamen ───────────────────────────────────────────────────────
        // Na meer dan MomentDrempel nieuwe regels vraagt de app de pagina om een
        // momentopname, zodat een volgende start niet alle regels opnieuw hoeft te lezen.
        int regelsSindsMoment = 0;
        /// <summary>
        /// Non-null means a snapshot request is outstanding: no further request is sent until
        /// BewaarMomentopname takes and clears it.
        /// </summary>
        Dictionary<string, long> momentPosities;       // posities tijdens de opname
        /// <summary>
        /// Counts newline-separated lines: null or "" gives 0, "a\nb" gives 2, and "a\n" also gives
        /// 2 because the empty tail counts as a line.
        /// </summary>
        static int TelRegels(string s) { if (string.IsNullOrEmpty(s)) return 0; int n = 1; foreach (char c in s) if (c == '\n') n++; return n; }

        /// <summary>
        /// Read on every access; only a positive integer in PP_MOMENT_DREMPEL overrides the
        /// default, so "0", "-5", "abc" or an unset variable all give 20000.
        /// </summary>
        int MomentDrempel {
            get {
                int d;
                return int.TryParse(Environment.GetEnvironmentVariable("PP_MOMENT_DREMPEL"), out d) && d > 0
                    ? d : 20000;
            }
        }

        /// <summary>
        /// An empty profiel uses basisDir directly; otherwise data lives in
        /// basisDir\profielen\&lt;profiel&gt;. Browser setup is async and deferred to OnFormLoad.
        /// </summary>
        public MainForm(string profiel, bool elkeMap) {
            this.elkeMap = elkeMap;
            Text = "Dalvivex CRM & ERP" + (string.IsNullOrEmpty(profiel) ? "" : " (" + profiel + ")");
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1360, 900);
            MinimumSize = new Size(520, 420);
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            appDir = AppDomain.CurrentDomain.BaseDirectory;
            basisDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Projectplanner");
            dataDir = string.IsNullOrEmpty(profiel) ? basisDir : Path.Combine(basisDir, "profielen", profiel);
            // Creates the whole chain, including basisDir, and does nothing when the folders
            // already exist.
            Directory.CreateDirectory(dataDir);
            cfgFile = Path.Combine(dataDir, "config.json");

            // The installer launch in InstalleerUpdate logs a last line ending in the installer
            // log's ".log" path; finding that as the last line means this start follows an update,
            // so the new version is recorded.
            try {
                string ulog = Path.Combine(basisDir, "update.log");
                if (File.Exists(ulog) && File.ReadAllText(ulog).TrimEnd().EndsWith(".log"))
                    UpdateLog("Programma opnieuw gestart als versie " + Application.ProductVersion);
            } catch { }

            // A missing, unreadable or malformed config.json still yields usable settings here,
            // because LaadInstellingen falls back to defaults.
            cfg = LaadInstellingen();

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            Controls.Add(web);

            Load += OnFormLoad;
        }

        /// <summary>
        /// Fills every field the rest of the form relies on: Ik and Map are never null afterwards,
        /// and Client is generated once as the lowercased machine name without spaces plus "-" and
        /// eight hex digits of a new GUID ("Office PC" gives "officepc-" followed by eight
        /// characters).
        /// </summary>
        Instellingen LaadInstellingen() {
            Instellingen c = null;
            try { if (File.Exists(cfgFile)) c = json.Deserialize<Instellingen>(File.ReadAllText(cfgFile, Encoding.UTF8)); } catch { }
            if (c == null) c = new Instellingen();
            if (c.Ik == null) c.Ik = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(c.Client))
                c.Client = Environment.MachineName.ToLowerInvariant().Replace(" ", "") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            if (c.Map == null) c.Map = "";
            return c;
        }

        /// <summary>
        /// Write errors are swallowed; the in-memory cfg stays current and is written again on the
        /// next change.
        /// </summary>
        void BewaarInstellingen() { try { File.WriteAllText(cfgFile, json.Serialize(cfg), Utf8); } catch { } }

        async void OnFormLoad(object sender, EventArgs e) {
            // Saved before anything else so a freshly generated Client survives even if WebView2
            // fails to start below.
            BewaarInstellingen();
            try {
                // WebView2 slaat de browsergegevens (cache, opgeslagen aanmelding) op buiten OneDrive.
                string browserMap = dataDir == basisDir
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Projectplanner")
                    : dataDir;
                string userDataFolder = Path.Combine(browserMap, "WebView2");
                // Any failure here, such as a missing runtime or an unusable data folder, shows
                // the message and closes the form before timers or handlers are set up.
                var omgeving = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await web.EnsureCoreWebView2Async(omgeving);
            } catch (Exception ex) {
                MessageBox.Show(this,
                    "Dalvivex CRM & ERP kan niet starten omdat Microsoft Edge WebView2 Runtime ontbreekt of niet werkt.\n\n" +
                    "Installeer de WebView2 Runtime van Microsoft (zoek op \"WebView2 Runtime downloaden\") en start het programma opnieuw.\n\n" +
                    "Details: " + ex.Message,
                    "Dalvivex CRM & ERP", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            CoreWebView2 w = web.CoreWebView2;
            w.Settings.AreDevToolsEnabled = false;
            w.Settings.IsStatusBarEnabled = false;
            w.Settings.IsZoomControlEnabled = true;
            // Runs before the page's own scripts in every document, so the page can detect that it
            // is hosted by this form.
            await w.AddScriptToExecuteOnDocumentCreatedAsync("window.__plannerHost = true; window.__plannerShared = true;");

            w.WebMessageReceived += OnWebMessage;
            // Marking the request handled without supplying a window means popups and
            // target=_blank links open nowhere.
            w.NewWindowRequested += (s, a) => { a.Handled = true; };
            w.NavigationStarting += (s, a) => {
                // Every navigation outside the virtual host, including external links and other
                // schemes, is cancelled.
                if (!a.Uri.StartsWith("https://planner.local/", StringComparison.OrdinalIgnoreCase)) a.Cancel = true;
            };

            // Deny blocks access to these files from documents of other origins; pages served from
            // this host load them normally.
            w.SetVirtualHostNameToFolderMapping(Host, Path.Combine(appDir, "app"), CoreWebView2HostResourceAccessKind.Deny);
            // Navigation comes after mapping and handler registration, so the first load is
            // filtered and its "klaar" message is received.
            w.Navigate("https://planner.local/index.html");

            timer = new System.Windows.Forms.Timer();
            // Polling interval for OnTick in milliseconds.
            timer.Interval = 3000;
            timer.Tick += OnTick;
            timer.Start();

            // Terwijl het programma open staat: regelmatig een back-up en af en toe een controle op updates.
            uurTimer = new System.Windows.Forms.Timer();
            // 60 * 60 * 1000 = 3,600,000 ms, one hour.
            uurTimer.Interval = 60 * 60 * 1000;
            // No backup runs here at load; the first silent one comes from StuurInit after the
            // page reports ready.
            uurTimer.Tick += delegate { BackupAlsNodig(false); if (++uren % 6 == 0) ControleerUpdate(); };
            uurTimer.Start();

            // Alleen voor het hoofdprofiel: de geplande back-uptaak registreren.
            if (dataDir == basisDir) {
                string exe = Application.ExecutablePath;
                // Runs on a pool thread so loading does not wait for the task registration.
                Task.Run(() => BackUp.RegistreerTaak(exe));
            }
        }

        // ── Back-ups en updates ─────────────────────────────────────────────────
        void BackupAlsNodig(bool handmatig) {
            // A manual request gets feedback; the hourly and start-up calls return silently.
            if (werkDir == null || alleenLezen || backupBezig) {
                // Only a manual request gets feedback, chosen in order: no folder, then read-only,
                // then already busy.
                if (handmatig)
                    Info(werkDir == null ? "Er is geen gedeelde map geopend; er kan geen back-up worden gemaakt."
                        : alleenLezen ? "De gedeelde map is alleen-lezen; er kan geen back-up worden gemaakt." : "Er wordt al een back-up gemaakt.");
                return;
            }
            // The flag is set on the UI thread before the task starts, and dir and client are
            // copied so a later folder switch cannot change the running backup.
            backupBezig = true;
            string dir = werkDir;
            string client = cfg.Client;
            // The continuation runs on a pool thread, so results go back through BeginInvoke; if
            // the form is already gone, BeginInvoke throws and the catch only clears the flag.
            Task.Run(() => BackUp.Maak(dir, client, handmatig)).ContinueWith(t => {
                try {
                    BeginInvoke((Action)delegate {
                        backupBezig = false;
                        if (t.IsFaulted) {
                            string fout = t.Exception.GetBaseException().Message;
                            BackUp.Log(basisDir, "Back-up mislukt: " + fout);
                            if (handmatig) Info("De back-up is mislukt: " + fout);
                        } else {
                            // Only a non-null result path is logged to basisDir.
                            if (t.Result != null) BackUp.Log(basisDir, "Back-up gemaakt: " + t.Result);
                            if (handmatig) Info("Back-up gemaakt: " + Path.GetFileName(t.Result));
                        }
                        // The list is refreshed only if the page still shows the folder the backup
                        // was made for.
                        if (dir == werkDir) StuurBackups();  // de lijst bijwerken (in de instellingen)
                    });
                } catch { backupBezig = false; }
            });
        }

        void StuurBackups() {
            // Without a folder the page gets an empty list; any error in BackUp.LijstJson also
            // becomes "[]".
            if (werkDir == null) { Post("backups:[]"); return; }
            string dir = werkDir;
            Task.Run(() => { try { return BackUp.LijstJson(dir); } catch { return "[]"; } })
                .ContinueWith(t => { try { BeginInvoke((Action)delegate { Post("backups:" + t.Result); }); } catch { } });
        }

        void ControleerUpdate() {
            // An exception from Bijwerken.Haal becomes "fout:" plus its message, so the page
            // always receives an "update:" reply.
            Task.Run(() => { try { return Bijwerken.Haal(); } catch (Exception ex) { return "fout:" + ex.Message; } })
                .ContinueWith(t => { try { BeginInvoke((Action)delegate { Post("update:" + t.Result); }); } catch { } });
        }

        // Mislukt een update, dan is in dit logboek terug te lezen wat er gebeurd is.
        void UpdateLog(string regel) {
            try {
                string pad = Path.Combine(basisDir, "update.log");
                // A log larger than 200,000 bytes is deleted before appending, so it starts again
                // instead of growing without limit; each line starts with the local time.
                if (File.Exists(pad) && new FileInfo(pad).Length > 200000L) File.Delete(pad);
                File.AppendAllText(pad, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + regel + Environment.NewLine, Utf8);
            } catch { }
        }

        /// <summary>
        /// Expects JSON with "v", "url" and "sha256"; after download the file's digest must match
        /// before the installer is started, and only a success closes the form.
        /// </summary>
        void InstalleerUpdate(string payload) {
            // A second request during a running attempt is ignored.
            if (updateBezig) return;
            string versie, url, sha;
            try {
                Dictionary<string, object> d = json.Deserialize<Dictionary<string, object>>(payload);
                versie = Convert.ToString(d["v"]);
                url = Convert.ToString(d["url"]);
                // A missing key throws into the catch; a null value becomes "", which then fails
                // the length check below.
                sha = Convert.ToString(d["sha256"]).ToLowerInvariant();
            } catch { Post("updatestatus:fout:onbekend updatebericht."); return; }
            // 64 is the length of a SHA-256 digest written in hex (32 bytes, two characters each).
            if (!Bijwerken.UrlToegestaan(url) || sha.Length != 64) { Post("updatestatus:fout:het downloadadres is niet veilig."); return; }

            // Only digits and dots remain, so the version cannot add path characters to the file
            // name: "2.4.1-beta" becomes "2.4.1".
            string versieveilig = new string(versie.Where(c => char.IsDigit(c) || c == '.').ToArray());
            string map = Path.Combine(Path.GetTempPath(), "Dalvivex-update");
            string doel = Path.Combine(map, "Dalvivex-CRM-ERP-Setup-" + versieveilig + ".exe");
            // An old file of the same name is removed first, so the existence check after download
            // refers to this download.
            try { Directory.CreateDirectory(map); if (File.Exists(doel)) File.Delete(doel); }
            catch (Exception ex) { Post("updatestatus:fout:" + ex.Message); return; }

            updateBezig = true;
            // Start time for the duration written to the log when the download completes.
            DateTime begin = DateTime.Now;
            UpdateLog("Update naar " + versie + " gestart (huidige versie " + Application.ProductVersion + "), download van " + url);

            var wc = Bijwerken.Downloader();
            int laatste = -1;
            wc.DownloadProgressChanged += (s, a) => {
                // Rounds down to a multiple of five (37 becomes 35), and posts only when that
                // value changes, so the page gets at most 21 progress messages.
                int pct = a.ProgressPercentage / 5 * 5;
                if (pct != laatste) { laatste = pct; Post("updatestatus:De nieuwe versie wordt gedownload… " + pct + "%"); }
            };
            wc.DownloadFileCompleted += (s, a) => {
                // The downloader is disposed first, on every outcome.
                wc.Dispose();
                try {
                    // Each failure is raised as InvalidOperationException with a page-ready
                    // message, so one catch resets updateBezig, logs and reports.
                    if (a.Error != null) throw new InvalidOperationException("downloaden mislukt (" + a.Error.GetBaseException().Message + ")");
                    if (!File.Exists(doel)) throw new InvalidOperationException("het gedownloade bestand is verdwenen. Mogelijk heeft een virusscanner het tegengehouden.");
                    UpdateLog("Download klaar na " + (int)(DateTime.Now - begin).TotalSeconds + " s, " + new FileInfo(doel).Length + " bytes.");
                    // De controlecode van het gedownloade bestand moet kloppen met die uit het updatebericht.
                    if (Bijwerken.Sha256(doel) != sha) {
                        // A file with a wrong digest is deleted before reporting, so it cannot be
                        // started later.
                        try { File.Delete(doel); } catch { }
                        throw new InvalidOperationException("het gedownloade bestand klopt niet met de controlecode. Er is niets geïnstalleerd.");
                    }
                    Post("updatestatus:Installeren… Het programma sluit en start daarna vanzelf opnieuw.");
                    string log = Path.Combine(basisDir, "update-installatie.log");
                    // The installer is given its own log file in basisDir, and that path ends the
                    // log line the constructor looks for on the next start.
                    Process.Start(new ProcessStartInfo(doel, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /HERSTART=1 /LOG=\"" + log + "\"") { UseShellExecute = true });
                    UpdateLog("Installatieprogramma gestart; logboek: " + log);
                    // Closing is delayed by 1.5 seconds so the page can still show the
                    // "Installeren…" status.
                    var sluit = new System.Windows.Forms.Timer(); sluit.Interval = 1500;   // even wachten tot het bericht op het scherm staat
                    sluit.Tick += delegate { sluit.Stop(); Close(); };
                    sluit.Start();
                } catch (Exception ex) {
                    updateBezig = false;
                    UpdateLog("Mislukt: " + ex.Message);
                    Post("updatestatus:fout:" + ex.Message);
                }
            };
            // DownloadFileAsync returns at once; progress and completion arrive later through the
            // handlers above.
            Post("updatestatus:De nieuwe versie wordt gedownload…");
            wc.DownloadFileAsync(new Uri(url), doel);
        }

        // ── Berichten vanuit de webpagina ───────────────────────────────────────
        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            string m;
            // Messages that are not plain strings make TryGetWebMessageAsString throw and are
            // ignored.
            try { m = e.TryGetWebMessageAsString(); } catch { return; }
            if (m == null) return;

            // "klaar" arrives when the page has loaded; each one sends a fresh init, and the first
            // one of a run also starts an update check.
            if (m == "klaar") {
                StuurInit(null);
                if (!updateGestart) {
                    updateGestart = true;
                    ControleerUpdate();
                }
            } else if (m == "update?") {
                ControleerUpdate();
            } else if (m.StartsWith("update-installeer:")) {
                // Everything after the routing prefix is passed on unchanged to the handler.
                InstalleerUpdate(m.Substring("update-installeer:".Length));
            } else if (m == "backups?") {
                StuurBackups();
            } else if (m == "backup-nu") {
                BackupAlsNodig(true);
            } else if (m == "backup-map") {
                // Without a folder the request does nothing; the backup folder is created first so
                // Explorer always has something to open.
                if (werkDir != null) {
                    try {
                        string map = BackUp.Map(werkDir);
                        Directory.CreateDirectory(map);
                        Process.Start("explorer.exe", "\"" + map + "\"");
                    } catch (Exception ex) { Info("De map kon niet worden geopend: " + ex.Message); }
                }
            } else if (m == "kiesmap") {
                KiesMap();
            } else if (m.StartsWith("maak:")) {
                Maak(m.Substring("maak:".Length));
            } else if (m.StartsWith("koppel:")) {
                Koppel(m.Substring("koppel:".Length));
            } else if (m.StartsWith("ops:")) {
                Schrijf(m.Substring("ops:".Length));
            } else if (m.StartsWith("ikben:")) {
                if (werkruimte != null) {
                    // The chosen identity is stored per workspace id, so each workspace remembers
                    // its own.
                    cfg.Ik[werkruimte.Id] = m.Substring("ikben:".Length);
                    BewaarInstellingen();
                }
            } else if (m == "anderemap") {
                // Clears the folder in config and memory; StuurInit then shows the no-folder
                // state.
                cfg.Map = ""; BewaarInstellingen();
                werkDir = null; werkruimte = null;
                StuurInit(null);
            } else if (m.StartsWith("pdf:")) {
                MaakPdf(m.Substring("pdf:".Length));
            } else if (m.StartsWith("momentopname:")) {
                BewaarMomentopname(m.Substring("momentopname:".Length));
            } else if (m.StartsWith("export:")) {
                Export(m.Substring("export:".Length));
            } else if (m.StartsWith("bewaar:")) {
                BewaarBestand(m.Substring("bewaar:".Length));
            } else if (m.StartsWith("mail:")) {
                MaakMail(m.Substring("mail:".Length));
            } else if (m.StartsWith("m365-aanmelden:")) {
                M365Aanmelden(m.Substring("m365-aanmelden:".Length));
            } else if (m == "m365-status?") {
                M365Status();
            } else if (m == "m365-afmelden") {
                // Clearing m365Wacht also stops a sign-in loop that is still polling.
                Mailen.Afmelden(basisDir); m365Wacht = null; M365Status();
            } else if (m == "m365-annuleer") {
                // The polling loop in M365Aanmelden sees the cleared value at its next check and
                // exits without posting.
                m365Wacht = null;
            } else if (m == "m365-open") {
                // Opens the verification page of the most recent sign-in attempt, if any.
                if (m365Url != null) { try { Process.Start(m365Url); } catch { } }
            } else if (m.StartsWith("doc-kies:")) {
                KiesDocument(m.Substring("doc-kies:".Length));
            } else if (m.StartsWith("doc-open:")) {
                OpenDocument(m.Substring("doc-open:".Length));
            } else if (m.StartsWith("doc-weg:")) {
                VerwijderDocument(m.Substring("doc-weg:".Length));
            } else if (m.StartsWith("mailto:")) {
                // Open alleen echte mailto-koppelingen.
                string koppeling = m.Substring("mailto:".Length);
                // The message carries "mailto:" twice: the first is the routing prefix, and the
                // remainder must itself start with "mailto:" (any case) and be under 30000
                // characters before the shell opens it.
                if (koppeling.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) && koppeling.Length < 30000) {
                    try { Process.Start(koppeling); }
                    catch (Exception ex) { Info("Het mailprogramma kon niet worden geopend: " + ex.Message); }
                }
            } else if (m == "import") {
                // Shows an open dialog and posts the chosen file's text to the page.
                Import();
            }
        }

        /// <summary>
        /// Failures, such as posting before CoreWebView2 exists or after closing, are swallowed and
        /// the message is lost.
        /// </summary>
        void Post(string s) { try { web.CoreWebView2.PostWebMessageAsString(s); } catch { } }

        /// <summary>
        /// Sends text for the page to show to the user.
        /// </summary>
        void Info(string text) { Post("info:" + text); }

        // Regels die dit profiel nog naar de gedeelde map moet schrijven.
        string WachtrijBestand() { return werkruimte == null ? null : Path.Combine(dataDir, "wachtrij-" + werkruimte.Id + ".jsonl"); }

        // ── Startgegevens voor de toepassing ────────────────────────────────────
        void StuurInit(string fout) {
            // State is rebuilt from cfg.Map on each call, and a fout passed in wins over the
            // not-found message: Maak and Koppel pass null, so only a missing folder produces an
            // error.
            werkDir = null; werkruimte = null; alleenLezen = false;
            if (!string.IsNullOrEmpty(cfg.Map)) {
                // A folder that is missing, or holds no workspace, leaves the form in the
                // no-folder state.
                Werkruimte w = Directory.Exists(cfg.Map) ? Gedeeld.LeesWerkruimte(cfg.Map) : null;
                if (w != null) { werkDir = cfg.Map; werkruimte = w; }
                else if (fout == null) fout = "De gedeelde map is niet gevonden:\n" + cfg.Map + "\nControleer of OneDrive, Dropbox of Google Drive actief is, of kies de map opnieuw.";
            }

            // The JSON is built by hand: strings go through J, and numbers and booleans are
            // appended raw.
            var sb = new StringBuilder("{");
            sb.Append("\"client\":").Append(J(cfg.Client));
            sb.Append(",\"versie\":").Append(J(Application.ProductVersion));
            sb.Append(",\"account\":").Append(J(Environment.UserDomainName + "\\" + Environment.UserName));
            sb.Append(",\"pc\":").Append(J(Environment.MachineName));
            // Proef.Bepaal gets the workspace's Aangemaakt value, or null without a workspace; its
            // first two entries are sent as proefStart and vandaag.
            string[] proef = Proef.Bepaal(werkruimte == null ? null : werkruimte.Aangemaakt);
            sb.Append(",\"proefStart\":").Append(J(proef[0])).Append(",\"vandaag\":").Append(J(proef[1]));

            if (werkruimte != null) {
                    string basis, nieuw;
                    // Both reads hold slot because OnTick reads posities on a pool thread; here
                    // LeesNieuw gets null as its second argument where OnTick passes the client
                    // id.
                    lock (slot) {
                        basis = Gedeeld.LeesMomentopname(werkDir, posities);
                        nieuw = Gedeeld.LeesNieuw(werkDir, null, posities);
                    }

                    // The counter starts at the number of lines read beyond the snapshot, so a
                    // folder with many such lines triggers a snapshot request right after init.
                    regelsSindsMoment = TelRegels(nieuw);

                    // Regels die nog uitstaan omdat de map toen niet bereikbaar was.
                    string wachtrij = WachtrijBestand();
                    int wachtrijAantal = 0;
                    if (File.Exists(wachtrij))
                        try {
                            string t = File.ReadAllText(wachtrij, Encoding.UTF8).TrimEnd('\n');
                            // Queued lines come after the folder's lines: nieuw "a\nb" and a queue
                            // file "c\n" give "a\nb\nc" with wachtrijAantal 1; with an empty nieuw
                            // only the queue text is sent. A read error leaves both unchanged.
                            if (t.Length > 0) { nieuw = nieuw.Length > 0 ? nieuw + "\n" + t : t; wachtrijAantal = t.Split('\n').Length; }
                        } catch { }

                    // Checked on each init, so a folder that becomes writable is picked up after
                    // the next init.
                    alleenLezen = !Gedeeld.Schrijfbaar(werkDir);
                    string ik;
                    cfg.Ik.TryGetValue(werkruimte.Id, out ik);

                    sb.Append(",\"pad\":").Append(J(werkDir));
                    sb.Append(",\"soort\":").Append(J(Gedeeld.Dienst(werkDir) ?? "gedeelde map"));
                    sb.Append(",\"naam\":").Append(J(werkruimte.Naam ?? ""));
                    sb.Append(",\"werkruimte\":").Append(J(werkruimte.Id));
                    sb.Append(",\"ik\":").Append(J(ik ?? ""));
                    sb.Append(",\"readonly\":").Append(alleenLezen ? "true" : "false");
                    sb.Append(",\"wachtrij\":").Append(wachtrijAantal);
                    // The lines go as one JSON string, while basis is inserted raw and must
                    // already be JSON; an empty snapshot is sent as null.
                    sb.Append(",\"ops\":").Append(J(nieuw));
                    sb.Append(",\"basis\":").Append(string.IsNullOrEmpty(basis) ? "null" : basis);
            } else {
                sb.Append(",\"pad\":\"\"");
                // Without a workspace the page gets an empty path, any error text, and the
                // contents of a planner-data.json found in basisDir as a string.
                if (fout != null) sb.Append(",\"fout\":").Append(J(fout));
                // Losse versie zonder gedeelde map: oude gegevens uit het webformaat overnemen.
                string oud = Path.Combine(basisDir, "planner-data.json");
                if (File.Exists(oud)) { try { sb.Append(",\"legacy\":").Append(J(File.ReadAllText(oud, Encoding.UTF8))); } catch { } }
            }
            sb.Append("}");
            Post("init:" + sb.ToString());

            // Runs after the init post, so the page has its data before any snapshot request or
            // backup.
            VraagMomentopnameAlsNodig();
            BackupAlsNodig(false);
        }

        // Alleen als er sinds de laatste momentopname genoeg nieuwe regels zijn; de
        // posities van dit moment worden bewaard tot de pagina de opname terugstuurt.
        void VraagMomentopnameAlsNodig() {
            // A request goes out only with a writable folder, none outstanding, and at least
            // MomentDrempel lines counted since the last snapshot.
            if (werkDir == null || alleenLezen || momentPosities != null || regelsSindsMoment < MomentDrempel) return;
            // A copy is taken under the lock, so later ticks that read into posities do not change
            // the state stored with this snapshot.
            lock (slot) momentPosities = new Dictionary<string, long>(posities);
            Post("momentopname?");
        }

        void BewaarMomentopname(string data) {
            // The request is taken and cleared before any check, so every reply, even an empty one
            // or one after a folder switch, allows a new request.
            Dictionary<string, long> stand = momentPosities;
            momentPosities = null;
            if (werkDir == null || stand == null || string.IsNullOrEmpty(data)) return;
            try {
                Gedeeld.SchrijfMomentopname(werkDir, cfg.Client, data, stand);
                // The counter resets only after a successful write; after a failure the next tick
                // asks again.
                regelsSindsMoment = 0;
            } catch { }
        }

        // ── Gedeelde map kiezen of aanmaken ─────────────────────────────────────
        string Controleer(string pad) {
            // Gedeeld.Dienst's name for the folder's service, or null; with elkeMap set,
            // unsupported folders get "testmap".
            string d = Gedeeld.Dienst(pad);
            // In een testomgeving geldt elke map als gedeelde map.
            return d ?? (elkeMap ? "testmap" : null);
        }

        void KiesMap() {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.Description = "Kies de gedeelde map in OneDrive, SharePoint, Dropbox of Google Drive";
                dlg.ShowNewFolderButton = true;
                // The dialog starts in the folder named by OneDriveCommercial, else OneDrive, when
                // that folder exists.
                string start = Environment.GetEnvironmentVariable("OneDriveCommercial") ?? Environment.GetEnvironmentVariable("OneDrive");
                if (!string.IsNullOrEmpty(start) && Directory.Exists(start)) dlg.SelectedPath = start;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string gekozen = dlg.SelectedPath;
                string dienst = Controleer(gekozen);
                // An unsupported folder only gets an error reply; nothing is stored.
                if (dienst == null) { Post("map:{\"ok\":false,\"fout\":" + J("Deze map staat niet in OneDrive, SharePoint, Dropbox of Google Drive. Kies een map binnen een van deze diensten, zodat je collega's dezelfde gegevens zien.") + "}"); return; }

                string pad = gekozen;
                bool naarSub = false;
                var bestaand = Gedeeld.LeesWerkruimte(gekozen);
                // If the chosen folder holds no workspace, the first subfolder candidate is tried,
                // then the second, and otherwise a non-empty folder gets a new workspace in the
                // first candidate.
                if (bestaand == null) {
                    // Staat er al een werkruimte in een submap?
                    string subBestaand = Path.Combine(gekozen, "Dalvivex");
                    string oudBestaand = Path.Combine(gekozen, "Projectplanner");
                    // An existing workspace in a "Dalvivex" subfolder is preferred over one in a
                    // "Projectplanner" subfolder.
                    var inVast = Gedeeld.LeesWerkruimte(subBestaand) ?? Gedeeld.LeesWerkruimte(oudBestaand);
                    if (inVast != null) {                   // gebruiken, niet opnieuw aanmaken
                        bestaand = inVast;
                        // The first candidate is read again to tell which of the two subfolders
                        // held the workspace.
                        pad = Gedeeld.LeesWerkruimte(subBestaand) != null ? subBestaand : oudBestaand;
                    } else {
                        // Anders: is de gekozen map niet leeg, dan komt de werkruimte in een submap.
                        bool leeg = true;
                        // If the folder cannot be listed, leeg stays true and the workspace goes
                        // straight into the chosen folder.
                        try { leeg = !Directory.EnumerateFileSystemEntries(gekozen).Any(); } catch { }
                        // This subfolder is not created here; Maak creates it.
                        if (!leeg) { pad = subBestaand; naarSub = true; }
                    }
                }
                // Write access is required only when a new workspace will be made; an existing one
                // may be joined read-only, and StuurInit then sets alleenLezen.
                if (bestaand == null && !Gedeeld.Schrijfbaar(gekozen)) {
                    Post("map:{\"ok\":false,\"fout\":" + J("Je hebt geen schrijfrechten in deze map. Kies een andere map of vraag om bewerkrechten.") + "}");
                    return;
                }
                // Nothing is written here; the page confirms and sends "maak:" or "koppel:" with
                // this pad.
                Post("map:{\"ok\":true,\"pad\":" + J(pad) + ",\"soort\":" + J(dienst) +
                    ",\"werkruimte\":" + (bestaand == null ? "null" : J(bestaand.Naam ?? "")) + ",\"submap\":" + (naarSub ? "true" : "false") + "}");
            }
        }

        /// <summary>
        /// The payload's first line is JSON with pad, naam and ik, and the rest are initial lines:
        /// "{…}\nL1\nL2" gives regels "L1\nL2"; with no newline the workspace starts empty.
        /// </summary>
        void Maak(string payload) {
            try {
                int sep = payload.IndexOf('\n');
                string koppel = sep < 0 ? payload : payload.Substring(0, sep);       // pad, naam, ik
                string regels = sep < 0 ? "" : payload.Substring(sep + 1);
                Dictionary<string, object> d = json.Deserialize<Dictionary<string, object>>(koppel);
                // A missing key or a non-string value throws, and the catch reports it to the
                // page.
                string pad = (string)d["pad"], naam = (string)d["naam"], ik = (string)d["ik"];
                // The path may not exist yet (a "Dalvivex" subfolder), so then its parent is
                // checked against the supported services.
                if (Controleer(Directory.Exists(pad) ? pad : Path.GetDirectoryName(pad)) == null) throw new InvalidOperationException("De map staat niet in een ondersteunde dienst.");
                Directory.CreateDirectory(pad);          // bestaat de map nog niet, dan maken
                var bestaand = Gedeeld.LeesWerkruimte(pad);
                // If a workspace already exists at pad, it is joined unchanged; the initial lines
                // and identity are used only for a new one.
                if (bestaand == null) {
                    bestaand = Gedeeld.MaakWerkruimte(pad, naam);
                    Gedeeld.Voegtoe(pad, cfg.Client, regels);   // eerste regels van de werkruimte
                    cfg.Ik[bestaand.Id] = ik;
                }
                // The folder is saved first because StuurInit rebuilds all state from cfg.Map.
                cfg.Map = pad; BewaarInstellingen();
                StuurInit(null);
            } catch (Exception ex) { Post("map:{\"ok\":false,\"fout\":" + J("De werkruimte kon niet worden aangemaakt: " + ex.Message) + "}"); }
        }

        void Koppel(string pad) {
            // Only the presence of a workspace is checked before linking.
            if (Gedeeld.LeesWerkruimte(pad) == null) { Post("map:{\"ok\":false,\"fout\":" + J("In deze map is geen werkruimte gevonden.") + "}"); return; }
            cfg.Map = pad; BewaarInstellingen();
            StuurInit(null);
        }

        // Eén berichtenblok wegschrijven naar de gedeelde map. Lukt dat niet (pc uit, geen
        // netwerk, map onbereikbaar), dan komt het in de wachtrij en gaat het programma
        // gewoon verder.
        void Schrijf(string regels) {
            // Without a folder or with an empty block there is nothing to write and no reply.
            if (werkDir == null || string.IsNullOrEmpty(regels)) return;
            if (alleenLezen) {
                Info("De gedeelde map is alleen-lezen. Je wijziging is niet opgeslagen.");
                Post("opgeslagen:fout");
                return;
            }
            try {
                // Eerst alles wat in de wachtrij staat, zodat de eigen wijzigingen in volgorde binnenkomen.
                VerwerkWachtrij();
                // If replaying the queue or appending throws, the catch adds this block to the
                // queue file behind the lines already waiting there.
                Gedeeld.Voegtoe(werkDir, cfg.Client, regels);
                Post("opgeslagen");
            } catch {
                try {
                    // Trailing newlines are trimmed and exactly one is added, so blocks never
                    // merge: "x\n\n" is stored as "x\n".
                    File.AppendAllText(WachtrijBestand(), regels.TrimEnd('\n') + "\n", Utf8);
                    Post("opgeslagen:wachtrij");
                } catch {
                    Post("opgeslagen:fout");
                }
                // Forced, so the page sees the new queue count and reachability at once.
                StuurStatus(true);
            }
        }

        /// <summary>
        /// Counts non-empty lines; no workspace, no file or a read error all give 0.
        /// </summary>
        int WachtrijAantal() {
            string pad = WachtrijBestand();
            try {
                return pad != null && File.Exists(pad) ? File.ReadAllLines(pad).Count(l => l.Length > 0) : 0;
            } catch { return 0; }
        }

        /// <summary>
        /// The whole queue file is appended as one block and then deleted; a whitespace-only file
        /// is only deleted. Exceptions reach the caller: Schrijf then queues, OnTick ignores them.
        /// </summary>
        void VerwerkWachtrij() {
            string pad = WachtrijBestand();
            if (pad == null || !File.Exists(pad)) return;
            string tekst = File.ReadAllText(pad, Encoding.UTF8);
            if (tekst.Trim().Length > 0) Gedeeld.Voegtoe(werkDir, cfg.Client, tekst);
            File.Delete(pad);
        }

        /// <summary>
        /// Without forceer, a status is posted only when the count or reachability changed, so the
        /// three-second tick does not repeat the same status.
        /// </summary>
        void StuurStatus(bool forceer) {
            int nieuw = WachtrijAantal();
            bool bereikbaar = werkDir != null && Directory.Exists(werkDir);
            if (!forceer && nieuw == laatsteWachtrij && bereikbaar == laatsteBereikbaar) return;
            laatsteWachtrij = nieuw; laatsteBereikbaar = bereikbaar;
            Post("status:{\"wachtrij\":" + nieuw + ",\"bereikbaar\":" + (bereikbaar ? "true" : "false") + "}");
        }

        // Periodiek: nieuwe berichten lezen en eigen wachtende berichten alsnog wegschrijven.
        void OnTick(object sender, EventArgs e) {
            // Skipped with no folder or while the previous tick's read is still pending.
            if (werkDir == null || bezig) return;
            bezig = true;
            string dir = werkDir, eigen = cfg.Client;
            Task.Run(() => {
                string nieuw = "";
                try {
                    // A read error yields "" so the continuation still runs and clears bezig.
                    lock (slot)
                        nieuw = Gedeeld.LeesNieuw(dir, eigen, posities);
                } catch { }
                return nieuw;
            }).ContinueWith(t => {
                try {
                    BeginInvoke((Action)delegate {
                        try {
                            // Results for a folder that has since been left are dropped; finally
                            // still clears bezig.
                            if (dir != werkDir) return;
                            if (!string.IsNullOrEmpty(t.Result)) {
                                Post("ops:" + t.Result);
                                // New lines count toward the snapshot threshold and may trigger a
                                // request.
                                regelsSindsMoment += TelRegels(t.Result);
                                VraagMomentopnameAlsNodig();
                            }
                            // The queue is replayed only when writable; errors are ignored and
                            // retried on the next tick.
                            if (!alleenLezen) { try { VerwerkWachtrij(); } catch { } }
                            StuurStatus(false);
                        } finally { bezig = false; }
                    });
                } catch { bezig = false; }
            });
        }

        // ── PDF (afdrukken) ─────────────────────────────────────────────────────
        async void MaakPdf(string naam) {
            string pad = null;
            string testPad = Environment.GetEnvironmentVariable("PP_PDF_TEST");
            // The test path replaces the dialog only when elkeMap is set, and the finished file is
            // then not opened.
            if (elkeMap && !string.IsNullOrEmpty(testPad)) {
                pad = testPad;
            } else {
                using (SaveFileDialog dlg = new SaveFileDialog()) {
                    dlg.Title = "Offerte opslaan als PDF";
                    dlg.Filter = "PDF-bestand (*.pdf)|*.pdf";
                    dlg.FileName = naam;
                    dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    pad = dlg.FileName;
                }
            }

            try {
                // A4 zonder marges, met achtergronden en zonder kop- en voettekst.
                CoreWebView2PrintSettings instellingen = web.CoreWebView2.Environment.CreatePrintSettings();
                instellingen.ShouldPrintBackgrounds = true;
                instellingen.ShouldPrintHeaderAndFooter = false;
                instellingen.MarginTop = 0;
                instellingen.MarginBottom = 0;
                instellingen.MarginLeft = 0;
                instellingen.MarginRight = 0;
                // 8.27 by 11.69 inches is A4 (210 by 297 mm).
                instellingen.PageWidth = 8.27;
                instellingen.PageHeight = 11.69;

                // A false result means printing failed without an exception.
                bool gelukt = await web.CoreWebView2.PrintToPdfAsync(pad, instellingen);
                if (!gelukt) { Info("De PDF kon niet worden gemaakt."); return; }
                Info("PDF opgeslagen: " + Path.GetFileName(pad));
                if (string.IsNullOrEmpty(testPad)) {
                    // The PDF opens in the shell's default program; failures to open are ignored.
                    try { Process.Start(pad); } catch { }
                }
            } catch (Exception ex) { Info("De PDF kon niet worden gemaakt: " + ex.Message); }
        }

        // ── Export, import en losse bestanden ───────────────────────────────────
        void Export(string data) {
            // The page's data is written as given, UTF-8 without BOM, under a name that includes
            // today's date.
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = "Gegevens exporteren";
                dlg.Filter = "Dalvivex-bestand (*.json)|*.json";
                dlg.FileName = "Dalvivex back-up " + DateTime.Now.ToString("yyyy-MM-dd") + ".json";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    File.WriteAllText(dlg.FileName, data, Utf8);
                    Info("Geëxporteerd naar " + Path.GetFileName(dlg.FileName));
                } catch (Exception ex) { Info("Exporteren is mislukt: " + ex.Message); }
            }
        }

        /// <summary>
        /// Expects JSON with "naam" and "b64"; invalid JSON, a missing key or bad base64 only shows
        /// a message.
        /// </summary>
        void BewaarBestand(string payload) {
            string naam;
            byte[] inhoud;
            try {
                Dictionary<string, object> d = json.Deserialize<Dictionary<string, object>>(payload);
                // GetFileName drops any directory part, so "../x.csv" becomes "x.csv".
                naam = Path.GetFileName(Convert.ToString(d["naam"]));
                inhoud = Convert.FromBase64String(Convert.ToString(d["b64"]));
            } catch { Info("Het bestand kon niet worden opgeslagen."); return; }
            foreach (char c in Path.GetInvalidFileNameChars()) naam = naam.Replace(c, '-');
            // Invalid characters become '-', and an empty name falls back to "bestand".
            if (string.IsNullOrEmpty(naam)) naam = "bestand";
            string ext = Path.GetExtension(naam).TrimStart('.').ToLowerInvariant();

            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = "Bestand opslaan";
                // The filter follows the extension: xlsx and csv get their own entry, anything
                // else shows all files.
                dlg.Filter = ext == "xlsx" ? "Excel-werkmap (*.xlsx)|*.xlsx" : ext == "csv" ? "CSV-bestand (*.csv)|*.csv" : "Alle bestanden (*.*)|*.*";
                dlg.FileName = naam;
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    File.WriteAllBytes(dlg.FileName, inhoud);
                    Info("Opgeslagen: " + Path.GetFileName(dlg.FileName));
                    // After saving, the file opens in its default program; failures to open are
                    // ignored.
                    try { Process.Start(dlg.FileName); } catch { }
                } catch (Exception ex) { Info("Opslaan is mislukt: " + ex.Message); }
            }
        }

        void Import() {
            // The file text is posted as is after "import:"; any parsing is left to the page.
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "Gegevens importeren";
                dlg.Filter = "Dalvivex-bestand (*.json)|*.json|Alle bestanden (*.*)|*.*";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    Post("import:" + File.ReadAllText(dlg.FileName, Encoding.UTF8));
                } catch (Exception ex) { Info("Importeren is mislukt: " + ex.Message); }
            }
        }

        // ── Mail van de offerte ─────────────────────────────────────────────────
        async void MaakMail(string payload) {
            // Starts empty so the failure reply still carries an id when the payload cannot be
            // parsed.
            string id = "";
            try {
                Dictionary<string, object> d = json.Deserialize<Dictionary<string, object>>(payload);
                // Missing keys and null values both become "", so later steps never see null.
                Func<string, string> val = k => d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : "";
                id = val("id");
                string naam = Path.GetFileName(val("naam"));
                foreach (char c in Path.GetInvalidFileNameChars()) naam = naam.Replace(c, '-');
                // ".pdf" is added unless the name already ends with it, in any case.
                if (!naam.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) naam += ".pdf";

                // De bijlage komt in een eigen tijdelijke map.
                string tijdelijk = Path.Combine(Path.GetTempPath(), "Dalvivex-mail", Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(tijdelijk);
                string pdf = Path.Combine(tijdelijk, naam);

                CoreWebView2PrintSettings instellingen = web.CoreWebView2.Environment.CreatePrintSettings();
                instellingen.ShouldPrintBackgrounds = true;
                instellingen.ShouldPrintHeaderAndFooter = false;
                instellingen.MarginTop = 0;
                instellingen.MarginBottom = 0;
                instellingen.MarginLeft = 0;
                instellingen.MarginRight = 0;
                instellingen.PageWidth = 8.27;
                instellingen.PageHeight = 11.69;
                // The page as currently shown is printed to the attachment with the same A4
                // settings as MaakPdf.
                bool gelukt = await web.CoreWebView2.PrintToPdfAsync(pdf, instellingen);
                if (!gelukt) throw new InvalidOperationException("de PDF kon niet worden gemaakt.");

                string aan = val("aan"), cc = val("cc"), bcc = val("bcc");
                string onderwerp = val("onderwerp"), tekst = val("tekst");

                // ── Verzenden of concept klaarzetten ────────────────────────────
                if (val("methode") == "m365") {
                    await Task.Run(() => Mailen.Verstuur365(basisDir, aan, cc, bcc, onderwerp, tekst, pdf));
                    Post("mail-klaar:" + json.Serialize(new Dictionary<string, object> { { "id", id }, { "ok", true }, { "hoe", "verstuurd" } }));
                } else {
                    string hoe = Mailen.OpenConcept(aan, cc, bcc, onderwerp, tekst, pdf, tijdelijk);
                    Post("mail-klaar:" + json.Serialize(new Dictionary<string, object> { { "id", id }, { "ok", true }, { "hoe", hoe } }));
                }
            }
            catch (Exception ex) { Post("mail-klaar:" + json.Serialize(new Dictionary<string, object> { { "id", id }, { "ok", false }, { "fout", ex.GetBaseException().Message } })); }
        }

        // ── Microsoft 365-aanmelding voor e-mail ────────────────────────────────
        string m365Wacht;               // zodat een nieuwe poging de oude stopzet
        string m365Url;                 // de controlepagina, ook voor het klikbare label

        /// <summary>
        /// A null token means signed out; email and naam fall back to "" when their keys are
        /// missing.
        /// </summary>
        void M365Status() {
            var d = Mailen.LeesToken(basisDir);
            Post("m365-status:" + json.Serialize(new Dictionary<string, object> {
                { "aangemeld", d != null }, { "email", d != null && d.ContainsKey("email") ? d["email"] : "" },
                { "naam", d != null && d.ContainsKey("naam") ? d["naam"] : "" } }));
        }

        /// <summary>
        /// Uses the OAuth 2.0 device authorization flow: the page shows user_code and the URL, and
        /// this method polls until a token arrives, the code expires or the attempt is replaced.
        /// </summary>
        async void M365Aanmelden(string clientId) {
            clientId = (clientId ?? "").Trim();
            // Client ids shorter than 30 characters are rejected before contacting the service.
            if (clientId.Length < 30) { Post("m365-status:" + json.Serialize(new Dictionary<string, object> { { "aangemeld", false }, { "fout", "Er is geen geldige app-id (client-id) ingesteld." } })); return; }
            try {
                Dictionary<string, object> code = await Task.Run(() => Mailen.StartAanmelden(clientId));
                string devicecode = Convert.ToString(code["device_code"]);
                // Each attempt gets a fresh GUID; a newer attempt, cancel or sign-out replaces or
                // clears m365Wacht, and the older loop then stops without posting.
                string wacht = Guid.NewGuid().ToString("N"); m365Wacht = wacht;
                m365Url = Convert.ToString(code["verification_uri"]);
                if (!m365Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) m365Url = "https://microsoft.com/devicelogin";
                Post("m365-code:" + json.Serialize(new Dictionary<string, object> { { "code", code["user_code"] }, { "url", m365Url } }));
                // Polling waits at least 3 seconds (default 5), and the deadline is at most 900
                // seconds: interval 1 becomes 3, expires_in 1800 becomes 900.
                int interval = Math.Max(3, Convert.ToInt32(code.ContainsKey("interval") ? code["interval"] : 5));
                DateTime einde = DateTime.Now.AddSeconds(Math.Min(900, Convert.ToInt32(code.ContainsKey("expires_in") ? code["expires_in"] : 900)));

                Dictionary<string, object> token = null;
                while (m365Wacht == wacht && DateTime.Now < einde) {
                    await Task.Delay(interval * 1000);
                    if (m365Wacht != wacht) break;
                    // A null result means no token yet, so polling continues.
                    token = await Task.Run(() => Mailen.HaalToken(clientId, devicecode));
                    if (token != null) break;                  // anders: nog wachten (authorization_pending)
                }
                if (token != null) {
                    string toegang = Convert.ToString(token["access_token"]);
                    // The refresh token is optional and stored as "" when absent.
                    string vernieuwen = token.ContainsKey("refresh_token") ? Convert.ToString(token["refresh_token"]) : "";
                    Dictionary<string, object> ik = await Task.Run(() => Mailen.Ik(toegang));
                    // Email and name come from Mailen.Ik with the new access token and are stored
                    // with the refresh token in basisDir.
                    Mailen.BewaarToken(basisDir, clientId, vernieuwen, Mailen.MailUit(ik), Mailen.NaamUit(ik));
                    m365Wacht = null; M365Status();
                } else if (m365Wacht == wacht) { m365Wacht = null; Post("m365-status:" + json.Serialize(new Dictionary<string, object> { { "aangemeld", false }, { "fout", "De code is verlopen. Probeer het opnieuw." } })); }
            } catch (Exception ex) { m365Wacht = null; Post("m365-status:" + json.Serialize(new Dictionary<string, object> { { "aangemeld", false }, { "fout", "Aanmelden is niet gelukt: " + ex.GetBaseException().Message } })); }
        }

        // ── Documenten die aan zaken gekoppeld zijn ─────────────────────────────
        string DocMap() {
            // De gedeelde map van de werkruimte, zodat het hele team dezelfde documenten ziet.
            if (werkDir != null) return Path.Combine(werkDir, "documenten");
            // Without a folder, documents go under the roaming app data folder, whatever the
            // profile.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Projectplanner", "documenten");
        }

        // Het volledige pad van het opgeslagen bestand, als het binnen de documentenmap ligt (anders null).
        string DocPad(string rel) {
            // A blank relative path gives null, which callers treat as not found.
            if (string.IsNullOrWhiteSpace(rel)) return null;
            try {
                // The base gets a trailing separator so a sibling such as "documenten2" does not
                // pass the prefix check. GetFullPath resolves "..", so "../x" ends up outside the
                // base and gives null.
                string basis = Path.GetFullPath(DocMap()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Forward slashes from the page are converted first: "p12/file.pdf" resolves to
                // basis + "p12\file.pdf".
                string pad = Path.GetFullPath(Path.Combine(basis, rel.Replace('/', Path.DirectorySeparatorChar)));
                return pad.StartsWith(basis, StringComparison.OrdinalIgnoreCase) ? pad : null;
            } catch { return null; }
        }

        void KiesDocument(string payload) {
            string onderwerp;
            // Only "rel" is read; parse failures return without a message.
            try { onderwerp = Convert.ToString(json.Deserialize<Dictionary<string, object>>(payload)["rel"]); } catch { return; }
            if (alleenLezen) { Info("De gedeelde map is alleen-lezen; je kunt geen documenten toevoegen."); return; }
            string koppeling = "";
            // Only letters and digits are kept for the subfolder: "p-12/a" gives "p12a"; if none
            // remain, nothing happens.
            foreach (char c in onderwerp) if (char.IsLetterOrDigit(c)) koppeling += c;
            if (koppeling.Length == 0) return;

            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "Document koppelen";
                dlg.Filter = "Alle bestanden (*.*)|*.*";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    var bestand = new FileInfo(dlg.FileName);
                    // 200 MB here is 209,715,200 bytes.
                    if (bestand.Length > 200L * 1024 * 1024) { Info("Dit bestand is groter dan 200 MB."); return; }
                    string naam = Path.GetFileName(dlg.FileName);
                    foreach (char c in Path.GetInvalidFileNameChars()) naam = naam.Replace(c, '-');
                    string map = Path.Combine(DocMap(), koppeling);
                    Directory.CreateDirectory(map);
                    // Tijdstempel vooraan, zodat bestanden met dezelfde naam elkaar niet overschrijven.
                    string opslagNaam = DateTime.Now.ToString("yyyyMMdd-HHmmss") + " " + naam;
                    File.Copy(dlg.FileName, Path.Combine(map, opslagNaam), false);
                    // bestand is the forward-slash relative path that OpenDocument and
                    // VerwijderDocument later resolve through DocPad.
                    Post("doc-gekozen:{\"rel\":" + J(onderwerp) + ",\"naam\":" + J(naam) + ",\"bestand\":" + J(koppeling + "/" + opslagNaam) + ",\"grootte\":" + bestand.Length + "}");
                } catch (Exception ex) { Info("Het document kon niet worden gekoppeld: " + ex.Message); }
            }
        }

        void OpenDocument(string rel) {
            string pad = DocPad(rel);
            // A path outside the documents folder and a missing file get the same message.
            if (pad == null || !File.Exists(pad)) { Info("Het bestand is niet gevonden. Is de gedeelde map al helemaal gesynchroniseerd?"); return; }
            try { Process.Start(pad); } catch (Exception ex) { Info("Het document kon niet worden geopend: " + ex.Message); }
        }

        void VerwijderDocument(string rel) {
            // Read-only mode, a path outside the folder, a missing file and delete errors all end
            // silently.
            if (alleenLezen) return;
            string pad = DocPad(rel);
            try { if (pad != null && File.Exists(pad)) File.Delete(pad); } catch { }
        }

        // JSON-tekenreeks, veilig om in een bericht aan de pagina op te nemen.
        static string J(string s) {
            // null becomes the JSON literal null without quotes.
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 16);
            sb.Append('"');
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '<': sb.Append("\\u003c"); break;
                    default:
                        if (c < ' ' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
