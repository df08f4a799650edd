// Stand-in voor het installatieprogramma van een update: installeert niets, maar schrijft de
// argumenten die het kreeg naar het bestand uit het argument /LOG="...".
using System;
using System.IO;
using System.Linq;

static class Program {
    static void Main(string[] args) {
        string log = args.Where(a => a.StartsWith("/LOG=")).Select(a => a.Substring(5).Trim('"')).FirstOrDefault();
        if (log != null) File.WriteAllText(log, "Installatie (stand-in) met: " + string.Join(" ", args) + Environment.NewLine);
    }
}
