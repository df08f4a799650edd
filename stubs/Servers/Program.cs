// Stand-in voor de updateserver van het programma en voor Microsoft's aanmelding (OAuth2 met apparaatcode)
// en Microsoft Graph (me, me/sendMail), voor één account. Alleen op deze machine: http op 127.0.0.1 en
// https op localhost met een zelfondertekend certificaat, dat bij de start als PEM wordt weggeschreven.
//   dotnet Servers.dll --http 5080 --https 5443 --pem localhost.pem --setup Setup.exe --versie 1.1.0
//                      --account anna@example.com --naam "Anna de Vries" --outbox uit
// Update: GET /feed (het updatebericht), GET /setup.exe (het installatiebestand).
// Aanmelden: POST /devicecode, GET /devicelogin?code=..., POST /token. Graph: GET /me, POST /me/sendMail.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var opties = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) opties[args[i].TrimStart('-')] = args[i + 1];
string Optie(string naam, string standaard) => opties.TryGetValue(naam, out var w) ? w : standaard;
int httpPoort = int.Parse(Optie("http", "5080")), httpsPoort = int.Parse(Optie("https", "5443"));
string setup = Optie("setup", null), versie = Optie("versie", "1.1.0"), outbox = Optie("outbox", "outbox");
string account = Optie("account", "gebruiker@example.com"), naam = Optie("naam", "Gebruiker");

using var rsa = RSA.Create(2048);
var verzoek = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("localhost");
verzoek.CertificateExtensions.Add(san.Build());
using var zelf = verzoek.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText(Optie("pem", "localhost.pem"), zelf.ExportCertificatePem());
var certificaat = X509CertificateLoader.LoadPkcs12(zelf.Export(X509ContentType.Pfx), null);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => {
    k.Listen(System.Net.IPAddress.Loopback, httpPoort);
    k.ListenLocalhost(httpsPoort, l => l.UseHttps(certificaat));
});
var app = builder.Build();
string Willekeurig() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

// ── Updates ──
app.MapGet("/feed", () => Results.Json(new {
    v = versie, url = $"https://localhost:{httpsPoort}/setup.exe",
    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(setup))).ToLowerInvariant() }));
app.MapGet("/setup.exe", () => Results.File(File.ReadAllBytes(setup), "application/octet-stream"));

// ── Aanmelden met een apparaatcode ──
var codes = new ConcurrentDictionary<string, string>();       // apparaatcode → gebruikerscode
var aangemeld = new ConcurrentDictionary<string, bool>();     // gebruikerscode die is ingevoerd
// Access tokens are only looked up in this set and never expire in this stub, although expires_in
// says 3600; Microsoft's access tokens do expire.
var toegang = new ConcurrentDictionary<string, bool>();
var vernieuw = new ConcurrentDictionary<string, bool>();
object Tokens() {
    string t = Willekeurig(), r = Willekeurig();
    toegang[t] = true; vernieuw[r] = true;
    return new { token_type = "Bearer", access_token = t, refresh_token = r, expires_in = 3600 };
}
IResult Fout(string fout, string tekst) => Results.Json(new { error = fout, error_description = tekst }, statusCode: 400);

app.MapPost("/devicecode", (HttpRequest v) => {
    string apparaat = Willekeurig(), gebruiker = Willekeurig()[..8].ToUpperInvariant();
    codes[apparaat] = gebruiker;
    return Results.Json(new { device_code = apparaat, user_code = gebruiker, verification_uri = $"https://localhost:{httpsPoort}/devicelogin",
        interval = 1, expires_in = 900, message = "Open de pagina en voer de code in." });
});
app.MapGet("/devicelogin", (string code) => {
    if (string.IsNullOrEmpty(code) || !codes.Values.Contains(code)) return Results.Content("Onbekende code.", "text/plain", null, 404);
    aangemeld[code] = true;
    return Results.Content("Aangemeld als " + account + ".", "text/plain");
});
app.MapPost("/token", async (HttpRequest v) => {
    var f = await v.ReadFormAsync();
    // The refresh grant here ignores client_id and scope, and the device-code branch does not
    // check grant_type or client_id, unlike Microsoft's token endpoint.
    if (f["grant_type"] == "refresh_token")
        return vernieuw.TryRemove(f["refresh_token"].ToString(), out _) ? Results.Json(Tokens()) : Fout("invalid_grant", "Het vernieuwingstoken is ongeldig.");
    if (!codes.TryGetValue(f["device_code"].ToString(), out var gebruiker)) return Fout("expired_token", "De code is onbekend of verlopen.");
    if (!aangemeld.ContainsKey(gebruiker)) return Fout("authorization_pending", "De gebruiker heeft nog niet aangemeld.");
    codes.TryRemove(f["device_code"].ToString(), out _);
    return Results.Json(Tokens());
});

// ── Graph ──
bool Geldig(HttpRequest v) {
    string kop = v.Headers.Authorization.ToString();
    return kop.StartsWith("Bearer ") && toegang.ContainsKey(kop[7..]);
}
app.MapGet("/me", (HttpRequest v) => Geldig(v) ? Results.Json(new { mail = account, userPrincipalName = account, displayName = naam }) : Results.StatusCode(401));
app.MapPost("/me/sendMail", async (HttpRequest v) => {
    if (!Geldig(v)) return Results.StatusCode(401);
    Directory.CreateDirectory(outbox);
    string tekst = await new StreamReader(v.Body).ReadToEndAsync();
    // Nothing is delivered: the request body is written as a file in the outbox folder; Graph too
    // answers 202 Accepted.
    File.WriteAllText(Path.Combine(outbox, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Willekeurig()[..6] + ".json"), tekst);
    return Results.StatusCode(202);
});

Console.WriteLine($"Klaar: http://127.0.0.1:{httpPoort}/ en https://localhost:{httpsPoort}/");
app.Run();
