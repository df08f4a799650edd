using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Projectplanner {
    // De proefperiode: de pagina beoordeelt die aan de hand van proefStart en vandaag.
    static class Proef {
        public static string[] Bepaal(string aangemaakt) {
            string pad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Projectplanner", "proef.json");
            DateTime eerste = DateTime.Today, laatste = DateTime.Today;
            // De eerste dag op deze pc en de laatst geziene datum; een onleesbaar bestand telt als geen.
            try {
                var r = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(pad, Encoding.UTF8));
                DateTime e = Datum(r["eerste"]).Value, l = Datum(r["laatste"]).Value;
                eerste = e;
                // Een teruggezette klok maakt de proef niet langer.
                if (l > laatste) laatste = l;
            } catch { }
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(pad));
                File.WriteAllText(pad, new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
                    { "eerste", eerste.ToString("yyyy-MM-dd") }, { "laatste", laatste.ToString("yyyy-MM-dd") } }));
            } catch { }
            // De proef begint op de vroegste van de eerste dag en de aanmaakdatum van de werkruimte.
            DateTime? gemaakt = Datum(aangemaakt);
            DateTime begin = gemaakt.HasValue && gemaakt.Value < eerste ? gemaakt.Value : eerste;
            return new[] { begin.ToString("yyyy-MM-dd"), laatste.ToString("yyyy-MM-dd") };
        }

        static DateTime? Datum(string s) {
            DateTime d;
            return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
        }
    }
}
