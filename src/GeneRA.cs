/*
 * Entry point launched with a URL argument whose query selects either installing an issued
 * certificate or generating a new key pair and request. Main shows a progress window and runs the
 * work on a background task in this order: prepare storage, load and possibly update the
 * configuration, check that this build's version is enabled, then branch on the Id parameter. Each
 * path ends by opening a result page in the browser and closing the window through BeginInvoke,
 * because the form belongs to the UI thread. Errors are shown in a message box instead.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web; // NECESARIO PARA HttpUtility

class GeneRA
{
    [STAThread]
static void Main(string[] args)
{
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);

    // Without a URL argument the program exits without showing anything.
    if (args.Length == 0) return;

    // 1. Mostramos la interfaz de carga de inmediato
    ProgressForm progress = new ProgressForm("Iniciando proceso...");
    // Creamos la ventana ya, para que BeginInvoke sirva aunque el Task falle antes de Application.Run
    _ = progress.Handle;

    // 2. Ejecutamos toda la lógica de red y archivos en un Task (Segundo plano)
    Task.Run(async () => {
        try
        {
            // Inicializar almacenamiento
            AppPathManager.InitializeStorage();
            var configService = new ConfigService();
            var config = await configService.LoadAndUpgrade();

            // Verificar que esta versión del programa siga habilitada
            if (!VersionChecker.EsVersionValida(config.AppVersion))
            {
                string updateUrl = $"{config.ErrorUrl}{(config.ErrorUrl.Contains("?") ? "&" : "?")}error=UPDATE_REQUIRED";
                Process.Start(new ProcessStartInfo { FileName = updateUrl, UseShellExecute = true });
                progress.BeginInvoke(new Action(() => progress.Close()));
                return;
            }

            // A trailing slash is removed before parsing, and ParseQueryString decodes the query,
            // so values arrive unescaped.
            var url = new Uri(args[0].Trim().TrimEnd('/'));
            var queryParams = HttpUtility.ParseQueryString(url.Query);
            
            // Token selects where keys go: missing or DISCO (any case) means software keys, AUTO
            // means hardware with no named provider, and any other value is passed on as the
            // provider to use.
            string tokenValue = queryParams["Token"] ?? "DISCO";
            bool useHardware = !tokenValue.Equals("DISCO", StringComparison.OrdinalIgnoreCase);
            string specificProvider = tokenValue.Equals("AUTO", StringComparison.OrdinalIgnoreCase) ? null : tokenValue;

            // CASO: INSTALACIÓN
            if (!string.IsNullOrEmpty(queryParams["Id"]))
            {
                // An Id in the query means the request already exists and its certificate is
                // fetched and installed; credentials from the query take precedence over the
                // configured defaults.
                progress.ActualizarMensaje("Instalando certificado en el dispositivo...");
                await CertificateInstaller.InstallCertificate(
                    queryParams["Usuario"] ?? config.DefaultUser,
                    queryParams["Password"] ?? config.DefaultPassword,
                    queryParams["Id"], config.InstallUrl, config.ErrorUrl, config.ServiceUrl);
            }
            // CASO: GENERACIÓN
            else
            {
                progress.ActualizarMensaje("Generando claves... por favor no desconecte el dispositivo.");
                string type = queryParams["TipoCert"] ?? "EMPRESA";
                // GetProperty throws KeyNotFoundException when the type is not defined in
                // CertificateTypes, and the catch below shows that message to the user.
                var certTypeConfig = config.CertificateTypes.GetProperty(type);
                var fieldsConfig = certTypeConfig.GetProperty("fields");
                var validatedFields = new Dictionary<string, string>();
                var requestParts = new List<string>();

                // Fields are validated in configuration order, and the first invalid one throws
                // and stops generation. A field with a request name also adds name=value to the
                // string passed to KeyGenerator, so request "CN" with value "X" adds "CN=X".
                foreach (var field in fieldsConfig.EnumerateObject())
                {
                    string raw = queryParams[field.Name] ?? string.Empty;
                    string validated = InputValidator.ValidateField(raw, field.Name, field.Value);
                    validatedFields[field.Name] = validated;
                    if (field.Value.TryGetProperty("request", out var rp))
                        requestParts.Add($"{rp.GetString()}={validated}");
                }

                // KeySize defaults to 2048; a non-numeric value makes int.Parse throw, which ends
                // in the warning box.
                string pkcs10 = KeyGenerator.GenerateCsr(
                    string.Join(", ", requestParts),
                    int.Parse(queryParams["KeySize"] ?? "2048"),
                    useHardware, config.HardwareProviders, specificProvider);

                progress.ActualizarMensaje("Enviando solicitud al servidor...");
                var soapXml = await GenericSoapClient.CallOperation(
                    config.ServiceUrl,
                    certTypeConfig.GetProperty("operation").GetString(),
                    validatedFields, pkcs10, config);

                var result = SoapResponseParser.Parse(soapXml);
                // A server error leads to the error page with its description; otherwise the
                // request id and the Tipo parameter (default "1") go to the success page.
                string redirectUrl = result.Error
                    ? $"{config.ErrorUrl}{(config.ErrorUrl.Contains("?") ? "&" : "?")}error={Uri.EscapeDataString(result.ErrorDescription)}"
                    : $"{config.SuccessUrl}{(config.SuccessUrl.Contains("?") ? "&" : "?")}id={Uri.EscapeDataString(result.Id)}&tpoCert={Uri.EscapeDataString(queryParams["Tipo"] ?? "1")}";

                Process.Start(new ProcessStartInfo { FileName = redirectUrl, UseShellExecute = true });
            }

            // Cerramos el formulario desde el hilo de fondo mediante BeginInvoke
            progress.BeginInvoke(new Action(() => progress.Close()));
        }
        catch (Exception ex)
        {
            // Hacemos lo mismo para el caso de error
            progress.BeginInvoke(new Action(() => {
                // This runs on the UI thread, and closing the form afterwards makes
                // Application.Run return.
                MessageBox.Show(ex.Message, "Atención", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                progress.Close();
            }));
        }
    });

    // 3. Arrancamos el formulario en el hilo principal
    Application.Run(progress); 
    
    // 4. Seguro de vida: Matar el proceso si algo queda colgado
    Process.GetCurrentProcess().Kill(); 
}
}
