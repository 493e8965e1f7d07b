// Sustituto del servicio SOAP de la autoridad de registro (RA): HTTPS en localhost, en el puerto
// de ServiceUrl. Recibe las solicitudes PKCS#10, las verifica y emite al momento un certificado
// real con una CA propia; responde estadoSolicitud y sirve el archivo de configuración en
// ConfigUpdateUrl. Uso: RaServer <config.json con sus ajustes> <carpeta del certificado TLS> [config servida]
using System.Collections.Concurrent;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Xml.Linq;

// Reads each SOAP body's first element and checks its credentials against DefaultUser and
// DefaultPassword. estadoSolicitud returns a certificate kept only in memory, and any other
// operation signs the PKCS#10 with a CA made fresh at each start. Ids run from 1, so they and the
// certificates are lost when the stub restarts.
var ajustes = JsonDocument.Parse(File.ReadAllText(args[0])).RootElement;
string Ajuste(string nombre) => ajustes.GetProperty(nombre).GetString();
var serviceUrl = new Uri(Ajuste("ServiceUrl"));
string servida = args.Length > 2 ? args[2] : null;

// Certificado TLS propio, guardado para que Mono siga confiando en él
string pem = Path.Combine(args[1], "ra.pem"), clave = Path.Combine(args[1], "ra.key");
if (!File.Exists(pem))
{
    using var rsa = RSA.Create(2048);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName("localhost");
    using var nuevo = Autofirmado("CN=localhost", rsa, san.Build());
    Directory.CreateDirectory(args[1]);
    File.WriteAllText(clave, rsa.ExportPkcs8PrivateKeyPem());
    File.WriteAllText(pem, nuevo.ExportCertificatePem());
}
var tls = X509Certificate2.CreateFromPemFile(pem, clave);
// CA que emite los certificados, nueva en cada inicio
using var claveCa = RSA.Create(2048);
var ca = Autofirmado("CN=CA de la RA de prueba", claveCa, new X509BasicConstraintsExtension(true, false, 0, true));
var emitidos = new ConcurrentDictionary<string, string>();
int ultimoId = 0;

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(serviceUrl.Port, l => l.UseHttps(tls)));
var app = builder.Build();

app.MapGet(new Uri(Ajuste("ConfigUpdateUrl")).AbsolutePath, () =>
    servida != null && File.Exists(servida) ? Results.Text(File.ReadAllText(servida), "application/json") : Results.NotFound());

app.MapPost(serviceUrl.AbsolutePath, async (HttpRequest http) =>
{
    string operacion = http.Headers["SOAPAction"].ToString().Trim('"');
    var cuerpo = XDocument.Parse(await new StreamReader(http.Body).ReadToEndAsync())
        .Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
    string Campo(string nombre) => cuerpo.Elements().FirstOrDefault(e => e.Name.LocalName == nombre)?.Value;

    // estadoSolicitud nombra sus credenciales con mayúscula; las solicitudes, con minúscula
    bool estado = operacion == "estadoSolicitud";
    if (Campo(estado ? "Usuario" : "usuario") != Ajuste("DefaultUser") || Campo(estado ? "Password" : "password") != Ajuste("DefaultPassword"))
        return Respuesta(operacion, ("error", "true"), ("errorDescripcion", "Usuario o contraseña incorrectos."));
    if (estado)
        return emitidos.TryGetValue(Campo("Id") ?? "", out var cert)
            ? Respuesta(operacion, ("error", "false"), ("estado", "Emitido"), ("certificado", cert))
            : Respuesta(operacion, ("error", "true"), ("errorDescripcion", $"No existe la solicitud {Campo("Id")}."));

    CertificateRequest solicitud;
    try
    {
        solicitud = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(Campo("PKCS10") ?? ""),
            HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
    }
    catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
    {
        return Respuesta(operacion, ("error", "true"), ("errorDescripcion", "La solicitud PKCS#10 no es válida."));
    }
    using var emitido = solicitud.Create(ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2), RandomNumberGenerator.GetBytes(16));
    string id = Interlocked.Increment(ref ultimoId).ToString();
    emitidos[id] = Convert.ToBase64String(emitido.RawData);
    return Respuesta(operacion, ("error", "false"), ("id", id));
});

app.Run();

static X509Certificate2 Autofirmado(string nombre, RSA rsa, X509Extension extension)
{
    var req = new CertificateRequest(nombre, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    req.CertificateExtensions.Add(extension);
    return req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
}

static IResult Respuesta(string operacion, params (string nombre, string valor)[] campos) => Results.Content(
    $@"<?xml version=""1.0"" encoding=""utf-8""?><soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""><soapenv:Body>" +
    $@"<ns1:{operacion}Response xmlns:ns1=""http://services.solicitud.ws.postal.example""><ns1:{operacion}Return>" +
    string.Concat(campos.Select(c => $"<ns1:{c.nombre}>{SecurityElement.Escape(c.valor)}</ns1:{c.nombre}>")) +
    $"</ns1:{operacion}Return></ns1:{operacion}Response></soapenv:Body></soapenv:Envelope>", "text/xml");
