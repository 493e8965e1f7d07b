using System;
using System.Reflection;
using System.Text.RegularExpressions;

public static class VersionChecker
{
    public static bool EsVersionValida(string versionMinimaEsperada)
    {
        if (string.IsNullOrEmpty(versionMinimaEsperada)) return false;
        
        // 1. Obtener la versión actual del ejecutable
        Version actual = Assembly.GetExecutingAssembly().GetName().Version;

        // 2. Parsear lista de versiones en el JSON
        var listaVersiones = versionMinimaEsperada.Replace(";", ",").Split(',');
        
        foreach (var item in listaVersiones)
        {
            // Extrae solo los dígitos y puntos (0.0.0.0)
            var match = Regex.Match(item.Trim(), @"\d+(\.\d+)*");
            if (match.Success && Version.TryParse(match.Value, out Version minReq))
            {
                // Comparamos solo Mayor.Minor.Build.Revision
                if (actual.Major == minReq.Major && 
                    actual.Minor == minReq.Minor && 
                    actual.Build == minReq.Build && 
                    actual.Revision == minReq.Revision)
                {
                    return true;
                }
            }
        }
        return false;
    }
}
