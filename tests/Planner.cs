// Hulp voor de tests: start Projectplanner.exe onder Mono zoals een gebruiker dat doet, met een eigen
// HOME, typt berichten van de pagina op de standaardinvoer en leest wat het programma post.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Projectplanner.Tests {
    /// <summary>
    /// Owns one running program per instance and turns its output into whole messages. Dispose
    /// kills the process if it is still running.
    /// </summary>
    sealed class Planner : IDisposable {
        /// <summary>
        /// The test output folder; it is also the working directory from which Projectplanner.exe
        /// is started.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels above Bin; the stubs folder is found under it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../.."));
        public readonly string Home;
        public readonly Process Proces;
        /// <summary>
        /// Every message Komt has taken, in order, including ones that did not match; used in
        /// failure texts and in assertions.
        /// </summary>
        public readonly List<string> Gezien = new List<string>();
        /// <summary>
        /// Filled by the reader thread and drained by Komt.
        /// </summary>
        readonly BlockingCollection<string> berichten = new BlockingCollection<string>();
        readonly StringBuilder fouten = new StringBuilder();

        public Planner(string home = null, string args = "", params string[] omgeving) {
            Home = home ?? NieuweMap();
            Proces = Start(Home, args, omgeving);
            // The event fires on another thread, so the buffer is locked here and in Fouten.
            Proces.ErrorDataReceived += (s, e) => { lock (fouten) fouten.AppendLine(e.Data); };
            Proces.BeginErrorReadLine();
            // A message is a run of non-empty lines closed by an empty line. For example,
            // "info:a", "b", "" becomes "info:a\nb". Repeated empty lines add nothing, and a run
            // not followed by an empty line before end of output is never added.
            new Thread(() => {
                var regels = new List<string>();
                string r;
                while ((r = Proces.StandardOutput.ReadLine()) != null) {
                    if (r.Length > 0) { regels.Add(r); continue; }
                    if (regels.Count > 0) berichten.Add(string.Join("\n", regels));
                    regels.Clear();
                }
            }) { IsBackground = true }.Start();
        }

        public static string NieuweMap() {
            // Eight hex characters of a new GUID, for example pp-test-1a2b3c4d under the temp
            // folder. The tmp subfolder is created because it becomes TMPDIR.
            string map = Path.Combine(Path.GetTempPath(), "pp-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(map, "tmp"));
            return map;
        }

        // omgeving: "NAAM=waarde"
        public static Process Start(string home, string args, params string[] omgeving) {
            var info = new ProcessStartInfo("mono", "Projectplanner.exe " + args) {
                WorkingDirectory = Bin, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Removes these host variables so the program sees none of the machine's own settings
            // for them.
            foreach (string n in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "OneDrive", "OneDriveCommercial", "OneDriveConsumer", "PP_UPDATE_URL" })
                info.EnvironmentVariables.Remove(n);
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
            // Puts stubs/bin first so commands the program starts are found there before any
            // system ones.
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            // Splits at the first '=' only, so "A=x=y" sets A to "x=y".
            foreach (string o in omgeving) info.EnvironmentVariables[o.Substring(0, o.IndexOf('='))] = o.Substring(o.IndexOf('=') + 1);
            return Process.Start(info);
        }

        public string AppMap { get { return Path.Combine(Home, ".config", "Projectplanner"); } }
        public string Fouten { get { lock (fouten) return fouten.ToString(); } }

        /// <summary>
        /// Ends each message with an empty line, the same framing the reader thread uses for
        /// output.
        /// </summary>
        public void Stuur(string bericht) { Proces.StandardInput.Write(bericht + "\n\n"); Proces.StandardInput.Flush(); }

        // Het eerstvolgende bericht dat met begin begint, of null als het niet binnen de tijd komt.
        public string Komt(string begin, int seconden = 20) {
            DateTime einde = DateTime.Now.AddSeconds(seconden);
            string m;
            // The remaining time is recomputed on each pass so the total wait stays within the
            // limit. Math.Max keeps the timeout from going negative. Messages that do not match
            // are consumed here and only remain in Gezien.
            while (berichten.TryTake(out m, Math.Max(0, (int)(einde - DateTime.Now).TotalMilliseconds))) {
                Gezien.Add(m);
                if (m.StartsWith(begin)) return m;
            }
            return null;
        }

        public string Wacht(string begin, int seconden = 20) {
            string m = Komt(begin, seconden);
            // On timeout the failure lists every message seen and the standard error so far.
            Assert.True(m != null, "Geen '" + begin + "' ontvangen; wel: " + string.Join(" | ", Gezien) + "\n" + Fouten);
            return m.Substring(begin.Length);
        }

        // Beantwoordt de bestandsdialoog met de titel: pad typen, Return.
        public static void Dialoog(string titel, string pad = null) {
            // search --sync blocks until a window with this title exists; the pause follows before
            // any typing.
            Xdotool("search --sync --name \"" + titel + "\"");
            Thread.Sleep(800);
            // Without a path, only Return is pressed.
            if (pad != null) Xdotool("type --delay 10 \"" + pad + "\"");
            Xdotool("key Return");
        }

        static void Xdotool(string args) {
            // Each xdotool call is given at most 20 seconds.
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })) p.WaitForExit(20000);
        }

        public static int VrijePoort() {
            // Binding to port 0 lets the OS choose a free loopback port, which is read back and
            // then released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int poort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return poort;
        }

        public bool Stopt(int seconden) { return Proces.WaitForExit(seconden * 1000); }

        public void Dispose() { try { if (!Proces.HasExited) Proces.Kill(); } catch { } }
    }

    // De stand-in voor de updateserver en Microsoft 365 (stubs/Servers), op vrije poorten van deze machine.
    sealed class Server : IDisposable {
        public readonly int Http = Planner.VrijePoort(), Https = Planner.VrijePoort();
        public readonly string Map = Planner.NieuweMap();
        readonly Process proces;

        /// <summary>
        /// versie is the version the feed reports; tests pass "1.0.0" to get no update offer.
        /// </summary>
        public Server(string versie = "1.1.0") {
            // Uses the first Servers.dll found anywhere under stubs/Servers/bin.
            string dll = Directory.GetFiles(Path.Combine(Planner.Root, "stubs", "Servers", "bin"), "Servers.dll", SearchOption.AllDirectories).First();
            // The certificate is written as localhost.pem in Map and sent mail goes to Map/outbox;
            // Setup.exe from Bin is handed over as the installer.
            proces = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --http {1} --https {2} --pem \"{3}/localhost.pem\" --setup \"{4}\" --versie {5} --account anna@example.com --naam Anna --outbox \"{3}/outbox\"",
                dll, Http, Https, Map, Path.Combine(Planner.Bin, "Setup.exe"), versie)) { UseShellExecute = false, RedirectStandardOutput = true });
            // The constructor blocks until the first output line, which must start with "Klaar".
            Assert.StartsWith("Klaar", proces.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Plain HTTP URLs always use the Http port.
        /// </summary>
        public string Url(string pad) { return "http://127.0.0.1:" + Http + "/" + pad; }
        public string Haal(string pad) { using (var wc = new WebClient()) return wc.DownloadString(Url(pad)); }
        public string Pem { get { return Path.Combine(Map, "localhost.pem"); } }

        public void Dispose() { try { proces.Kill(); } catch { } }
    }
}
