/*
 * Entry point that either installs or removes itself as a Windows service, or runs as that
 * service. Logging is set up first, so the install and uninstall routines can also write to the
 * console and to daily log files. With "--install" or "--uninstall" it runs the matching sc.exe
 * routine and exits. An interactive start with no arguments may offer to install or update through
 * message boxes. Otherwise it builds a generic host with embedded configuration, an optional file
 * override, singleton services and the Worker background loop.
 */
using System.Diagnostics;
using System.Windows.Forms;
using DiscoveryBridge.Services;
using Serilog;

// Install location: RunInstall copies the running executable here and points the service binPath
// at it, and RunSmartInstallCheck compares the running path against it to decide whether to offer
// an update.
var targetFolder = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
    "WelsaTia",
    "Discovery Bridge");

// Logs go under the machine-wide ProgramData folder rather than a per-user folder, so install runs
// and service runs write to the same place.
var logFolder = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "WelsaTiaDiscoveryBridge", "logs");

if (!Directory.Exists(logFolder))
{
    Directory.CreateDirectory(logFolder);
}

// The logger is built before argument parsing so the install and uninstall paths can log too.
// Daily rolling inserts the date into "discovery-.log" before the extension, keeps at most 31
// files and caps each at 1024*1024*1024 bytes (1 GiB).
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.File(
        Path.Combine(logFolder, "discovery-.log"),
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
        fileSizeLimitBytes: 1024 * 1024 * 1024,
        retainedFileCountLimit: 31,
        rollingInterval: Serilog.RollingInterval.Day)
    .CreateLogger();

// Parsing manuale degli argomenti per controllare localmente il MessageBox prima di avviare l'Host
bool isSilent = args.Contains("--silent");
// If both flags are given, install wins because it is checked first. "--silent" only hides the
// completion and error boxes of install and uninstall, not the prompts of the interactive check.
bool forceInstall = args.Contains("--install");
bool forceUninstall = args.Contains("--uninstall");

if (forceInstall)
{
    RunInstall(targetFolder, isSilent);
    return;
}

if (forceUninstall)
{
    RunUninstall(targetFolder, isSilent);
    return;
}

// Running "--silent" alone makes args.Length 1, so this check is skipped and the process goes
// straight to hosting the service.
if (Environment.UserInteractive && args.Length == 0)
{
    // Returns true only when the user accepted and RunInstall ran. Declining or an exception falls
    // through and starts the host in this process.
    if (RunSmartInstallCheck(targetFolder, isSilent))
    {
        return;
    }
}

try
{
    var builder = Host.CreateApplicationBuilder(args);

    // Carica le configurazioni embedded nell'assembly
    var embeddedAssembly = System.Reflection.Assembly.GetExecutingAssembly();
    // CopyTo leaves the copy's position at its end, so it is reset to 0. Without that,
    // AddJsonStream would read nothing.
    if (embeddedAssembly.GetManifestResourceStream("DiscoveryBridge.appsettings.json") is { } stream)
    {
        var ms = new MemoryStream();
        stream.CopyTo(ms);
        ms.Position = 0;
        // Sources added later override earlier ones, so the optional appsettings.json beside the
        // executable, added next, wins over the embedded keys.
        builder.Configuration.AddJsonStream(ms);
    }

    // Sovrascrittura opzionale con file reale (utile in fase di debug o personalizzazione custom)
    builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true, reloadOnChange: true);

    // With no logger argument this uses the static Log.Logger configured above, so host logging
    // goes to the same console and file sinks.
    builder.Services.AddSerilog();

    builder.Services.AddWindowsService(options =>
    {
        // Must match the name passed to every sc.exe command in this file.
        options.ServiceName = "WelsaTiaDiscoveryBridge";
    });

    // Registrazione dei servizi di dominio
    builder.Services.AddSingleton<ApiClient>();
    // Singletons, so the ApiClient's cached credentials and its one HttpClient are shared by every
    // consumer for the process lifetime.
    builder.Services.AddSingleton<PortScanner>();
    builder.Services.AddSingleton<NetworkScanner>();
    builder.Services.AddSingleton<RemoteDeployService>();
    builder.Services.AddHostedService<DiscoveryBridge.Worker>();

    var host = builder.Build();
    // Blocks until the host shuts down, for example when the service is stopped.
    host.Run();
}
catch (Exception ex)
{
    // A TaskCanceledException at shutdown is not logged as fatal.
    if (ex is not TaskCanceledException)
    {
        Log.Fatal(ex, "Discovery Bridge terminated unexpectedly");
    }
}
finally
{
    // Flushes buffered file-sink output before the process exits.
    Log.CloseAndFlush();
}

