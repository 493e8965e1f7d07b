/*
 * Runs the program's validation, SOAP reply parsing, version check and PKCS#10 generation
 * in-process, with the configuration shipped next to the program and no RA involved. Two shared
 * resources make test order matter: the process-wide GENERA_LECTORES variable and the CertEnroll
 * stub's pending-key folder, which TrabajosTests also deletes. That is why the assembly attribute
 * turns off parallel test runs for every class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reglas de las que dependen los trabajos, con la configuración que se entrega junto al programa
public class ReglasTests
{
    /// <summary>
    /// Read once per run and shared with TrabajosTests; case-insensitive names let camelCase JSON
    /// keys fill the PascalCase properties.
    /// </summary>
    internal static readonly Config Config = JsonSerializer.Deserialize<Config>(
        File.ReadAllText(AppPathManager.DefaultConfigPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

    // Carpeta donde el sustituto de CertEnroll guarda las claves pendientes
    internal static readonly string Pendientes = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CertEnroll", "Pending");

    /// <summary>
    /// GetProperty throws KeyNotFoundException when the EMPRESA type or the field is missing, so a
    /// renamed field fails here before the validator runs.
    /// </summary>
    internal static JsonElement Campo(string nombre) =>
        Config.CertificateTypes.GetProperty("EMPRESA").GetProperty("fields").GetProperty(nombre);

    /// <summary>
    /// Rows: a name of only a space counts as empty; 12 digits exceed the cuit maximum of 11; an X
    /// in 11 characters trips the character rule. The message must quote the field as 'campo' and
    /// contain the given text.
    /// </summary>
    [Theory]
    [InlineData("nombre", " ", "es obligatorio")]
    [InlineData("cuit", "201234567890", "supera la longitud máxima permitida de 11")]
    [InlineData("cuit", "2012345678X", "contiene caracteres no válidos")]
    public void InputValidator_RechazaCampoInvalido(string campo, string valor, string mensaje)
    {
        var ex = Assert.Throws<ArgumentException>(() => InputValidator.ValidateField(valor, campo, Campo(campo)));
        Assert.Contains($"'{campo}'", ex.Message);
        Assert.Contains(mensaje, ex.Message);
    }

    [Fact]
    public void InputValidator_AceptaValidoYOpcionalVacio()
    {
        // A valid value comes back unchanged, and an empty email is accepted as "", so email has
        // to stay optional in the shipped config.
        Assert.Equal("20123456789", InputValidator.ValidateField("20123456789", "cuit", Campo("cuit")));
        Assert.Equal("", InputValidator.ValidateField("", "email", Campo("email")));
    }

    [Fact]
    public void SoapResponseParser_LeeExitoErrorYFaltaDeRespuesta()
    {
        const string ns = "xmlns:ns1=\"urn:x\"";
        var ok = SoapResponseParser.Parse($"<e><ns1:altaReturn {ns}><ns1:error>false</ns1:error><ns1:id>42</ns1:id></ns1:altaReturn></e>");
        Assert.False(ok.Error);
        Assert.Equal("42", ok.Id);

        var error = SoapResponseParser.Parse($"<e><ns1:altaReturn {ns}><ns1:error>true</ns1:error><ns1:errorDescripcion>Sin cupo</ns1:errorDescripcion></ns1:altaReturn></e>");
        Assert.True(error.Error);
        Assert.Equal("Sin cupo", error.ErrorDescription);

        // xUnit's Assert.Throws wants exactly Exception, not a subclass, for a reply that has a
        // Response element but no Return element.
        Assert.Throws<Exception>(() => SoapResponseParser.Parse("<e><ns1:altaResponse xmlns:ns1=\"urn:x\"/></e>"));
    }

    [Theory]
    [InlineData("0.9.0.0; 1.0.0.0", true)]
    [InlineData("1.0.0.1,2.0", false)]
    [InlineData("", false)]
    public void VersionChecker_SoloVersionesHabilitadas(string lista, bool valida)
    {
        Assert.Equal(valida, VersionChecker.EsVersionValida(lista));
    }

    /// <summary>
    /// Verify checks the signature against the request's own public key, so a CSR signed with some
    /// other key fails here.
    /// </summary>
    internal static Pkcs10CertificationRequest Verificada(string pkcs10)
    {
        var csr = new Pkcs10CertificationRequest(Convert.FromBase64String(pkcs10));
        Assert.True(csr.Verify());
        return csr;
    }

    [Fact]
    public void KeyGenerator_EnDisco_GeneraPkcs10Firmado()
    {
        var csr = Verificada(KeyGenerator.GenerateCsr("CN=Ana, O=Ejemplo SA, SERIALNUMBER=20123456789", 1024, false, Config.HardwareProviders));
        // BouncyCastle prints the subject without the spaces after the commas, with the same three
        // attributes in the same order.
        Assert.Equal("CN=Ana,O=Ejemplo SA,SERIALNUMBER=20123456789", csr.GetCertificationRequestInfo().Subject.ToString());
        Assert.Equal(1024, ((RsaKeyParameters)csr.GetPublicKey()).Modulus.BitLength);
    }

    /// <summary>
    /// Rows: EPASS maps straight to ePass2003. With AUTO, the readers in GENERA_LECTORES (split on
    /// ';') are searched, and "FS USB Token 0" picks ePass2003. With OTRO, the reader "AKS ifdh 0"
    /// picks the eToken provider.
    /// </summary>
    [Theory]
    [InlineData("EPASS", null, "EnterSafe ePass2003 CSP v1.0")]
    [InlineData("AUTO", "Lector sin tarjeta;FS USB Token 0", "EnterSafe ePass2003 CSP v1.0")]
    [InlineData("OTRO", "AKS ifdh 0", "eToken Base Cryptographic Provider")]
    public void KeyGenerator_EnToken_UsaElProveedorDelNombreODelLector(string token, string lectores, string csp)
    {
        // Null removes the variable, and the change is visible to the whole test process.
        Environment.SetEnvironmentVariable("GENERA_LECTORES", lectores);
        var csr = Verificada(KeyGenerator.GenerateCsr("CN=Ana", 1024, true, Config.HardwareProviders, token));
        // La clave queda pendiente con el proveedor que se eligió
        string pendiente = Directory.GetFiles(Pendientes)
            .Select(File.ReadAllText).Single(x => x.Contains(Convert.ToBase64String(((RsaKeyParameters)csr.GetPublicKey()).Modulus.ToByteArrayUnsigned())));
        // The stub writes ToXmlString(true), whose Modulus is base64. The pending file for this
        // key is found by that text, and its Provider attribute shows which CSP was chosen.
        Assert.Contains($"Provider=\"{csp}\"", pendiente);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Lector generico 0")]
    public void KeyGenerator_AutoSinLectorQueCoincida_Avisa(string lectores)
    {
        Environment.SetEnvironmentVariable("GENERA_LECTORES", lectores);
        // A missing reader list and a reader that matches no known device both have to fail the
        // same way.
        var ex = Assert.Throws<Exception>(() => KeyGenerator.GenerateCsr("CN=Ana", 1024, true, Config.HardwareProviders, "AUTO"));
        Assert.StartsWith("No se detectó el dispositivo solicitado", ex.Message);
    }
}
