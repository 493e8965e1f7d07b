/*
 * Plain settings classes filled by System.Text.Json from config.json: service and redirect URLs,
 * hardware providers, and per-type certificate definitions kept as raw JSON so callers can read
 * each type's fields and operation by name.
 */
using System.Collections.Generic;
using System.Text.Json;

public class Config
{
    public int Version { get; set; }
    public string AppVersion { get; set; }
    public string ConfigUpdateUrl { get; set; }
    public string ServiceUrl { get; set; }
    public string ErrorUrl { get; set; }
    public string SuccessUrl { get; set; }
    public string InstallUrl { get; set; }
    public List<HardwareProvider> HardwareProviders { get; set; }
    public JsonElement CertificateTypes { get; set; }
    public string DefaultUser { get; set; }
    public string DefaultPassword { get; set; }
}

public class HardwareProvider
{
    public string Name { get; set; }
    public string CspName { get; set; }
    public List<string> ReaderPrefixes { get; set; }
}
