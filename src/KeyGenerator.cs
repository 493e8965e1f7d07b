/*
 * Produces a base64 PKCS#10 certificate signing request, with the key pair made either in the
 * Windows software key storage provider or on a smart card or token through its CSP. GenerateCsr
 * is the entry point. For hardware, it resolves a CSP name from the caller's provider list, either
 * by alias or by probing PC/SC readers for an inserted card. It then hands that name to
 * GenerateHardwareCsr. Both generation paths build the request the same way: create the key,
 * initialize the PKCS#10 from it, encode the subject, and let the enrollment object serialize it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CERTENROLLLib; 

public static class KeyGenerator
{
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref uint pcchReaders);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

    [DllImport("winscard.dll")]
    private static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);

    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(IntPtr hContext);

    /// <summary>
    /// An empty tokenAlias or "AUTO" skips the alias lookup and goes straight to card detection. An
    /// alias with no matching provider Name, or one whose CspName is empty, also falls back to
    /// detection rather than failing.
    /// </summary>
    public static string GenerateCsr(string distinguishedName, int keySize, bool useHardware, List<HardwareProvider> providers, string tokenAlias = null)
    {
        if (!useHardware) return GenerateSoftwareCsr(distinguishedName, keySize);

        string cspName = null;
        if (!string.IsNullOrEmpty(tokenAlias) && !tokenAlias.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
        {
            var p = providers.FirstOrDefault(x => x.Name.Equals(tokenAlias, StringComparison.OrdinalIgnoreCase));
            if (p != null) cspName = p.CspName;
        }

        if (string.IsNullOrEmpty(cspName)) cspName = GetCspWithCardPresent(providers);
        if (string.IsNullOrEmpty(cspName)) throw new Exception("No se detectó el dispositivo solicitado o no hay una tarjeta insertada en el lector.");

        return GenerateHardwareCsr(distinguishedName, keySize, cspName);
    }

    /// <summary>
    /// Returns the CspName of the first provider whose ReaderPrefixes value appears anywhere in the
    /// name of a reader that currently accepts a connection. The match is a case-insensitive
    /// substring test, not a true prefix test. Readers are checked in the order PC/SC lists them,
    /// and providers in list order.
    /// </summary>
    private static string GetCspWithCardPresent(List<HardwareProvider> providers)
    {
        IntPtr hContext = IntPtr.Zero;
        if (SCardEstablishContext(0, IntPtr.Zero, IntPtr.Zero, out hContext) != 0) return null;

        try
        {
            uint size = 0;
            // The first call passes a null buffer only to learn the required length, counted in
            // characters. A length of 1 or less is just the terminator, meaning no readers.
            SCardListReaders(hContext, null, null, ref size);
            if (size <= 1) return null;

            // Each Unicode character takes two bytes. For example, size 20 needs a 40-byte buffer.
            byte[] buffer = new byte[size * 2];
            if (SCardListReaders(hContext, null, buffer, ref size) == 0)
            {
                string rawReaders = System.Text.Encoding.Unicode.GetString(buffer);
                foreach (string reader in rawReaders.Split('\0').Where(s => !string.IsNullOrEmpty(s)))
                {
                    IntPtr hCard = IntPtr.Zero; uint dummy = 0;
                    // Shared mode (2) with T=0 or T=1 (0x3) only succeeds when a card is present.
                    // The connection is dropped at once with the card left as is, because it
                    // serves only as a presence test.
                    if (SCardConnect(hContext, reader, 0x00000002, 0x3, out hCard, out dummy) == 0)
                    {
                        SCardDisconnect(hCard, 0);
                        foreach (var p in providers)
                        {
                            if (p.ReaderPrefixes.Any(prefix => reader.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0))
                                return p.CspName;
                        }
                    }
                }
            }
        }
        finally { SCardReleaseContext(hContext); }
        return null;
    }

    /// <summary>
    /// Returns the name of the first installed CSP containing keyword, ignoring case, or null if
    /// none does. The COM collection is released even when enumeration throws.
    /// </summary>
    private static string FindBestMatch(string keyword)
    {
        var list = new CCspInformations();
        try
        {
            list.AddAvailableCsps();
            foreach (ICspInformation info in list)
            {
                if (info.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return info.Name;
            }
        }
        finally { Marshal.ReleaseComObject(list); }
        return null;
    }

    private static string GenerateHardwareCsr(string dn, int keySize, string cspName)
    {
        // Ticks is a long decimal number, and Substring(10) keeps only its trailing digits. For
        // example, 638400000012345678 yields "CSR-12345678". Fewer than 10 digits would make
        // Substring throw.
        string containerName = "CSR-" + DateTime.Now.Ticks.ToString().Substring(10);
        CX509PrivateKey privateKey = new CX509PrivateKey();
        CX509Enrollment enroll = new CX509Enrollment();

        try
        {
            privateKey.ProviderName = cspName;
            privateKey.ProviderType = X509ProviderType.XCN_PROV_RSA_FULL;
            privateKey.ContainerName = containerName;
            privateKey.Length = keySize;
            privateKey.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
            privateKey.MachineContext = false;
            // Silent false lets the CSP show its own PIN or confirmation UI during Create.
            privateKey.Silent = false;

            try 
            {
                privateKey.Create(); 
            }
            catch (COMException ex)
            {
                // The COM error code is reported in hex so the token failure can be identified.
                throw new Exception($"Error de hardware: No se pudo establecer comunicación con el token (0x{ex.ErrorCode:X}). Verifique que el dispositivo esté correctamente conectado.");
            }

            CX509CertificateRequestPkcs10 req = new CX509CertificateRequestPkcs10();
            req.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextUser, privateKey, "");
            
            CX500DistinguishedName n = new CX500DistinguishedName();
            n.Encode(dn, X500NameFlags.XCN_CERT_NAME_STR_NONE);
            req.Subject = n;

            enroll.InitializeFromRequest(req);
            // The request is returned base64-encoded. Both COM objects are released in finally,
            // whether this succeeds or throws.
            return enroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
        }
        finally
        {
            if (privateKey != null) Marshal.ReleaseComObject(privateKey);
            if (enroll != null) Marshal.ReleaseComObject(enroll);
        }
    }

    private static string GenerateSoftwareCsr(string dn, int keySize)
    {
        CX509PrivateKey privateKey = new CX509PrivateKey();
        // The software key is created as exportable, unlike the hardware key, which sets no export
        // policy.
        privateKey.ProviderName = "Microsoft Software Key Storage Provider"; 
        privateKey.Length = keySize;
        privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
        privateKey.Create();

        CX509CertificateRequestPkcs10 req = new CX509CertificateRequestPkcs10();
        req.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextUser, privateKey, "");
        CX500DistinguishedName n = new CX500DistinguishedName();
        n.Encode(dn, X500NameFlags.XCN_CERT_NAME_STR_NONE);
        req.Subject = n;
        var enroll = new CX509Enrollment();
        enroll.InitializeFromRequest(req);
        return enroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
    }
}
