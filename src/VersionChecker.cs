/*
 * Decides whether the running executable's assembly version appears in a list of enabled versions
 * read from configuration and separated by commas or semicolons.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;

public static class VersionChecker
{
    public static bool EsVersionValida(string versionesHabilitadas)
    {
        // An empty or missing list means no version is enabled.
        if (string.IsNullOrEmpty(versionesHabilitadas)) return false;
        
        // 1. Obtener la versión actual del ejecutable
        Version actual = Assembly.GetExecutingAssembly().GetName().Version;

        // 2. Parsear lista de versiones en el JSON
        var listaVersiones = versionesHabilitadas.Replace(";", ",").Split(',');
        
        foreach (var item in listaVersiones)
        {
            // Extrae solo los dígitos y puntos (0.0.0.0)
            var match = Regex.Match(item.Trim(), @"\d+(\.\d+)*");
            if (match.Success && Version.TryParse(match.Value, out Version habilitada))
            {
                // Comparamos solo Mayor.Minor.Build.Revision
                if (actual.Major == habilitada.Major && 
                    actual.Minor == habilitada.Minor && 
                    actual.Build == habilitada.Build && 
                    actual.Revision == habilitada.Revision)
                {
                    return true;
                }
            }
        }
        return false;
    }
}
