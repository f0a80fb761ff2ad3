/*
 * HTTP client that authenticates as the locally installed RMM agent, using a JSON credentials file
 * from the first of three candidate paths that exists. Credentials are cached by file path and
 * last-write time, so a reload only rereads the file when it changed or when forced. Every request
 * goes through SendAsync, which refreshes credentials, adds the agent headers and retries once
 * with freshly forced credentials after a 401. The public report, pending-action and status
 * methods catch exceptions and return false or an empty list. The installer download is the only
 * method that lets exceptions reach its caller.
 */
using System.Net;
using System.Text;
using DiscoveryBridge.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DiscoveryBridge.Services;

/// <summary>
/// Client HTTP del Discovery Bridge: riusa le credenziali dell'agent RMM già registrate sul PC
/// e autentica con gli header X-Agent-ID / X-Agent-Secret.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// One instance for the object's lifetime, with a 60-second timeout per request.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _apiUrl;

    private string? _deviceId;
    private string? _deviceSecret;
    private string? _clientId;

    /// <summary>
    /// Cache key for LoadAgentCredentials: the same path with the same last-write time skips
    /// rereading the file.
    /// </summary>
    private string? _credsPath;
    private DateTime _credsFileTime = DateTime.MinValue;

    public string? DeviceId => _deviceId;
    public string? ClientId => _clientId;
    /// <summary>
    /// Requires both id and secret to be non-empty; the client id is not part of this test.
    /// </summary>
    public bool HasCredentials => !string.IsNullOrEmpty(_deviceId) && !string.IsNullOrEmpty(_deviceSecret);

    public ApiClient(IConfiguration configuration)
    {
        // Trailing slashes are removed so the later "{_apiUrl}/api/..." concatenations do not
        // produce double slashes.
        _apiUrl = (configuration["ApiUrl"] ?? "https://rmm.example").TrimEnd('/');

        // Se l'URL punta a uno script .php si usa come base la cartella che lo contiene
        if (_apiUrl.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
        {
            // Cuts at the last slash, which is excluded. For example, an ApiUrl ending in
            // "/app/index.php" becomes one ending in "/app".
            _apiUrl = _apiUrl[.._apiUrl.LastIndexOf('/')];
        }

        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        // Carica le credenziali dell'agent RMM installato sul PC: senza non si lavora
        LoadAgentCredentials(force: true);
    }

    // =========================================================================
    // Credenziali dell'agent RMM
    // =========================================================================

    private static IEnumerable<string> CandidatePaths()
    {
        // The order sets priority: the current account's roaming AppData first, then the two
        // system-profile locations.
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WelsaTiaRMM", "credentials.json");

        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        yield return Path.Combine(win, "System32", "config", "systemprofile", "AppData", "Roaming", "WelsaTiaRMM", "credentials.json");
        yield return Path.Combine(win, "SysWOW64", "config", "systemprofile", "AppData", "Roaming", "WelsaTiaRMM", "credentials.json");
    }

    /// <summary>
    /// force bypasses the file-time cache and enables the "not found" warning. Unforced calls, made
    /// each loop and per request, stay quiet.
    /// </summary>
    public bool LoadAgentCredentials(bool force = false)
    {
        try
        {
            var path = CandidatePaths().FirstOrDefault(File.Exists);
            if (path == null)
            {
                if (force)
                {
                    Serilog.Log.Warning("Credenziali dell'agent RMM non trovate: installare prima l'agent su questo PC.");
                }
                // Only id and secret are cleared when no file is found, so HasCredentials becomes
                // false.
                _deviceId = _deviceSecret = null;
                return false;
            }

            var fileTime = File.GetLastWriteTimeUtc(path);
            // An unchanged file returns the current state without rereading.
            if (!force && path == _credsPath && fileTime == _credsFileTime)
            {
                return HasCredentials;
            }

            var json = File.ReadAllText(path);
            // A JSON null deserializes to a null dictionary, leaving all three values null and
            // HasCredentials false.
            var obj = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            _deviceId = obj?.GetValueOrDefault("DeviceId");
            _deviceSecret = obj?.GetValueOrDefault("DeviceSecret");
            _clientId = obj?.GetValueOrDefault("ClientId");
            // The cache key is recorded only after a successful parse, so a read that threw is
            // retried on the next call.
            _credsPath = path;
            _credsFileTime = fileTime;

            if (HasCredentials)
            {
                Serilog.Log.Information("Credenziali dell'agent RMM caricate (dispositivo {DeviceId})", _deviceId);
            }
            else
            {
                Serilog.Log.Warning("Il file credenziali dell'agent esiste ma è incompleto: l'agent non è ancora registrato.");
            }
            return HasCredentials;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Errore nella lettura delle credenziali dell'agent");
            // On an exception, previously loaded credentials remain in the fields.
            return false;
        }
    }

    // Auth come l'agent: se il server risponde 401 rilegge le credenziali e ritenta una volta
    private async Task<HttpResponseMessage?> SendAsync(Func<HttpRequestMessage> build)
    {
        LoadAgentCredentials();
        if (!HasCredentials)
        {
            return null;
        }

        // At most two attempts. Only a 401 on the first attempt leads to a second one; a second
        // 401 is returned to the caller.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var request = build();
            request.Headers.TryAddWithoutValidation("X-Agent-ID", _deviceId);
            request.Headers.TryAddWithoutValidation("X-Agent-Secret", _deviceSecret);

            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                Serilog.Log.Warning("Credenziali rifiutate dal server: le rileggo dall'agent e riprovo.");
                LoadAgentCredentials(force: true);
                if (!HasCredentials)
                {
                    // The 401 response is returned when the forced reload found no usable
                    // credentials.
                    return response;
                }
                continue;
            }
            return response;
        }
        return null;
    }

    // =========================================================================
    // Report di discovery e azioni in attesa
    // =========================================================================

    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore
    };

    /// <summary>
    /// Stamps the report with the loaded device id and with the client id, or an empty string when
    /// it is missing. Camel-case names are used and null properties are omitted.
    /// </summary>
    public async Task<bool> SendDiscoveryReportAsync(DiscoveryReport report)
    {
        try
        {
            report.DeviceId = _deviceId;
            report.ClientId = _clientId ?? string.Empty;

            var json = JsonConvert.SerializeObject(report, JsonSettings);
            var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, $"{_apiUrl}/api/discovery/report")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            });
            // A null response, meaning no credentials, counts as a failure and is logged as
            // "nessuna credenziale".
            if (response?.IsSuccessStatusCode == true)
            {
                return true;
            }
            Serilog.Log.Warning("Invio del report di scansione fallito: {Status}",
                response?.StatusCode.ToString() ?? "nessuna credenziale");
            return false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Errore nell'invio del report di scansione");
            return false;
        }
    }

    /// <summary>
    /// Any failure returns an empty list, so callers cannot tell an error from having no pending
    /// actions. An unknown client id is sent as an empty clientId parameter.
    /// </summary>
    public async Task<List<DiscoveryAction>> GetPendingActionsAsync()
    {
        try
        {
            var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get,
                $"{_apiUrl}/api/discovery/actions/pending?clientId=" + Uri.EscapeDataString(_clientId ?? string.Empty)));
            if (response?.IsSuccessStatusCode == true)
            {
                var json = await response.Content.ReadAsStringAsync();
                // A JSON null body also yields an empty list.
                return JsonConvert.DeserializeObject<List<DiscoveryAction>>(json) ?? new List<DiscoveryAction>();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Errore nella lettura delle azioni in attesa");
        }
        return new List<DiscoveryAction>();
    }

    public async Task<bool> UpdateActionStatusAsync(string actionId, ActionUpdate update)
    {
        try
        {
            var json = JsonConvert.SerializeObject(update, JsonSettings);
            // PATCH has no static HttpMethod property here, so it is built from its name.
            var response = await SendAsync(() => new HttpRequestMessage(new HttpMethod("PATCH"),
                $"{_apiUrl}/api/discovery/actions/{actionId}")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            });
            return response?.IsSuccessStatusCode ?? false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Errore nell'aggiornamento dello stato dell'azione");
            return false;
        }
    }

    /// <summary>Scarica l'installer dell'agent. Restituisce il path locale.</summary>
    public async Task<string?> DownloadAgentInstallerAsync()
    {
        // Cache nella ProgramData del bridge: il file si sovrascrive a ogni download.
        var cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "WelsaTiaDiscoveryBridge", "cache");
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(cacheDir);

        var path = Path.Combine(cacheDir, "WelsaTiaAgent.exe");
        // Sent directly on the HttpClient, outside SendAsync, so no agent headers are added and
        // there is no 401 retry. The whole file is held in memory, and network errors propagate to
        // the caller.
        var data = await _httpClient.GetByteArrayAsync($"{_apiUrl}/agent/windows/WelsaTiaAgent.exe");
        await File.WriteAllBytesAsync(path, data);
        return path;
    }
}
