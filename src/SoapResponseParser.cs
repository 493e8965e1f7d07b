using System.Xml;

public static class SoapResponseParser
{
    public static SoapResponseResult Parse(string soapXml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(soapXml);

        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
        ns.AddNamespace("ser",     "http://services.solicitud.ws.postal.example");

        bool error = bool.Parse(
            doc.SelectSingleNode("//ser:solicitarCertificadoReturn/error", ns)?.InnerText ?? "false");

        return new SoapResponseResult
        {
            Error            = error,
            Id               = doc.SelectSingleNode("//ser:solicitarCertificadoReturn/id", ns)?.InnerText,
            Estado           = doc.SelectSingleNode("//ser:solicitarCertificadoReturn/estado", ns)?.InnerText,
            ErrorDescription = error
                ? doc.SelectSingleNode("//ser:solicitarCertificadoReturn/errorDescripcion", ns)?.InnerText
                : null
        };
    }
}

public class SoapResponseResult
{
    public bool   Error            { get; set; }
    public string Id               { get; set; }
    public string Estado           { get; set; }
    public string ErrorDescription { get; set; }
}
