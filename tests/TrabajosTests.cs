using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

// Los trabajos completos contra el sustituto de la RA, que tests/run arranca, y GeneRA.exe bajo Xvfb
public class TrabajosTests
{
    /// <summary>
    /// Already percent-encoded because Ejecutar pastes the query into the URL as is; Tipo=3 comes
    /// back as tpoCert=3 in the success URL.
    /// </summary>
    const string Campos = "TipoCert=EMPRESA&razonSocial=Ejemplo%20SA&cuit=20123456789&Tipo=3";

    static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    // El diálogo de guardar abre en la carpeta de trabajo, AppData de la prueba
    static string Ejecutar(string consulta, params string[] xdotool)
    {
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GeneRA.exe")}\" \"genera://solicitud/?{consulta}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppData };
        psi.EnvironmentVariables["BROWSER"] = "echo";
        using (var p = Process.Start(psi))
        {
            // Reading starts before the xdotool steps so the child never blocks on a full stdout
            // pipe while its dialogs are being driven.
            var salida = p.StandardOutput.ReadToEndAsync();
            foreach (string pasos in xdotool)
                Process.Start("timeout", "30 xdotool " + pasos).WaitForExit();
            // Returning "colgado" turns a hang into an assertion failure that shows a readable
            // value.
            if (!p.WaitForExit(60000)) { p.Kill(); return "colgado"; }
            return salida.Result.Trim();
        }
    }

    static string Solicitar(string nombre)
    {
        string salida = Ejecutar($"{Campos}&nombre={nombre}");
        Assert.StartsWith("https://localhost:8443/genera/exito?id=", salida);
        Assert.EndsWith("&tpoCert=3", salida);
        return salida.Split('=', '&')[1];
    }