// =============================================================================
// Gestione Smart Installer con MessageBox e Aggiornamento
// =============================================================================
static bool RunSmartInstallCheck(string targetFolder, bool isSilent)
{
    // Any failure is logged and ends in false, so the caller starts the host instead.
    try
    {
        var psi = new ProcessStartInfo
        {
            FileName = "sc.exe",
            Arguments = "query WelsaTiaDiscoveryBridge",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        var process = Process.Start(psi);
        // Output is read to its end before WaitForExit; waiting first could block if sc.exe fills
        // the redirected pipe. If Start returns null, output is empty.
        string output = process?.StandardOutput.ReadToEnd() ?? "";
        process?.WaitForExit();
        
        // Both a zero exit code and the "SERVICE_NAME" text are required. A null process gives
        // null == 0, which is false, so the service counts as not installed.
        bool isInstalled = process?.ExitCode == 0 && output.Contains("SERVICE_NAME");
        string currentExe = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        string targetExe = Path.Combine(targetFolder, "DiscoveryBridge.exe");

        if (!isInstalled)
        {
            var result = MessageBox.Show(
                "WelsaTia Discovery Bridge non è installato in questo sistema.\n\nVuoi procedere con l'installazione?",
                "Installazione Discovery Bridge",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                RunInstall(targetFolder, isSilent);
                return true;
            }
        }
        else if (currentExe.ToLower() != targetExe.ToLower())
        {
            // Reached when the service exists but this executable runs from somewhere else,
            // compared case-insensitively through ToLower. Running from the installed path itself
            // asks nothing.
            var result = MessageBox.Show(
                "Una versione del Discovery Bridge è già installata. Vuoi aggiornare l'applicazione con la versione corrente?",
                "Aggiornamento Discovery Bridge",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                RunInstall(targetFolder, isSilent);
                return true;
            }
        }
    }
    catch (Exception ex)
    {
        Log.Error(ex, "Smart install check failed");
    }
    // Reached on a declined prompt, when running from the installed path, or after an exception.
    return false;
}

static void RunInstall(string targetFolder, bool isSilent)
{
    try
    {
        Log.Information("Installing Discovery Bridge to {Folder}...", targetFolder);

        // 1. Stop existing service if running
        var stopPsi = new ProcessStartInfo("sc.exe", "stop WelsaTiaDiscoveryBridge") { UseShellExecute = false, CreateNoWindow = true };
        // Stopping a service that does not exist or is not running just gives a nonzero sc.exe
        // exit code, which is not checked here.
        Process.Start(stopPsi)?.WaitForExit();
        // sc stop returns once the stop request is sent. The pause gives the service process time
        // to exit and release the executable before it is overwritten.
        Thread.Sleep(2000);

        // 2. Create target folder and copy files
        if (!Directory.Exists(targetFolder))
        {
            Directory.CreateDirectory(targetFolder);
        }

        string source = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        string dest = Path.Combine(targetFolder, "DiscoveryBridge.exe");
        
        // Skips copying when launched from the target itself, since a file cannot be copied onto
        // itself.
        if (source.ToLower() != dest.ToLower())
        {
            File.Copy(source, dest, true);
        }

        // Copy appsettings.json if available in source dir
        string sourceConfig = Path.Combine(Path.GetDirectoryName(source)!, "appsettings.json");
        // The config is copied only if one sits beside the source executable. Otherwise any
        // existing appsettings.json in the target stays.
        string destConfig = Path.Combine(targetFolder, "appsettings.json");
        if (File.Exists(sourceConfig))
        {
            File.Copy(sourceConfig, destConfig, true);
        }

        // 3. Create or update service
        var checkPsi = new ProcessStartInfo("sc.exe", "query WelsaTiaDiscoveryBridge") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        var checkProc = Process.Start(checkPsi);
        string checkOutput = checkProc?.StandardOutput.ReadToEnd() ?? "";
        checkProc?.WaitForExit();

        // Same installed test as in RunSmartInstallCheck, run again because the prompt may have
        // been skipped by "--install".
        bool isInstalled = checkProc?.ExitCode == 0 && checkOutput.Contains("SERVICE_NAME");
        if (!isInstalled)
        {
            // sc.exe needs the space after each "=". The service starts automatically at boot and
            // runs as LocalSystem.
            var createPsi = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = $"create WelsaTiaDiscoveryBridge binPath= \"{dest}\" start= auto obj= LocalSystem",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(createPsi)?.WaitForExit();
        }
        else
        {
            // Only binPath changes for an existing service; its start type and account stay as
            // they were.
            var configPsi = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = $"config WelsaTiaDiscoveryBridge binPath= \"{dest}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(configPsi)?.WaitForExit();
        }

        // 4. Start service
        Log.Information("Starting service...");
        var startPsi = new ProcessStartInfo("sc.exe", "start WelsaTiaDiscoveryBridge") { UseShellExecute = false, CreateNoWindow = true };
        // Exit codes of the sc.exe calls are not inspected, so only exceptions thrown in this
        // method lead to the error box.
        Process.Start(startPsi)?.WaitForExit();

        if (!isSilent)
        {
            MessageBox.Show(
                "Operazione completata.\nDiscovery Bridge è stato installato e avviato come servizio.",
                "Successo",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
    catch (Exception ex)
    {
        Log.Error(ex, "Installation failed");
        if (!isSilent)
        {
            MessageBox.Show(
                "Errore durante l'installazione: " + ex.Message,
                "Errore",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}

// Stops the service, then deletes its registration. Files in the target folder are left in place.
static void RunUninstall(string targetFolder, bool isSilent)
{
    try
    {
        Log.Information("Uninstalling...");
        var stopPsi = new ProcessStartInfo("sc.exe", "stop WelsaTiaDiscoveryBridge") { UseShellExecute = false, CreateNoWindow = true };
        Process.Start(stopPsi)?.WaitForExit();

        var deletePsi = new ProcessStartInfo("sc.exe", "delete WelsaTiaDiscoveryBridge") { UseShellExecute = false, CreateNoWindow = true };
        var deleteProc = Process.Start(deletePsi);
        deleteProc?.WaitForExit();
        // A null process also throws here, because null != 0, so both cases end in the error box.
        if (deleteProc?.ExitCode != 0)
        {
            throw new InvalidOperationException($"sc.exe delete terminato con codice {deleteProc?.ExitCode}");
        }

        if (!isSilent)
        {
            MessageBox.Show(
                "Disinstallazione completata.",
                "Successo",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
    catch (Exception ex)
    {
        Log.Error(ex, "Uninstallation failed");
        if (!isSilent)
        {
            MessageBox.Show(
                "Errore durante la disinstallazione: " + ex.Message,
                "Errore",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
