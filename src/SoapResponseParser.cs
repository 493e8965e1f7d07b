/*
 * Reads the result of a certificate request call from a SOAP response into SoapResponseResult,
 * taking the first element in document order whose name ends in "Return".
 */
using System;
using System.Xml;

public class SoapResponseResult
{
    public bool Error { get; set; }
    public string ErrorDescription { get; set; }
    public string Id { get; set; }
    public string FormBarras { get; set; }
    public string FormNotarial { get; set; }
}

public static class SoapResponseParser
{
    public static SoapResponseResult Parse(string responseXml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(responseXml);

        XmlNode returnNode = null;
        foreach (XmlNode node in doc.GetElementsByTagName("*"))
        {
            // Name includes any prefix, so both "ns:xReturn" and "xReturn" match.
            if (node.Name.EndsWith("Return")) 
            {
                returnNode = node;
                break;
            }
        }

        if (returnNode == null)
            throw new Exception("No se encontró el dato en la respuesta SOAP del servidor.");

        return new SoapResponseResult
        {
            Error = (returnNode["ns1:error"]?.InnerText ?? "true").Equals("true", StringComparison.OrdinalIgnoreCase),
            ErrorDescription = returnNode["ns1:errorDescripcion"]?.InnerText ?? "",
            Id = returnNode["ns1:id"]?.InnerText ?? "",
            FormBarras = returnNode["ns1:formBarras"]?.InnerText ?? "",
            FormNotarial = returnNode["ns1:formNotarial"]?.InnerText ?? ""
        };
    }
}