    static X509Certificate2 Instalado(string nombre)
    {
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadOnly);
            // FindBySubjectName matches part of the subject. Null means nothing was found, and
            // callers then fail with a NullReferenceException on HasPrivateKey.
            var certs = store.Certificates.Find(X509FindType.FindBySubjectName, nombre, false);
            return certs.Count > 0 ? certs[0] : null;
        }
    }

    [Fact]
    public async Task Solicitud_ClasesDelPrograma_DanIdOErrorDelServicio()
    {
        var config = ReglasTests.Config;
        var campos = new Dictionary<string, string> { ["cuit"] = InputValidator.ValidateField("20123456789", "cuit", ReglasTests.Campo("cuit")) };
        string pkcs10 = KeyGenerator.GenerateCsr("CN=Ana, SERIALNUMBER=20123456789", 1024, false, config.HardwareProviders);

        var ok = SoapResponseParser.Parse(await GenericSoapClient.CallOperation(config.ServiceUrl, "solicitarCertificado", campos, pkcs10, config));
        Assert.False(ok.Error);
        // The RA stub numbers ids from 1 upward.
        Assert.True(int.Parse(ok.Id) > 0);

        // The JSON round trip makes a separate Config, so the wrong password never reaches the
        // shared ReglasTests.Config.
        var mal = System.Text.Json.JsonSerializer.Deserialize<Config>(System.Text.Json.JsonSerializer.Serialize(config));
        mal.DefaultPassword = "equivocada";
        var error = SoapResponseParser.Parse(await GenericSoapClient.CallOperation(config.ServiceUrl, "solicitarCertificado", campos, pkcs10, mal));
        Assert.True(error.Error);
        Assert.Equal("Usuario o contraseña incorrectos.", error.ErrorDescription);
    }

    [Fact]
    public void Instalacion_SinRespaldo_AbreInstallUrlYDejaLaClaveEnElAlmacen()
    {
        string id = Solicitar("Prueba Instalacion");
        // Tab moves off the default button before Return; the Respaldo test presses Return alone
        // and gets the backup.
        Assert.Equal("https://localhost:8443/genera/instalado",
            Ejecutar("Id=" + id, "search --sync --name completa", "sleep 1 key Tab Return"));
        Assert.True(Instalado("Prueba Instalacion").HasPrivateKey);
    }

    [Fact]
    public void Instalacion_IdDesconocidoOSinClavePendiente_AbreErrorUrl()
    {
        // The RA has no request with id 999999.
        Assert.StartsWith("https://localhost:8443/genera/error?error=", Ejecutar("Id=999999"));

        string id = Solicitar("Prueba Sin Clave");
        // This deletes every pending key, including the one for this request, so the install finds
        // no matching key.
        Directory.Delete(ReglasTests.Pendientes, true);
        Assert.Contains(Uri.EscapeDataString("No se encontró la clave privada local"), Ejecutar("Id=" + id));
    }

    [Fact]
    public void Respaldo_GuardaPfxConCertificadoYClave()
    {
        // Deleted first so a file left by an earlier run cannot pass. Return in the save dialog
        // accepts this name in the working directory.
        string pfx = Path.Combine(AppData, "Firma_Digital.pfx");
        File.Delete(pfx);
        // The password is typed twice, into the field and its confirmation, before the save dialog
        // appears.
        Ejecutar("Id=" + Solicitar("Prueba Respaldo"),
            "search --sync --name completa", "sleep 1 key Return",
            "search --sync --name \"Crear contrase\"", "sleep 1 type --delay 50 clave1", "key Tab", "type --delay 50 clave1", "key Return",
            "search --sync --name Save", "sleep 1 key Return");
        var respaldo = new X509Certificate2(pfx, "clave1");
        // The same thumbprint shows the PFX holds the certificate that was just installed.
        Assert.Equal(Instalado("Prueba Respaldo").Thumbprint, respaldo.Thumbprint);
        Assert.True(respaldo.HasPrivateKey);
    }

    [Fact]
    public async Task Configuracion_SeCopiaAlPrimerInicioYSoloUnaVersionMayorLaReemplaza()
    {
        File.Delete(AppPathManager.ConfigPath);
        AppPathManager.InitializeStorage();
        string local = File.ReadAllText(AppPathManager.ConfigPath);
        Assert.Equal(File.ReadAllText(AppPathManager.DefaultConfigPath), local);
        string servida = Path.Combine(AppData, "servida.json"), apartada = AppPathManager.DefaultConfigPath + ".apartada";
        try
        {
            // This depends on the shipped file containing the exact text "Version": 1; otherwise
            // Replace changes nothing. A served version 0 is lower, so the local file stays as it
            // was.
            File.WriteAllText(servida, local.Replace("\"Version\": 1", "\"Version\": 0"));
            Assert.Equal(1, (await new ConfigService().LoadAndUpgrade()).Version);
            Assert.Equal(local, File.ReadAllText(AppPathManager.ConfigPath));

            File.WriteAllText(servida, local.Replace("\"Version\": 1", "\"Version\": 2"));
            Assert.Equal(2, (await new ConfigService().LoadAndUpgrade()).Version);
            // A higher served version replaces the local file with the served text exactly.
            Assert.Equal(File.ReadAllText(servida), File.ReadAllText(AppPathManager.ConfigPath));

            // Sin ninguna configuración: la caja de error crítico, y el programa termina al cerrarla
            File.Delete(AppPathManager.ConfigPath);
            File.Move(AppPathManager.DefaultConfigPath, apartada);
            // With no config anywhere, the program only shows the critical box and prints no URL,
            // so the output is "".
            Assert.Equal("", Ejecutar("Id=1", "search --sync --name Atenci", "sleep 1 key Return"));
        }
        finally
        {
            // Restored in every case so the following tests find the shipped config and no served
            // file.
            if (File.Exists(apartada)) File.Move(apartada, AppPathManager.DefaultConfigPath);
            File.Delete(servida);
            File.Copy(AppPathManager.DefaultConfigPath, AppPathManager.ConfigPath, true);
        }
    }

    [Fact]
    public void VersionNoHabilitada_AbreErrorUrlUpdateRequired()
    {
        AppPathManager.InitializeStorage();
        File.WriteAllText(AppPathManager.ConfigPath, File.ReadAllText(AppPathManager.DefaultConfigPath).Replace("\"1.0.0.0\"", "\"0.9.0.0\""));
        try
        {
            Assert.Equal("https://localhost:8443/genera/error?error=UPDATE_REQUIRED", Ejecutar(Campos + "&nombre=Ana"));
        }
        finally
        {
            File.Copy(AppPathManager.DefaultConfigPath, AppPathManager.ConfigPath, true);
        }
    }
}
