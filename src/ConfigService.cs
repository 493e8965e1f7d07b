using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;

public class ConfigService
{
    /// <summary>
    /// The local file must already exist. A server copy replaces it only when its Version is
    /// strictly higher, and any network or parse failure keeps the local copy.
    /// </summary>
    public async Task<Config> LoadAndUpgrade()
    {
        var configPath = AppPathManager.ConfigPath;
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        // 1. SIEMPRE cargar la versión local (que ya está en AppData)
        string jsonLocal = File.ReadAllText(configPath);
        var configLocal = JsonSerializer.Deserialize<Config>(jsonLocal, options);

        // 2. Intentar buscar actualización (Opcional)
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            if (string.IsNullOrEmpty(configLocal.ConfigUpdateUrl)) return configLocal;

            string serverJson = await client.GetStringAsync(configLocal.ConfigUpdateUrl);
            var configServer = JsonSerializer.Deserialize<Config>(serverJson, options);

            if (configServer != null && configServer.Version > configLocal.Version)
            {
                // The raw server text is saved, so the file keeps the password in its stored form;
                // decryption happens only in memory below.
                File.WriteAllText(configPath, serverJson);
                configLocal = configServer;
            }
        }
        catch { /* Si no hay internet, nos quedamos con configLocal */ }

        // 3. Desencriptar y devolver lo que sea que tengamos (local o actualizado)
        DecryptFields(configLocal);
        return configLocal;
    }

    private void DecryptFields(Config config)
    {
        if (string.IsNullOrEmpty(config.DefaultPassword)) return;

        try {
            using var aes = Aes.Create();
            aes.Key = System.Text.Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
            aes.IV = System.Text.Encoding.UTF8.GetBytes("IV_PLACEHOLDER__");

            using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            using var ms = new MemoryStream(Convert.FromBase64String(config.DefaultPassword));
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(cs);
            // The decrypted text replaces the field in place, so callers see plain text.
            config.DefaultPassword = sr.ReadToEnd();
        }
        catch { /* Si falla (ej. sigue en texto plano), no pasa nada */ }
    }
}
