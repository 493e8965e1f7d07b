using System;
using System.Net.Http;
using System.Text.Json;

internal static class VersionChecker
{
    public static bool EsVersionValida(string versionConfig)
    {
        try
        {
            var actual = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var minima = new Version(versionConfig);
            return actual >= minima;
        }
        catch
        {
            // A null or unparsable configured version lets any version pass.
            return true; 
        }
    }
}
