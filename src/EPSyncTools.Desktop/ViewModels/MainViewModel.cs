/*
 * Runs the desktop main window: it connects to a device at an entered IP on a fixed port,
 * completes a code-verification step, keeps the link checked with a background ping loop, and
 * starts transfers from one of two workspace view models. ConnectAsync asks the discovery service
 * for a pairing request and shows the verification prompt. SubmitVerificationAsync completes the
 * pairing, records the address, saves settings and starts the heartbeat. IsBusy and IsConnected
 * are the state that the command predicates read, so their setters re-raise command states.
 * Settings load in InitializeAsync and are saved after a successful connect, on workspace path
 * changes and on exit.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using EPSyncTools.Core.Models;
using EPSyncTools.Core.Services;
using EPSyncTools.Desktop.Services;
using static EPSyncTools.Core.Formatters;


namespace EPSyncTools.Desktop.ViewModels;

public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly ApiClient apiClient = new();
    private readonly AppSettingsService settingsService = new();
    private readonly DeviceDiscoveryService discoveryService;
    /// <summary>
    /// Created fresh by RunStarted for each transfer run, cancelled by StopWork and Dispose.
    /// </summary>
    private CancellationTokenSource? workCts;
    /// <summary>
    /// One source per heartbeat loop; cancelling it ends the loop StartHeartbeat started and
    /// suppresses its failure handling.
    /// </summary>
    private CancellationTokenSource? heartbeatCts;

    /// <summary>
    /// Every connection attempt uses this port; UseRecentConnectionAsync discards any port stored
    /// in a recent entry.
    /// </summary>
    private const int DefaultPort = 8765;

    public WorkspaceViewModel Itunes { get; }
    public WorkspaceViewModel Music { get; }

    private ConnectedDevice? connectedDevice;
    private bool isConnected;
    private bool isBusy;

    private string ipAddress = "192.168.";
    private string connectionMessage = StringProvider.Get("Device_WaitingConnection");

    /// <summary>
    /// The stage and the three conn* details are stored, not the finished text, so
    /// BuildConnectionMessage can rebuild the message after a language switch.
    /// </summary>
    private enum ConnStage { Waiting, Connecting, ConnectFailed, VerifyWaiting, Connected, Disconnected, HeartbeatFailed }
    private ConnStage connStage = ConnStage.Waiting;
    private string? connDeviceName;
    private string? connDeviceVersion;
    private string? connFailReason;

    private string selectedWorkspace = "itunes";
    private string transferStatus = StringProvider.Get("Workspace_Idle");
    private string deviceBadge = StringProvider.Get("Device_NotConnected");
    private bool showVerificationPrompt;
    /// <summary>
    /// Request id returned by ConnectAsync and sent back with the code; CancelVerification resets
    /// it to empty.
    /// </summary>
    private string verificationRequestId = string.Empty;
    private string verificationCode = string.Empty;
    private string verificationMessage = string.Empty;

    public ObservableCollection<string> RecentConnections { get; } = new();

    public MainViewModel()
    {
        discoveryService = new DeviceDiscoveryService(apiClient);

        // Workspaces read connection state through a callback, so they always see the current
        // value rather than a copy taken at construction.
        Itunes = new WorkspaceViewModel(
            "Workspace_iTunesLibrary",
            SyncModes.ItunesSync,
            apiClient,
            isConnected: () => IsConnected,
            onCommandStatesChanged: RaiseCommandStates);

        Music = new WorkspaceViewModel(
            "Workspace_UserMusic",
            SyncModes.MusicCopy,
            apiClient,
            isConnected: () => IsConnected,
            onCommandStatesChanged: RaiseCommandStates);

        // FolderPath or XmlPath changes in either workspace trigger a settings save through
        // OnWorkspacePropertyChanged.
        Itunes.PropertyChanged += OnWorkspacePropertyChanged;
        Music.PropertyChanged += OnWorkspacePropertyChanged;

        // Requiring !IsBusy also blocks connecting while a verification submit or a transfer is
        // running.
        ConnectCommand = new RelayCommand(ConnectAsync, () => !IsBusy && !IsConnected);
        DisconnectCommand = new RelayCommand(Disconnect, () => IsConnected);
        StopCommand = new RelayCommand(StopWork, () => IsBusy);
        SelectItunesCommand = new RelayCommand(() => SelectedWorkspace = "itunes");
        SelectMusicCommand = new RelayCommand(() => SelectedWorkspace = "music");
        CopyStatusCommand = new RelayCommand(CopyStatusToClipboard);
        // VerificationCode's setter re-raises this predicate, so the button enables as soon as a
        // non-blank code is typed.
        SubmitVerificationCommand = new RelayCommand(SubmitVerificationAsync, () => ShowVerificationPrompt && !string.IsNullOrWhiteSpace(VerificationCode));
        CancelVerificationCommand = new RelayCommand(CancelVerification, () => ShowVerificationPrompt);
        TransferItunesCommand = new RelayCommand(TransferItunes, () => IsConnected && !string.IsNullOrWhiteSpace(Itunes.FolderPath) && !IsBusy);
        TransferMusicCommand = new RelayCommand(TransferMusic, () => IsConnected && !string.IsNullOrWhiteSpace(Music.FolderPath) && !IsBusy);
    }

    public RelayCommand ConnectCommand { get; }
    public RelayCommand DisconnectCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand SelectItunesCommand { get; }
    public RelayCommand SelectMusicCommand { get; }
    public RelayCommand CopyStatusCommand { get; }
    public RelayCommand SubmitVerificationCommand { get; }
    public RelayCommand CancelVerificationCommand { get; }
    public RelayCommand TransferItunesCommand { get; }
    public RelayCommand TransferMusicCommand { get; }

    /// <summary>
    /// All three details are overwritten on each call, so setting a stage without a name clears the
    /// previous name.
    /// </summary>
    private void SetConnectionStage(ConnStage stage, string? name = null, string? ver = null, string? reason = null)
    {
        connStage = stage;
        connDeviceName = name;
        connDeviceVersion = ver;
        connFailReason = reason;
        ConnectionMessage = BuildConnectionMessage();
    }

    /// <summary>
    /// For Connected, the name "Phone" and version "2.0" give "Phone · 2.0"; null parts become
    /// empty text around the separator.
    /// </summary>
    private string BuildConnectionMessage() => connStage switch
    {
        ConnStage.Waiting => StringProvider.Get("Device_WaitingConnection"),
        ConnStage.Connecting => StringProvider.Get("Device_Connecting"),
        ConnStage.ConnectFailed => connFailReason ?? StringProvider.Get("Device_ConnectFailed"),
        ConnStage.VerifyWaiting => StringProvider.Get("Verify_Waiting", connDeviceName ?? ""),
        ConnStage.Connected => connDeviceName + " · " + connDeviceVersion,
        ConnStage.Disconnected => StringProvider.Get("Device_Disconnected"),
        ConnStage.HeartbeatFailed => StringProvider.Get("Heartbeat_Failed"),
        _ => ConnectionMessage,
    };

    /// <summary>
    /// DeviceName and DeviceStorage are computed from localized strings, so their change is raised
    /// by hand to refresh bound text.
    /// </summary>
    public void ApplyLanguage()
    {
        DeviceBadge = IsConnected
            ? StringProvider.Get("Device_Online")
            : StringProvider.Get("Device_NotConnected");
        ConnectionMessage = BuildConnectionMessage();
        OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(DeviceStorage));
        Itunes.ApplyLanguage();
        Music.ApplyLanguage();
    }

    public string IpAddress
    {
        get => ipAddress;
        set => SetProperty(ref ipAddress, value);
    }

    public string ConnectionMessage
    {
        get => connectionMessage;
        set => SetProperty(ref connectionMessage, value);
    }

    public string TransferStatus
    {
        get => transferStatus;
        set => SetProperty(ref transferStatus, value);
    }

    public string DeviceBadge
    {
        get => deviceBadge;
        set => SetProperty(ref deviceBadge, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        set
        {
            // Command states are re-raised only when the value actually changes.
            if (SetProperty(ref isBusy, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public bool IsConnected
    {
        get => isConnected;
        set
        {
            // The badge text and command states follow only real changes of the connection flag.
            if (SetProperty(ref isConnected, value))
            {
                DeviceBadge = value
                    ? StringProvider.Get("Device_Online")
                    : StringProvider.Get("Device_NotConnected");
                RaiseCommandStates();
            }
        }
    }

    public ConnectedDevice? ConnectedDevice
    {
        get => connectedDevice;
        set
        {
            if (SetProperty(ref connectedDevice, value))
            {
                OnPropertyChanged(nameof(DeviceName));
                OnPropertyChanged(nameof(DeviceStorage));
            }
        }
    }

    public string SelectedWorkspace
    {
        get => selectedWorkspace;
        set
        {
            if (SetProperty(ref selectedWorkspace, value))
            {
                OnPropertyChanged(nameof(IsItunesWorkspace));
                OnPropertyChanged(nameof(IsMusicWorkspace));
                OnPropertyChanged(nameof(ActiveWorkspace));
                OnPropertyChanged(nameof(ActiveTransferCommand));

                // The tree rebuild is queued on the dispatcher at Background priority and is
                // skipped when the selected workspace has no tracks.
                if (value == "itunes" && Itunes.Tracks.Count > 0)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        () => Itunes.RebuildTree());
                }
                else if (value == "music" && Music.Tracks.Count > 0)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        () => Music.RebuildTree());
                }
            }
        }
    }

    public bool IsItunesWorkspace => SelectedWorkspace == "itunes";
    public bool IsMusicWorkspace => SelectedWorkspace == "music";

    /// <summary>
    /// Any value other than "itunes" maps to Music, including an unexpected workspace name loaded
    /// from settings.
    /// </summary>
    public WorkspaceViewModel ActiveWorkspace => IsItunesWorkspace ? Itunes : Music;

    public RelayCommand ActiveTransferCommand => IsItunesWorkspace ? TransferItunesCommand : TransferMusicCommand;


    public string DeviceName => ConnectedDevice?.DeviceName ?? StringProvider.Get("Device_AndroidDevice");

    /// <summary>
    /// Shows free storage first, then total, both through FormatSize.
    /// </summary>
    public string DeviceStorage =>
        ConnectedDevice is null
            ? StringProvider.Get("Device_StorageAfterConnect")
            : StringProvider.Get("Device_StorageFormat", FormatSize(ConnectedDevice.FreeStorage), FormatSize(ConnectedDevice.TotalStorage));

    public string VersionText
    {
        get
        {
            var assembly = Assembly.GetExecutingAssembly();
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                return $"v{info}";
            }
            var v = assembly.GetName().Version;
            return v is null ? string.Empty : $"v{v.ToString(3)}";
        }
    }

    public bool ShowVerificationPrompt
    {
        get => showVerificationPrompt;
        set => SetProperty(ref showVerificationPrompt, value);
    }

    public string VerificationCode
    {
        get => verificationCode;
        set
        {
            // Re-raised on every change so the submit button tracks whether the code is blank.
            if (SetProperty(ref verificationCode, value))
            {
                SubmitVerificationCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string VerificationMessage
    {
        get => verificationMessage;
        set => SetProperty(ref verificationMessage, value);
    }

    /// <summary>
    /// RunStarted creates workCts before the transfer reads it, which is why the null-forgiving
    /// access holds. Cancellation reports "stopped", any other exception reports its message, and
    /// RunFinished always clears the busy flag.
    /// </summary>
    private async Task TransferAsync(WorkspaceViewModel ws)
    {
        RunStarted();
        ws.Progress = 0;
        try
        {
            await ws.TransferAsync(status => TransferStatus = status, workCts!.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            TransferStatus = StringProvider.Get("Transfer_Stopped");
        }
        catch (Exception ex)
        {
            TransferStatus = StringProvider.Get("Transfer_Failed", ex.Message);
        }
        finally
        {
            RunFinished();
        }
    }

    /// <summary>
    /// These match RelayCommand's Action overload, so the command's own re-entry guard ends at the
    /// first await; IsBusy blocks repeat transfers instead.
    /// </summary>
    private async void TransferItunes() => await TransferAsync(Itunes).ConfigureAwait(true);
    private async void TransferMusic() => await TransferAsync(Music).ConfigureAwait(true);

    public async Task InitializeAsync()
    {
        var settings = await settingsService.LoadAsync().ConfigureAwait(true);
        IpAddress = settings.LastIpAddress;
        // Changing the workspace here can queue a tree rebuild, but only if that workspace already
        // has tracks.
        SelectedWorkspace = settings.LastSelectedWorkspace;

        RecentConnections.Clear();
        // Capped at 10 entries, the same limit AddRecent enforces.
        foreach (var address in settings.RecentConnections.Take(10))
        {
            RecentConnections.Add(address);
        }

        Itunes.InitializeFromPath(settings.ItunesFolderPath);
        Music.InitializeFromPath(settings.MusicFolderPath);
        Itunes.XmlPath = settings.ItunesLibraryXmlPath;
        RaiseCommandStates();
    }

    public async Task UseRecentConnectionAsync(string address)
    {
        var parts = address.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length > 0)
        {
            IpAddress = parts[0];
        }

        await ConnectAsync().ConfigureAwait(true);
    }

    private async Task ConnectAsync()
    {
        // A loop left from an earlier connection must not clear the new pairing's state.
        heartbeatCts?.Cancel();
        // The busy flag covers only the request phase and is cleared even if discovery throws; the
        // exception still propagates to the caller.
        IsBusy = true;
        SetConnectionStage(ConnStage.Connecting);
        try
        {
            var result = await discoveryService.ConnectAsync(IpAddress.Trim(), DefaultPort).ConfigureAwait(true);

            // A result without a verification request is treated as a rejection, and any device
            // state is cleared.
            if (!result.RequiresVerification)
            {
                IsConnected = false;
                ConnectedDevice = null;
                SetConnectionStage(ConnStage.ConnectFailed, reason: result.RejectReason);
                return;
            }

            // The device is not marked connected here; only an approved code in
            // SubmitVerificationAsync sets IsConnected.
            verificationRequestId = result.RequestId;
            VerificationCode = string.Empty;
            VerificationMessage = StringProvider.Get("Verify_Instruction");
            ShowVerificationPrompt = true;
            SetConnectionStage(ConnStage.VerifyWaiting, result.Device?.DeviceName ?? "");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void Disconnect()
    {
        // The heartbeat is cancelled first so the ping loop does not report this teardown as a
        // lost connection.
        heartbeatCts?.Cancel();
        try
        {
            // Errors from the remote disconnect are ignored so the local state below is always
            // reset.
            await discoveryService.DisconnectAsync().ConfigureAwait(true);
        }
        catch
        {
        }

        discoveryService.Disconnect();
        ConnectedDevice = null;
        IsConnected = false;
        SetConnectionStage(ConnStage.Disconnected);
        // This also closes any pending verification prompt.
        CancelVerification();
    }

    private async Task SubmitVerificationAsync()
    {
        if (string.IsNullOrWhiteSpace(VerificationCode))
        {
            return;
        }

        IsBusy = true;
        VerificationMessage = StringProvider.Get("Verify_Verifying");

        try
        {
            var response = await discoveryService.VerifyAndCompleteConnectionAsync(verificationRequestId, VerificationCode.Trim()).ConfigureAwait(true);

            // Only the exact status "approved" completes the pairing; any other status keeps the
            // prompt open.
            if (response.Status == "approved")
            {
                ShowVerificationPrompt = false;
                ConnectedDevice = discoveryService.ConnectedDevice;
                IsConnected = true;
                SetConnectionStage(ConnStage.Connected, ConnectedDevice?.DeviceName, ConnectedDevice?.Version);
                AddRecent(IpAddress.Trim());
                await SaveSettingsAsync().ConfigureAwait(true);
                // The heartbeat starts only after the device is stored and settings are saved.
                StartHeartbeat();
            }
            else
            {
                // Known reasons map to localized texts, and other reasons are shown as received. A
                // null reason falls back to the generic failure text, and the code is cleared for
                // a retry.
                VerificationMessage = response.Reason switch
                {
                    "code_mismatch" => StringProvider.Get("Verify_CodeMismatch"),
                    "expired" => StringProvider.Get("Verify_CodeExpired"),
                    "invalid_request_id" => StringProvider.Get("Verify_RequestExpired"),
                    _ => response.Reason ?? StringProvider.Get("Verify_Failed"),
                };
                VerificationCode = string.Empty;
            }
        }
        catch (Exception ex)
        {
            // On an exception the prompt stays open and the entered code is kept.
            VerificationMessage = StringProvider.Get("Verify_Failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void CancelVerification()
    {
        ShowVerificationPrompt = false;
        VerificationCode = string.Empty;
        VerificationMessage = string.Empty;
        verificationRequestId = string.Empty;
    }

    private void RunStarted()
    {
        // The previous run's source is disposed before being replaced, so StopWork always cancels
        // the latest run.
        workCts?.Dispose();
        workCts = new CancellationTokenSource();
        IsBusy = true;
    }

    private void RunFinished()
    {
        IsBusy = false;
        // Command states are re-raised even when IsBusy was already false and its setter raised
        // nothing.
        RaiseCommandStates();
    }

    private void StopWork() => workCts?.Cancel();

    private void CopyStatusToClipboard()
    {
        // Arguments are passed by position, some of them twice; the localized template decides
        // which ones appear.
        System.Windows.Clipboard.SetText(StringProvider.Get(
            "Clipboard_TaskStatus",
            TransferStatus, ConnectionMessage, TransferStatus,
            DeviceBadge, DeviceName + " " + DeviceStorage, ConnectionMessage));
        TransferStatus = StringProvider.Get("Clipboard_Copied");
    }

    private void RaiseCommandStates()
    {
        ConnectCommand.RaiseCanExecuteChanged();
        DisconnectCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        TransferItunesCommand.RaiseCanExecuteChanged();
        TransferMusicCommand.RaiseCanExecuteChanged();
        Itunes.SelectFolderCommand.RaiseCanExecuteChanged();
        Music.SelectFolderCommand.RaiseCanExecuteChanged();
        Itunes.PickXmlCommand.RaiseCanExecuteChanged();
        Itunes.SendXmlCommand.RaiseCanExecuteChanged();
        Itunes.SelectAllCommand.RaiseCanExecuteChanged();
        Music.SelectAllCommand.RaiseCanExecuteChanged();
        Itunes.NavigateBackCommand.RaiseCanExecuteChanged();
        Itunes.NavigateUpCommand.RaiseCanExecuteChanged();
        Music.NavigateBackCommand.RaiseCanExecuteChanged();
        Music.NavigateUpCommand.RaiseCanExecuteChanged();
    }

    private void AddRecent(string address)
    {
        // A repeated address moves to the front. For example, adding B to [A, B, C] gives [B, A,
        // C]. Entries beyond 10 are dropped from the end, which holds the oldest.
        if (RecentConnections.Contains(address))
        {
            RecentConnections.Remove(address);
        }

        RecentConnections.Insert(0, address);

        while (RecentConnections.Count > 10)
        {
            RecentConnections.RemoveAt(RecentConnections.Count - 1);
        }
    }

    private async Task SaveSettingsAsync()
    {
        await settingsService.SaveAsync(BuildSettingsSnapshot()).ConfigureAwait(true);
    }

    /// <summary>
    /// The public entry point never throws, because save errors are swallowed below.
    /// </summary>
    public void PersistSettings() => PersistSettingsFireAndForget();

    private void OnWorkspacePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(WorkspaceViewModel.FolderPath) or nameof(WorkspaceViewModel.XmlPath))
        {
            PersistSettingsFireAndForget();
        }
    }

    /// <summary>
    /// An async void method with an empty catch means a failed save is dropped without notice.
    /// </summary>
    private async void PersistSettingsFireAndForget()
    {
        try
        {
            await SaveSettingsAsync().ConfigureAwait(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Saves synchronously and ignores any error.
    /// </summary>
    public void SaveSettingsOnExit()
    {
        try
        {
            settingsService.SaveSync(BuildSettingsSnapshot());
        }
        catch
        {
        }
    }

    /// <summary>
    /// The snapshot copies the recent list and records the current UI culture name as the language.
    /// </summary>
    private AppSettings BuildSettingsSnapshot() => new()
    {
        LastIpAddress = IpAddress,
        RecentConnections = RecentConnections.ToList(),
        ItunesFolderPath = Itunes.FolderPath,
        MusicFolderPath = Music.FolderPath,
        ItunesLibraryXmlPath = Itunes.XmlPath,
        LastSelectedWorkspace = SelectedWorkspace,
        Language = LocalizationService.Instance.CurrentCulture.Name
    };

    /// <summary>
    /// Any previous loop is cancelled before a new source replaces it.
    /// </summary>
    private void StartHeartbeat()
    {
        heartbeatCts?.Cancel();
        heartbeatCts = new CancellationTokenSource();
        var token = heartbeatCts.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Waits 5 seconds between pings while connected and 60 seconds otherwise;
                    // cancellation interrupts the wait.
                    await Task.Delay(TimeSpan.FromSeconds(IsConnected ? 5 : 60), token).ConfigureAwait(false);
                    await apiClient.PingAsync(token).ConfigureAwait(false);
                }
                catch
                {
                    // A cancelled token means Disconnect, a new connection, a new StartHeartbeat or
                    // Dispose ended the loop, so it is not reported as a lost connection.
                    if (!token.IsCancellationRequested)
                    {
                        // After a failure the loop keeps running, so each later failed ping
                        // repeats this reset on the UI thread, and a later successful ping does
                        // not restore the connection.
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            IsConnected = false;
                            ConnectedDevice = null;
                            apiClient.SetAuthToken(null);
                            SetConnectionStage(ConnStage.HeartbeatFailed);
                        });
                    }
                }
            }
        }, token);
    }

    /// <summary>
    /// The workspaces are disposed first. A remote disconnect is attempted only while connected and
    /// blocks for at most about 3 seconds. Sources are cancelled before they are disposed.
    /// </summary>
    public void Dispose()
    {
        Itunes.Dispose();
        Music.Dispose();

        if (IsConnected)
        {
            try
            {
                discoveryService.DisconnectAsync(new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token).GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        heartbeatCts?.Cancel();
        workCts?.Cancel();
        heartbeatCts?.Dispose();
        workCts?.Dispose();
        apiClient.Dispose();
    }
}
