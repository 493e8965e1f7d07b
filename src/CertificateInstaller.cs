/*
 * Queries a SOAP service for the status of a certificate request. When the service reports the
 * certificate as issued, it installs it into the current user's store through the Windows
 * CertEnroll COM API, offers a PFX backup and opens the install URL in the default browser. The
 * other outcomes open the error URL with a message appended as an error query parameter.
 * InstallCertificate drives the whole flow, and EjecutarInstalacionCertEnroll turns COM failures
 * into user-facing messages that reach InstallCertificate's catch.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

public static class CertificateInstaller
{
    public static async Task InstallCertificate(string usuario, string password, string idSolicitud, string installUrl, string errorUrl, string serviceUrl)
    {
        // 1. XML para consultar estado (estadoSolicitud)
        string envelope = $@"<?xml version=""1.0"" encoding=""utf-8""?>
            <soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
                              xmlns:ser=""http://services.solicitud.ws.postal.example"">
              <soapenv:Header/>
              <soapenv:Body>
                <ser:estadoSolicitud>
                    <Usuario>{SecurityElement.Escape(usuario)}</Usuario>
                    <Password>{SecurityElement.Escape(password)}</Password>
                    <Id>{SecurityElement.Escape(idSolicitud)}</Id>
                </ser:estadoSolicitud>
              </soapenv:Body>
            </soapenv:Envelope>";

        // Any exception from the request, parsing or installation lands in the catch below, so the
        // caller sees an exception only if opening the error URL itself fails.
        try
        {
            using var client = new HttpClient();
            var content = new StringContent(envelope, System.Text.Encoding.UTF8, "text/xml");
            // The SOAPAction header carries the same operation name as the element inside the
            // envelope body.
            content.Headers.Add("SOAPAction", "estadoSolicitud");

            var response = await client.PostAsync(serviceUrl, content);
            var responseBody = await response.Content.ReadAsStringAsync();

            var doc = new XmlDocument();
            // LoadXml throws on a body that is not XML, such as an HTML error page; that exception
            // reaches the catch and its message is sent to the error page.
            doc.LoadXml(responseBody);
            
            // Buscamos el nodo de respuesta (ignorando namespaces para mayor compatibilidad)
            var returnNode = doc.SelectSingleNode("//*[local-name()='estadoSolicitudReturn']");
            if (returnNode == null) throw new Exception("No se recibió respuesta del servidor del correo.");

            // 2. Extraer datos de la respuesta
            string estado = returnNode.SelectSingleNode("*[local-name()='estado']")?.InnerText;
            string certContent = returnNode.SelectSingleNode("*[local-name()='certificado']")?.InnerText;
            // A missing error element, or any text other than "true" in any letter case, counts as
            // no error.
            bool sysError = returnNode.SelectSingleNode("*[local-name()='error']")?.InnerText?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false;

            if (sysError)
            {
                string desc = returnNode.SelectSingleNode("*[local-name()='errorDescripcion']")?.InnerText;
                // The server's own description is passed through; if the element is missing,
                // RedirectToError substitutes "Unknown".
                RedirectToError(errorUrl, desc);
                return;
            }

            // 3. Emitido: Instalar en el SO y redirigir
            if (estado == "Emitido" && !string.IsNullOrEmpty(certContent))
            {
                // Instalamos el certificado en el almacen de Windows usando CertEnroll
                EjecutarInstalacionCertEnroll(certContent); 
                // Runs only after the COM install returned without throwing, because the backup
                // looks the certificate up by thumbprint in the user's personal store and needs
                // its private key attached.
                ExportarPfx.ProcesarRespaldo(certContent);
                Process.Start(new ProcessStartInfo { FileName = installUrl, UseShellExecute = true });
            }
            else
            {
                // Reached when the status is anything but "Emitido" (compared case-sensitively) or
                // the certificate text is empty; a status of "Rechazado" yields
                // error=Estado%3A%20Rechazado.
                RedirectToError(errorUrl, $"Estado: {estado}");
            }
        }
        catch (Exception ex)
        {
            // Messages thrown by EjecutarInstalacionCertEnroll arrive here through ex.Message and
            // are URL-escaped together with the HTML tags they carry.
            RedirectToError(errorUrl, $"<b>Error de instalación:</b> {ex.Message}");
        }
    }

    /// <summary>
    /// Hands the issued certificate to CertEnroll in the user context so Windows pairs it with the
    /// private key created when the request was generated; XCN_CRYPT_STRING_ANY lets it accept the
    /// text in any encoding it recognizes.
    /// </summary>
    private static void EjecutarInstalacionCertEnroll(string certContent)
    {
        // GUID para CX509Enrollment (CertEnroll)
        Guid clsid = new Guid("884E2046-217D-11DA-B2A4-000E7BBB2B09");
        // The COM object is created late-bound from its class ID and then cast to the interop
        // interface.
        var enrollment = (CERTENROLLLib.CX509Enrollment)Activator.CreateInstance(Type.GetTypeFromCLSID(clsid));

        try
        {
            // Inicializamos el enrolamiento en el contexto del usuario
            enrollment.Initialize(CERTENROLLLib.X509CertificateEnrollmentContext.ContextUser);
            
            // Instalamos la respuesta. 
            // AllowUntrustedRoot permite instalarlo aunque la CA emisora no esté en las raíces confiables de la PC.
            enrollment.InstallResponse(
                CERTENROLLLib.InstallResponseRestrictionFlags.AllowUntrustedRoot, 
                certContent, 
                CERTENROLLLib.EncodingType.XCN_CRYPT_STRING_ANY, 
                "" 
            );
        }
        catch (COMException comEx)
        {
            // Extraemos el código de error real (HResult) de Windows
            uint hr = (uint)comEx.ErrorCode;
            // Each known HRESULT maps to a Spanish message for the user; any other code is shown
            // in hex, so hr = 0x1234 appears as "(0x1234)".
            string motivo;

            // Códigos comunes de errores en eTokens:
            if (hr == 0x8009001A) // Conjunto de claves dañado o inaccesible
                motivo = "El dispositivo Token no está respondiendo correctamente. Retírelo, vuelva a insertarlo y pruebe nuevamente.";
            else if (hr == 0x80090016) // El contenedor no existe
                motivo = "El contenedor de claves en el dispositivo Token es inválido o no existe.";
            else if (hr == 0x80092004) // El sistema no pudo encontrar la clave privada correspondiente
                motivo = "<b>No se encontró la clave privada local. <BR><BR> Esto puede ocurrir si el certificado ya fue instalado, si fue generado en otra computadora o si se eliminaron los archivos temporales.";
            else
                motivo = $"Error de instalación (0x{hr:X}): El sistema no pudo vincular el certificado con su clave privada.";

            // Rethrown as a plain Exception so InstallCertificate's catch shows only this message;
            // the COM exception's details are not kept.
            throw new Exception(motivo);
        }
        finally
        {
            // Released in finally so the COM reference is freed whether the installation succeeds
            // or throws.
            if (enrollment != null) Marshal.ReleaseComObject(enrollment);
        }
    }

    /// <summary>
    /// Appends the message as the error parameter, using &amp; when the URL already has a query;
    /// "pagina?x=1" with message "a b" becomes "pagina?x=1&amp;error=a%20b".
    /// </summary>
    private static void RedirectToError(string errorUrl, string message)
    {
        string separator = errorUrl.Contains("?") ? "&" : "?";
        string finalUrl = errorUrl + separator + "error=" + Uri.EscapeDataString(message ?? "Unknown");
        // UseShellExecute hands the URL to the shell, which opens it in the user's default
        // browser.
        Process.Start(new ProcessStartInfo { FileName = finalUrl, UseShellExecute = true });
    }
}
