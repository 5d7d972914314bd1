/*
 * Drives the launcher window. On load it fetches the remote config, the file manifest and the
 * news, probes the game server over TCP, and then runs the manifest update before it enables Play.
 * Update and Repair both fetch the manifest again and reuse RunUpdateAsync. Play checks for
 * blocked processes, starts the game from the detected client folder and awaits MonitorGameAsync,
 * which polls through ProcessGuard while it waits for the game to exit. The shared _busy flag and
 * the running game process gate the button handlers, and _appCts is the root token that cancels
 * network and monitoring work when the window closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace CalneRen;

public partial class MainWindow : Window
{
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Root cancellation for update, network and watch work. It is cancelled first in
    /// Window_Closing and is the parent of each linked _guardCts.
    /// </summary>
    private readonly CancellationTokenSource _appCts = new();
    private readonly ObservableCollection<NewsItem> _news = new();
    /// <summary>
    /// Assigned only in the constructor from FindClientRoot. It stays empty if a second instance
    /// shuts down before reaching that point.
    /// </summary>
    private readonly string _clientRoot = string.Empty;

    private Process? _gameProcess;
    /// <summary>
    /// Per-launch token source for MonitorGameAsync. It is replaced on each launch after the
    /// previous one is cancelled and disposed.
    /// </summary>
    private CancellationTokenSource? _guardCts;
    private RemoteConfig _config = new();
    private ManifestDocument _manifest = new();
    /// <summary>
    /// Set only by SetBusy. The button handlers return early while it is true, so updates and
    /// launches do not overlap.
    /// </summary>
    private bool _busy;
    private Mutex? _launcherMutex;

    public MainWindow()
    {
        InitializeComponent();

        // With initiallyOwned true, this instance holds the mutex when it creates it. createdNew
        // is false when another process already created a mutex with this name.
        _launcherMutex = new Mutex(true, "DMU97KLauncher", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show(
                "El launcher ya está abierto.",
                "RalleTia 97k",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Shutdown does not stop the constructor, so the return keeps the rest of the setup
            // from running in this instance.
            Application.Current.Shutdown();
            return;
        }

        _clientRoot = FindClientRoot();
        NewsList.ItemsSource = _news;

        Log($"Cliente detectado: {_clientRoot}");
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await InitializeAsync();
    }


    private async Task InitializeAsync()
    {
        SetBusy(true, "Conectando al servidor de actualizaciones...");

        try
        {
            Log("Conexión HTTPS al updater...");
            // Order matters here: the config supplies the host and port probed below, and the
            // manifest must be loaded before RunUpdateAsync uses it.
            _config = await _updates.GetConfigAsync(_appCts.Token);
            _manifest = await _updates.GetManifestAsync(_appCts.Token);
            foreach (var item in await _updates.GetNewsAsync(_appCts.Token)) _news.Add(item);

            HeaderStatusText.Text = "Updater conectado";
            AvailableVersionText.Text = _manifest.Version;
            CurrentVersionText.Text = "Verificando...";

            var online = await IsGameServerOnlineAsync(
                _config.ServerHost,
                _config.ServerPort,
                _appCts.Token);

            ServerStatusText.Text = online ? "ONLINE" : "OFFLINE";
            ServerStatusText.Foreground = online
                ? new SolidColorBrush(Color.FromRgb(36, 211, 107))
                : new SolidColorBrush(Color.FromRgb(230, 83, 83));

            // An update failure propagates to the catch below, so Play stays disabled until a
            // later update succeeds.
            await RunUpdateAsync();
        }
        catch (Exception ex)
        {
            Log($"ERROR: {ex.Message}");
            HeaderStatusText.Text = "Updater no disponible";
            UpdateStatusText.Text = "No se pudo verificar el cliente";

            MessageBox.Show(
                "No se pudo conectar al sistema de actualización.\n\n" + ex.Message,
                "RalleTia 97k",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task RunUpdateAsync()
    {
        SetBusy(true, "Verificando archivos...");
        // Disabled here as well because SetBusy only ever turns Play off. It is re-enabled only
        // after ApplyAsync succeeds.
        PlayButton.IsEnabled = false;

        // Progress<T> captures the UI synchronization context at construction, so the reports run
        // on the UI thread and can set controls directly.
        var progress = new Progress<UpdateProgress>(p =>
        {
            UpdateProgress.Value = p.Percent;
            UpdatePercentText.Text = $"{p.Percent}%";
            UpdateStatusText.Text = p.Message;
            CurrentFileText.Text = p.CurrentFile ?? string.Empty;
        });

        try
        {
            var result = await _updates.ApplyAsync(
                _clientRoot,
                _manifest,
                progress,
                _appCts.Token);

            CurrentVersionText.Text = _manifest.Version;
            // An UpdatedFiles of 0 shows the up-to-date text. A result of 3 shows the completion
            // text with "3 archivo(s)".
            UpdateStatusText.Text = result.UpdatedFiles == 0
                ? "Cliente actualizado."
                : $"Actualización completada: {result.UpdatedFiles} archivo(s).";
            UpdateProgress.Value = 100;
            UpdatePercentText.Text = "100%";
            CurrentFileText.Text = "Listo para jugar.";
            PlayButton.IsEnabled = true;

            Log($"Manifest verificado. Actualizados: {result.UpdatedFiles}.");
        }
        finally
        {
            // Play is left as set above, so it stays disabled if ApplyAsync threw.
            SetBusy(false);
        }
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // This is an async void handler, so exceptions are caught locally; anything that escaped
        // would reach the dispatcher unhandled.
        if (_busy || IsGameRunning()) return;

        try
        {
            _manifest = await _updates.GetManifestAsync(_appCts.Token);
            AvailableVersionText.Text = _manifest.Version;
            await RunUpdateAsync();
        }
        catch (Exception ex)
        {
            Log($"ERROR actualización: {ex.Message}");
            MessageBox.Show(ex.Message, "Actualización", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void RepairButton_Click(object sender, RoutedEventArgs e)
    {
        // Follows the same path as Update, except that the displayed available version is not
        // refreshed.
        if (_busy || IsGameRunning()) return;

        Log("Reparación solicitada: validación SHA-256 completa.");

        try
        {
            _manifest = await _updates.GetManifestAsync(_appCts.Token);
            await RunUpdateAsync();
        }
        catch (Exception ex)
        {
            Log($"ERROR reparación: {ex.Message}");
            MessageBox.Show(ex.Message, "Reparar cliente", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || IsGameRunning()) return;

        // The blocked list comes from the remote config. If the config was never loaded, the
        // default list is empty and nothing matches.
        var guard = new ProcessGuard(_config.BlockedProcesses);
        var blocked = guard.FindBlockedProcess();

        if (blocked is not null)
        {
            Log($"Inicio bloqueado por proceso detectado: {blocked}");
            MessageBox.Show(
                $"No se puede iniciar el juego mientras esté abierto: {blocked}.",
                "RalleTia 97k",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // GameExe is taken as relative to the client root found at startup.
        var gamePath = Path.Combine(_clientRoot, _config.GameExe);
        if (!File.Exists(gamePath))
        {
            MessageBox.Show("No se encontró main.exe. Pulsa ACTUALIZAR.", "RalleTia 97k", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            // Process.Start can return null here, which is turned into an exception just below.
            _gameProcess = Process.Start(new ProcessStartInfo
            {
                FileName = gamePath,
                WorkingDirectory = _clientRoot,
                UseShellExecute = true
            });

            if (_gameProcess is null)
                throw new InvalidOperationException("No se pudo iniciar el juego.");

            Log($"Juego iniciado. PID {_gameProcess.Id}.");
            // Minimized while the game runs. MonitorGameAsync restores the window after a normal
            // exit.
            WindowState = WindowState.Minimized;

            // Awaiting here keeps this handler pending until the game exits, while the UI thread
            // stays free between awaits.
            await MonitorGameAsync(guard, _gameProcess);
        }
        catch (Exception ex)
        {
            Log($"ERROR al iniciar juego: {ex.Message}");
            MessageBox.Show(ex.Message, "RalleTia 97k", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task MonitorGameAsync(ProcessGuard guard, Process gameProcess)
    {
        // Cancels and disposes any earlier watch, then links the new source to _appCts so that
        // closing the launcher cancels it too.
        _guardCts?.Cancel();
        _guardCts?.Dispose();
        _guardCts = CancellationTokenSource.CreateLinkedTokenSource(_appCts.Token);

        // Clamped to 500–5000 ms. For example, 100 becomes 500, 1000 stays 1000 and 20000 becomes
        // 5000.
        var interval = TimeSpan.FromMilliseconds(Math.Clamp(_config.ScanIntervalMs, 500, 5000));
        // Started before the exit wait. If a blocked process appears, it kills the game, which
        // ends the wait below.
        var watchTask = guard.WatchGameAsync(gameProcess, interval, _guardCts.Token);

        try
        {
            await gameProcess.WaitForExitAsync(_guardCts.Token);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the method returns without restoring the window and without clearing
            // _gameProcess.
            return;
        }

        // The watch loop stops once HasExited is true. Its result is the blocked name it killed
        // the game for, or null.
        var blocked = await watchTask;
        _gameProcess = null;

        WindowState = WindowState.Normal;
        Activate();

        if (!string.IsNullOrWhiteSpace(blocked))
        {
            Log($"Juego cerrado por proceso bloqueado: {blocked}");
            MessageBox.Show(
                $"El juego fue cerrado porque se detectó el proceso bloqueado: {blocked}.",
                "Protección del cliente",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        else
        {
            Log("Juego cerrado normalmente.");
        }
    }

    private void ConfigButton_Click(object sender, RoutedEventArgs e)
    {
        var configPath = Path.Combine(_clientRoot, "Config.ini");
        // Does nothing if the client folder has no Config.ini.
        if (!File.Exists(configPath)) return;

        // The path is quoted so that a folder containing spaces reaches notepad as a single
        // argument.
        Process.Start(new ProcessStartInfo("notepad.exe", $"\"{configPath}\"")
        {
            UseShellExecute = true
        });
    }

    private async Task<bool> IsGameServerOnlineAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            // WaitAsync adds a 3-second limit on top of the token. A timeout throws, and the catch
            // reports it as offline.
            await client.ConnectAsync(host, port, ct).AsTask().WaitAsync(TimeSpan.FromSeconds(3), ct);
            return client.Connected;
        }
        catch
        {
            // Any failure, including cancellation, counts as offline.
            return false;
        }
    }

    private bool IsGameRunning()
    {
        try
        {
            // HasExited can throw when the process handle is no longer usable, and that case
            // counts as not running.
            return _gameProcess is not null && !_gameProcess.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private void SetBusy(bool busy, string? message = null)
    {
        _busy = busy;
        // Update and Repair also stay disabled while a game is running.
        UpdateButton.IsEnabled = !busy && !IsGameRunning();
        RepairButton.IsEnabled = !busy && !IsGameRunning();

        // Play is only ever disabled here, never enabled. RunUpdateAsync re-enables it on success.
        if (busy) PlayButton.IsEnabled = false;
        if (!string.IsNullOrWhiteSpace(message)) UpdateStatusText.Text = message;
    }

    /// <summary>
    /// Walks up from the executable folder through at most 12 directories, checking each one and
    /// its Client subfolder for main.exe. For a base of X/bin it tries X/bin, X/bin/Client, X,
    /// X/Client and so on, and falls back to the base directory when nothing matches.
    /// </summary>
    private static string FindClientRoot()
    {
        var baseDir = new DirectoryInfo(AppContext.BaseDirectory);

        var depth = 0;
        for (var dir = baseDir; depth < 12 && dir is not null; depth++, dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "main.exe")))
                return dir.FullName;

            var client = Path.Combine(dir.FullName, "Client");
            if (File.Exists(Path.Combine(client, "main.exe")))
                return client;
        }

        return AppContext.BaseDirectory;
    }


    private void Log(string message)
    {
        // Invoke runs on the UI thread, so Log can be called from any thread. The caller blocks
        // until the line has been appended.
        Dispatcher.Invoke(() =>
        {
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            LogBox.AppendText(line + Environment.NewLine);
            LogBox.ScrollToEnd();
        });
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling first stops the network work and the watch loop before the objects they use
        // are disposed below.
        _appCts.Cancel();
        _guardCts?.Cancel();

        if (IsGameRunning() && _gameProcess is not null)
        {
            Log("Launcher cerrado con el juego activo; cerrando main.exe.");
            // Closing the launcher also ends a running game.
            ProcessGuard.TryKill(_gameProcess);
        }

        _updates.Dispose();
        _guardCts?.Dispose();
        _appCts.Dispose();

        try
        {
            // ReleaseMutex throws if the calling thread does not own the mutex. The empty catch
            // ignores that so the dispose below still runs.
            _launcherMutex?.ReleaseMutex();
        }
        catch
        {
        }

        _launcherMutex?.Dispose();
    }
}
