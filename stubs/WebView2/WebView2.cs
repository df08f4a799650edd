// Stand-in voor de WebView2-browser (Microsoft.Web.WebView2.Core en .WinForms): alleen de leden die
// MainForm gebruikt. Er wordt niets getekend; het besturingselement toont het berichtenverkeer.
// De pagina is de standaardinvoer: regels tot een lege regel zijn één bericht. Wat het programma
// post, gaat naar de standaarduitvoer, gevolgd door een lege regel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        readonly TextBox verkeer = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

        public WebView2() {
            Controls.Add(verkeer);
            // Dock = Fill laat Mono's TextBox één regel hoog; daarom de maat zelf volgen.
            SizeChanged += delegate { verkeer.SetBounds(0, 0, ClientSize.Width, ClientSize.Height); };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment omgeving) {
            CoreWebView2 = new CoreWebView2(this, omgeving);
            return Task.FromResult(0);
        }

        internal void Toon(string wie, string bericht) {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke((Action)delegate { Toon(wie, bericht); }); return; }
            verkeer.AppendText(wie + bericht.Replace("\n", Environment.NewLine) + Environment.NewLine);
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    using Microsoft.Web.WebView2.WinForms;

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment {
        /// <summary>
        /// browserExecutableFolder is ignored in this stub; only userDataFolder is created.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2PrintSettings {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        readonly string bericht;
        internal CoreWebView2WebMessageReceivedEventArgs(string bericht) { this.bericht = bericht; }
        public string TryGetWebMessageAsString() { return bericht; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2 {
        readonly WebView2 web;
        Thread lezer;

        internal CoreWebView2(WebView2 web, CoreWebView2Environment omgeving) {
            this.web = web;
            Environment = omgeving ?? new CoreWebView2Environment();
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>
        /// NewWindowRequested is never raised in this stub.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        /// <summary>
        /// The script is never run in this stub; only a new GUID string comes back as its id,
        /// whereas WebView2 injects the script into each new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(Guid.NewGuid().ToString()); }

        /// <summary>
        /// Empty in this stub: no host name is mapped, unlike WebView2, which then serves the
        /// folder under that host.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        // Na een navigatie die niet is afgebroken, leest een achtergronddraad de berichten van "de pagina".
        public void Navigate(string uri) {
            var a = new CoreWebView2NavigationStartingEventArgs(uri);
            if (NavigationStarting != null) NavigationStarting(this, a);
            if (a.Cancel || lezer != null) return;
            lezer = new Thread(LeesInvoer) { IsBackground = true };
            lezer.Start();
        }

        void LeesInvoer() {
            var regels = new List<string>();
            string regel;
            while ((regel = Console.In.ReadLine()) != null) {
                if (regel.Length > 0) { regels.Add(regel); continue; }
                if (regels.Count == 0) continue;
                string bericht = string.Join("\n", regels);
                regels.Clear();
                try {
                    web.BeginInvoke((Action)delegate {
                        web.Toon("pagina: ", bericht);
                        var h = WebMessageReceived;
                        if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(bericht));
                    });
                } catch (InvalidOperationException) { return; }    // het venster is al dicht
            }
        }

        public void PostWebMessageAsString(string bericht) {
            lock (web) { Console.Out.Write(bericht + "\n\n"); Console.Out.Flush(); }
            web.Toon("programma: ", bericht);
        }

        // Een geldige PDF van één lege pagina met de paginamaat uit de instellingen (inch × 72 punten).
        public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings) {
            // Writes one blank page sized from PageWidth and PageHeight, ignoring margins,
            // backgrounds and the page content, where WebView2 renders the loaded page to PDF.
            var c = CultureInfo.InvariantCulture;
            string[] objecten = {
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                string.Format(c, "<</Type/Page/Parent 2 0 R/MediaBox[0 0 {0:0.##} {1:0.##}]/Resources<<>>>>", printSettings.PageWidth * 72, printSettings.PageHeight * 72)
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var posities = new List<int>();
            for (int i = 0; i < objecten.Length; i++) {
                posities.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objecten[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objecten.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int p in posities) pdf.Append(p.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<</Size ").Append(objecten.Length + 1).Append("/Root 1 0 R>>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(resultFilePath, pdf.ToString(), Encoding.ASCII);
            return Task.FromResult(true);
        }
    }
}
