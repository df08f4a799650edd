/*
 * Tests what starting the program produces: config.json with a client id per profile, the init
 * message sent after "klaar", PDF output, and the trial dates kept in proef.json. Json, Vandaag,
 * Init and Lees are shared with the other test classes through using static. Every run starts from
 * its own home folder unless a test reuses one on purpose, which lets it check what persists
 * between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

namespace Projectplanner.Tests {
    public class StartTests {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        internal static readonly string Vandaag = DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>
        /// Waits for the init message and parses its JSON into a dictionary.
        /// </summary>
        internal static Dictionary<string, object> Init(Planner p) { return Json.Deserialize<Dictionary<string, object>>(p.Wacht("init:")); }

        internal static Dictionary<string, object> Lees(string pad) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(pad)); }

        [Fact]
        public void Start_schrijft_de_instellingen_met_een_client_id_ook_per_profiel() {
            string home = Planner.NieuweMap();
            using (var p = new Planner(home)) {
                p.Stuur("klaar");
                p.Wacht("init:");
                string client = (string)Lees(Path.Combine(p.AppMap, "config.json"))["Client"];
                // The client id is the lowercased machine name without spaces, a dash and 8 hex
                // digits, for example "mypc-1a2b3c4d" for "My PC".
                Assert.Matches("^" + Regex.Escape(Environment.MachineName.ToLowerInvariant().Replace(" ", "")) + "-[0-9a-f]{8}$", client);
            }
            using (var p = new Planner(home, "--profiel Werk")) {
                p.Stuur("klaar");
                object client = Init(p)["client"];
                // Profile Werk gets its own client, stored under profielen/Werk; it differs from
                // the main profile's client.
                Assert.NotEqual(Lees(Path.Combine(p.AppMap, "config.json"))["Client"], client);
                Assert.Equal(client, Lees(Path.Combine(p.AppMap, "profielen", "Werk", "config.json"))["Client"]);
            }
        }

        [Fact]
        public void Klaar_geeft_de_startgegevens_zonder_werkruimte_en_opnieuw_bij_een_tweede_klaar() {
            using (var p = new Planner()) {
                p.Stuur("klaar");
                var init = Init(p);
                Assert.Equal("1.0.0", init["versie"]);
                Assert.Equal("", init["pad"]);
                Assert.Equal(Environment.MachineName, init["pc"]);
                // The account ends with a backslash followed by the user name.
                Assert.EndsWith("\\" + Environment.UserName, (string)init["account"]);
                Assert.Equal(Vandaag, init["proefStart"]);
                Assert.False(init.ContainsKey("werkruimte"));
                p.Stuur("klaar");
                // A second klaar repeats init with the same client.
                Assert.Equal(init["client"], Init(p)["client"]);
            }
        }

        [Fact]
        public void Pdf_schrijft_een_pdf_van_een_a4_pagina() {
            string home = Planner.NieuweMap(), pdf = Path.Combine(home, "offerte.pdf");
            // The PDF target path is passed through PP_PDF_TEST.
            using (var p = new Planner(home, "--sta-elke-map-toe", "PP_PDF_TEST=" + pdf)) {
                p.Stuur("pdf:Offerte 7");
                Assert.Equal("PDF opgeslagen: offerte.pdf", p.Wacht("info:"));
                string tekst = File.ReadAllText(pdf);
                Assert.StartsWith("%PDF", tekst);
                // The page size is checked through the MediaBox values in the file's text.
                Assert.Contains("/MediaBox[0 0 595.44 841.68]", tekst);
            }
        }

        [Fact]
        public void Proefdatums_blijven_bij_een_nieuwe_werkruimte_en_lopen_niet_terug() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "ws");
            using (var p = new Planner(home, "--sta-elke-map-toe")) {
                p.Stuur("klaar");
                var init = Init(p);
                Assert.Equal(Vandaag, init["proefStart"]);
                Assert.Equal(Vandaag, init["vandaag"]);
                p.Stuur("maak:{\"pad\":" + Json.Serialize(map) + ",\"naam\":\"T\",\"ik\":\"A\"}");
                // Creating a workspace leaves proefStart unchanged.
                Assert.Equal(Vandaag, Init(p)["proefStart"]);
            }
            // De laatst geziene datum ligt na vandaag (de klok is teruggezet): die blijft gelden.
            string proef = Path.Combine(home, ".config", "Projectplanner", "proef.json"), later = DateTime.Today.AddDays(40).ToString("yyyy-MM-dd");
            // Relies on the exact text "\"laatste\":\"" followed by today's date; if the format
            // differs, the replace changes nothing.
            File.WriteAllText(proef, File.ReadAllText(proef).Replace("\"laatste\":\"" + Vandaag, "\"laatste\":\"" + later));
            using (var p = new Planner(home)) {
                p.Stuur("klaar");
                Assert.Equal(later, Init(p)["vandaag"]);
            }
        }

        [Fact]
        public void Proef_begint_bij_een_werkruimte_van_voor_het_eerste_gebruik() {
            string home = Planner.NieuweMap(), map = Path.Combine(home, "oud");
            Directory.CreateDirectory(map);
            // A workspace created before the first use moves proefStart back to its Aangemaakt
            // date once it is linked.
            File.WriteAllText(Path.Combine(map, "werkruimte.json"), "{\"Id\":\"w1\",\"Naam\":\"Oud\",\"Aangemaakt\":\"2025-03-01\"}");
            using (var p = new Planner(home)) {
                p.Stuur("koppel:" + map);
                Assert.Equal("2025-03-01", Init(p)["proefStart"]);
            }
        }
    }
}
