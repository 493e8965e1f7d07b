/*
 * Builds and posts a SOAP request for a configurable operation. The body holds the configured
 * credentials, one element per validated field named after its key, and the PKCS#10 request, with
 * all values XML-escaped. Returns the raw response text whatever the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading.Tasks;

public static class GenericSoapClient
{
    public static async Task<string> CallOperation(string serviceUrl, string operation,
        Dictionary<string, string> fields, string pkcs10, Config config)
    {
        var body = new StringBuilder();
        body.Append($"<ser:{operation}>");
        body.Append($"<usuario>{SecurityElement.Escape(config.DefaultUser)}</usuario>");
        body.Append($"<password>{SecurityElement.Escape(config.DefaultPassword)}</password>");
        if (!serviceUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            serviceUrl = serviceUrl.Replace("http://", "https://");

        // Only values are escaped; keys come from the configuration and are used as element names
        // unchanged.
        foreach (var field in fields)
            body.Append($"<{field.Key}>{SecurityElement.Escape(field.Value)}</{field.Key}>");

        body.Append($"<PKCS10>{SecurityElement.Escape(pkcs10)}</PKCS10>");
        body.Append($"</ser:{operation}>");

        string soapEnvelope =
            $@"<?xml version=""1.0"" encoding=""utf-8""?>
            <soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
                              xmlns:ser=""http://services.solicitud.ws.postal.example"">
              <soapenv:Header/>
              <soapenv:Body>
                {body}
              </soapenv:Body>
            </soapenv:Envelope>";

        using var client = new HttpClient();
        var content = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml");
        content.Headers.Add("SOAPAction", operation);
        var resp = await client.PostAsync(serviceUrl, content);
        // The status code is not checked, so an HTTP error body is returned as is and left to
        // SoapResponseParser.
        return await resp.Content.ReadAsStringAsync();
    }
}
