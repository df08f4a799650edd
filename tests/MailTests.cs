using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using static Projectplanner.Tests.StartTests;

namespace Projectplanner.Tests {
    public class MailTests {
        /// <summary>
        /// A GUID-shaped id; a short value such as "te-kort" is rejected as invalid.
        /// </summary>
        const string AppId = "00000000-1111-2222-3333-444444444444";
        /// <summary>
        /// Left without its closing brace so each test can append a methode field or just "}".
        /// </summary>
        const string Offerte = "mail:{\"id\":\"q1\",\"naam\":\"Offerte 12\",\"aan\":\"a@example.com; b@example.com\",\"onderwerp\":\"Uw offerte\",\"tekst\":\"Beste klant\"";

        static Planner Start(Server s) {
            return new Planner(null, "", "PP_M365_LOGIN=" + s.Url(""), "PP_M365_GRAPH=" + s.Url(""));
        }

        // Aanmelden zoals de gebruiker: de code op de aanmeldpagina van de stand-in invoeren.
        static string Aanmelden(Planner p, Server s) {
            p.Stuur("m365-aanmelden:" + AppId);
            // The m365-code reply is parsed and its code field is taken as the code to enter.
            string code = (string)Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(p.Wacht("m365-code:"))["code"];
            using (var wc = new WebClient()) wc.DownloadString(s.Url("devicelogin?code=" + code));
            return p.Wacht("m365-status:", 30);
        }

        [Fact]
        public void Aanmelden_met_een_code_en_weigeren_of_annuleren() {
            using (var s = new Server())
            using (var p = Start(s)) {
                p.Stuur("m365-aanmelden:te-kort");
                Assert.Contains("Er is geen geldige app-id (client-id) ingesteld.", p.Wacht("m365-status:"));
                p.Stuur("m365-aanmelden:" + AppId);
                p.Wacht("m365-code:");
                p.Stuur("m365-annuleer");
                // After cancelling, no status may arrive within 8 seconds, and a fresh sign-in
                // afterwards still works.
                Assert.Null(p.Komt("m365-status:", 8));
                Assert.Equal("{\"aangemeld\":true,\"email\":\"anna@example.com\",\"naam\":\"Anna\"}", Aanmelden(p, s));
            }
        }

        [Fact]
        public void Status_en_afmelden() {
            using (var s = new Server())
            using (var p = Start(s)) {
                Aanmelden(p, s);
                p.Stuur("m365-status?");
                Assert.Contains("\"aangemeld\":true", p.Wacht("m365-status:"));
                p.Stuur("m365-afmelden");
                Assert.Contains("\"aangemeld\":false", p.Wacht("m365-status:"));
                // Signing out removes m365.dat from the app folder.
                Assert.False(File.Exists(Path.Combine(p.AppMap, "m365.dat")));
            }
        }

        [Fact]
        public void Mail_via_microsoft_365_met_de_pdf_en_niet_zonder_aanmelding() {
            using (var s = new Server())
            using (var p = Start(s)) {
                Aanmelden(p, s);
                p.Stuur(Offerte + ",\"methode\":\"m365\"}");
                Assert.Equal("{\"id\":\"q1\",\"ok\":true,\"hoe\":\"verstuurd\"}", p.Wacht("mail-klaar:", 30));
                string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(s.Map, "outbox")).Single());
                // The two addresses separated by "; " become separate recipients.
                Assert.Contains("\"address\":\"a@example.com\"", mail);
                Assert.Contains("\"address\":\"b@example.com\"", mail);
                // The attachment is named after naam with ".pdf" added.
                Assert.Contains("\"name\":\"Offerte 12.pdf\"", mail);
                p.Stuur("m365-afmelden");
                p.Stuur(Offerte + ",\"methode\":\"m365\"}");
                Assert.Contains("\"ok\":false,\"fout\":\"Je bent niet aangemeld", p.Wacht("mail-klaar:"));
            }
        }

        [Fact]
        public void Mail_als_concept_schrijft_een_eml_met_de_pdf() {
            using (var p = new Planner()) {
                p.Stuur(Offerte + "}");
                // Een document openen is de taak van het bureaublad; onder Mono mislukt dat.
                Assert.StartsWith("{\"id\":\"q1\",\"ok\":false", p.Wacht("mail-klaar:"));
                // Planner sets TMPDIR to home/tmp, so the draft is searched under
                // tmp/Dalvivex-mail, including subfolders.
                string eml = File.ReadAllText(Directory.GetFiles(Path.Combine(p.Home, "tmp", "Dalvivex-mail"), "*.eml", SearchOption.AllDirectories).Single());
                Assert.Contains("To: a@example.com; b@example.com\r\n", eml);
                Assert.Contains("Subject: Uw offerte\r\n", eml);
                Assert.Contains("X-Unsent: 1\r\n", eml);
                // The empty CRLF line separates headers from the body text.
                Assert.Contains("\r\n\r\nBeste klant\r\n", eml);
                // The attachment's filename header is followed by a blank line and then its base64
                // body.
                Assert.Contains("filename=\"Offerte 12.pdf\"\r\n\r\nJVBERi0", eml);
            }
        }
    }
}
