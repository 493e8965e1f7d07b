// Sustituto de CertEnroll (la biblioteca COM CERTENROLLLib de Windows) para compilar y ejecutar
// fuera de Windows: solo los tipos y miembros que usa src/. Las claves son RSA reales; la
// solicitud PKCS#10 se arma con BouncyCastle y el certificado emitido se instala con su clave en
// el almacén "My" del usuario a través de Mono.Security.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Mono.Security.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace CERTENROLLLib
{
    public enum X509ProviderType { XCN_PROV_RSA_FULL }
    public enum X509KeySpec { XCN_AT_KEYEXCHANGE }
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_FLAG }
    public enum X509CertificateEnrollmentContext { ContextUser }
    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE }
    public enum EncodingType { XCN_CRYPT_STRING_BASE64, XCN_CRYPT_STRING_ANY }
    public enum InstallResponseRestrictionFlags { AllowUntrustedRoot }

    public class CX509PrivateKey
    {
        // Claves pendientes: las que esperan su certificado, como las solicitudes pendientes de CertEnroll
        internal static string PendingDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CertEnroll", "Pending");

        public string ProviderName { get; set; }
        public X509ProviderType ProviderType { get; set; }
        public string ContainerName { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public bool MachineContext { get; set; }
        public bool Silent { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        internal RSA Key { get; private set; }

        public void Create()
        {
            Key = new RSACryptoServiceProvider(Length);
            ContainerName = ContainerName ?? Guid.NewGuid().ToString();
            Directory.CreateDirectory(PendingDir);
            new XElement("PendingKey", new XAttribute("Provider", ProviderName ?? ""), new XAttribute("Container", ContainerName),
                XElement.Parse(Key.ToXmlString(true))).Save(Path.Combine(PendingDir, ContainerName + ".xml"));
        }
    }

    public class CX500DistinguishedName
    {
        internal X509Name Name { get; private set; }

        public void Encode(string strName, X500NameFlags flags) => Name = new X509Name(strName);
    }

    public class CX509CertificateRequestPkcs10
    {
        internal CX509PrivateKey PrivateKey { get; private set; }
        public CX500DistinguishedName Subject { get; set; }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey privateKey, string templateName)
            => PrivateKey = privateKey;
    }

    [Guid("884E2046-217D-11DA-B2A4-000E7BBB2B09")]
    public class CX509Enrollment
    {
        private CX509CertificateRequestPkcs10 request;

        public void InitializeFromRequest(CX509CertificateRequestPkcs10 request) => this.request = request;

        // PKCS#10 en DER y base64, firmado con la clave de la solicitud
        public string CreateRequest(EncodingType encoding)
        {
            var keys = DotNetUtilities.GetRsaKeyPair(request.PrivateKey.Key);
            var csr = new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private),
                request.Subject.Name, keys.Public, new DerSet());
            return Convert.ToBase64String(csr.GetDerEncoded());
        }

        public void Initialize(X509CertificateEnrollmentContext context) { }

        // Une el certificado (base64 o PEM) con su clave pendiente y lo guarda en el almacén "My" del usuario
        public void InstallResponse(InstallResponseRestrictionFlags restrictions, string response, EncodingType encoding, string password)
        {
            var cert = new X509Certificate(Convert.FromBase64String(Regex.Replace(response, "-----[^-]+-----|\\s", "")));
            byte[] modulus = cert.RSA.ExportParameters(false).Modulus;
            foreach (string path in Directory.Exists(CX509PrivateKey.PendingDir) ? Directory.GetFiles(CX509PrivateKey.PendingDir) : new string[0])
            {
                var key = new RSACryptoServiceProvider();
                key.FromXmlString(XElement.Load(path).Element("RSAKeyValue").ToString());
                if (!key.ExportParameters(false).Modulus.SequenceEqual(modulus)) continue;
                cert.RSA = key;
                X509StoreManager.CurrentUser.Personal.Import(cert);
                File.Delete(path);
                return;
            }
            throw new COMException("No se encontró la clave privada del certificado.", unchecked((int)0x80092004));
        }
    }

    public interface ICspInformation
    {
        string Name { get; }
    }

    public class CCspInformations : List<ICspInformation>
    {
        public void AddAvailableCsps() { }
    }
}
