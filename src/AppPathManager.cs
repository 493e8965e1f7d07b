using System;
using System.IO;

public static class AppPathManager
{
    // Obtiene la ruta permitida en Windows (AppData del usuario)
    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "Northwind Postal", "GeneRA");

    /// <summary>
    /// Working copy in the user's roaming AppData folder; every later read and every update from
    /// the server goes to this file.
    /// </summary>
    public static string ConfigPath => Path.Combine(AppDataDir, "config.json");
    /// <summary>
    /// Seed copy shipped beside the executable; it is read only when the working copy is missing.
    /// </summary>
    public static string DefaultConfigPath => Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
        "config.json"
    );

    public static void InitializeStorage()
    {
        if (!Directory.Exists(AppDataDir))
        {
            Directory.CreateDirectory(AppDataDir);
        }

        // Lógica de Respaldo:
        if (!File.Exists(ConfigPath))
        {
            // An existing working copy is never overwritten, so a newer config saved by
            // ConfigService survives restarts.
            if (File.Exists(DefaultConfigPath))
            {
                // Solo copiamos si NO existe el archivo de trabajo
                File.Copy(DefaultConfigPath, ConfigPath);
            }
            else
            {
                // Si no hay archivo interno ni el archivo de trabajo
                throw new FileNotFoundException("Error crítico: No se encontró el archivo de configuración principal. Verifique la instalación del programa.");
            }
        }
        // Si el archivo ConfigPath ya existe (por ejemplo, porque se actualizó),
        // NO hacemos nada y dejamos que el programa use ese archivo.
    }
}
