/*
 * After a certificate is installed, offers the user a PFX backup of it together with its chain.
 * ProcesarRespaldo finds the installed copy by thumbprint in the current user's personal store and
 * checks that its private key can be exported before asking the user. LanzarDialogos then collects
 * a password and a file path and writes the PFX. The work runs on a separate STA thread because
 * the Windows Forms dialogs need one, and the caller blocks until that thread finishes.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

public static class ExportarPfx
{
    public static void ProcesarRespaldo(string certBase64)
    {
        if (string.IsNullOrEmpty(certBase64)) return;

        // Strips the PEM header, footer and whitespace so both PEM text and bare base64 decode;
        // text that still is not base64 throws inside the thread and is reported in a message box.
        string cleanBase64 = certBase64
            .Replace("-----BEGIN CERTIFICATE-----", "")
            .Replace("-----END CERTIFICATE-----", "")
            .Replace("\r", "").Replace("\n", "").Replace(" ", "").Trim();

        Thread t = new Thread(() =>
        {
            try
            {
                byte[] data = Convert.FromBase64String(cleanBase64);
                string thumb;
                using (X509Certificate2 temp = new X509Certificate2(data))
                    thumb = temp.Thumbprint;

                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false);
                    // Nothing is shown when the certificate is absent from the store or has no
                    // private key there.
                    if (certs.Count > 0 && certs[0].HasPrivateKey)
                    {
                        // VALIDACIÓN ANTES DE PREGUNTAR
                        if (!EsExportable(certs[0])) return;

                        DialogResult res = MessageBox.Show(
                            "Su certificado fue instalado correctamente. \r\n\r\n\r\n¿Desea realizar una copia de respaldo a un archivo (.pfx)?",
                            "Instalación completa",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Information);

                        if (res == DialogResult.Yes) LanzarDialogos(certs[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error en respaldo: " + ex.Message);
            }
        });

        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Join blocks the caller until the user has answered every dialog, so the install URL is
        // opened only afterwards.
        t.Join();
    }

    private static void LanzarDialogos(X509Certificate2 cert)
    {
        using (PasswordDialog pDialog = new PasswordDialog())
        {
            if (pDialog.ShowDialog() == DialogResult.OK)
            {
                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "Archivo PFX (*.pfx)|*.pfx";
                    sfd.FileName = "Firma_Digital.pfx";

                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        X509Certificate2Collection certCollection = new X509Certificate2Collection();
                        using (X509Chain chain = new X509Chain())
                        {
                            // With revocation checks off, building the chain does not query
                            // revocation lists; whatever elements Build finds are exported, even
                            // if the chain is incomplete.
                            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            chain.Build(cert);
                            foreach (X509ChainElement el in chain.ChainElements)
                                certCollection.Add(el.Certificate);
                        }

                        // The chain elements begin with the end certificate itself, so the leaf is
                        // in the collection along with its issuers; the dialog's password protects
                        // the file.
                        byte[] pfxBytes = certCollection.Export(X509ContentType.Pfx, pDialog.Password);
                        File.WriteAllBytes(sfd.FileName, pfxBytes);
                    }
                }
            }
        }
    }
/// <summary>
/// Returns true only when the key is RSA and its CNG or CryptoAPI export flag allows export; other
/// key types and any error give false, which suppresses the backup prompt.
/// </summary>
private static bool EsExportable(X509Certificate2 cert)
{
    try
    {
        using (var rsa = cert.GetRSAPrivateKey())
        {
            // Si es RSA Cng (moderno)
            if (rsa is System.Security.Cryptography.RSACng cng)
            {
                return (cng.Key.ExportPolicy & System.Security.Cryptography.CngExportPolicies.AllowExport) != 0;
            }

            // Si es RSA Legacy (CryptoAPI / eTokens)
            if (rsa is System.Security.Cryptography.RSACryptoServiceProvider csp)
            {
                return csp.CspKeyContainerInfo.Exportable;
            }
        }
        return false;
    }
    catch
    {
        return false;
    }
}
}
