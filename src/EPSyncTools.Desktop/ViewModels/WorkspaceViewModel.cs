/*
 * Backs one sync workspace: the user picks a local folder, its tracks are loaded into Tracks, a
 * directory tree is built in Tree, and FilesInSelectedFolder lists the subfolders and tracks of
 * the directory being shown. Directories are named by slash-separated relative paths, and the
 * empty string stands for the root. Back and forward stacks hold those paths for navigation.
 * Selection lives on the TrackItem objects in Tracks and is copied onto tree nodes and list rows;
 * TransferAsync uploads the selected tracks one at a time through ApiClient and keeps per-session
 * counters. A file-system watcher triggers a delayed Refresh, which rebuilds everything but keeps
 * selection by relative path.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using EPSyncTools.Core;
using EPSyncTools.Core.Models;
using EPSyncTools.Core.Services;
using EPSyncTools.Desktop.Services;

namespace EPSyncTools.Desktop.ViewModels;

/// <summary>
/// StopWatching runs only from StartWatching and Dispose, so the owner has to call Dispose to stop
/// the watcher and cancel any pending refresh.
/// </summary>
public sealed class WorkspaceViewModel : ObservableObject
{
    private readonly ApiClient apiClient;
    /// <summary>
    /// Defaults to a function that returns false, so SendXmlCommand can never execute unless the
    /// host supplies a real check.
    /// </summary>
    private readonly Func<bool> isConnected;
    /// <summary>
    /// Called after navigation, selection and XML-send changes so the host can re-query its own
    /// commands; it defaults to a no-op.
    /// </summary>
    private readonly Action onCommandStatesChanged;
    private string folderPath = string.Empty;
    private string status = StringProvider.Get("Workspace_SelectFolder");
    private double progress;
    private string selectedDirectory = string.Empty;
    private string selectedDirectoryTitle = string.Empty;
    /// <summary>
    /// Set while folder nodes and tracks are being marked, so a ToggleFolderSelection call made
    /// during that work returns at once instead of recursing.
    /// </summary>
    private bool suppressFolderCheck;
    private string baseStats = string.Empty;
    /// <summary>
    /// Kept so ApplyLanguage can resolve Title again after the language changes.
    /// </summary>
    private readonly string _titleKey;
    /// <summary>
    /// navStack holds the directories left by ordinary moves and by NavigateForward; forwardStack
    /// holds those left by NavigateBack. A fresh navigation clears forwardStack.
    /// </summary>
    private readonly Stack<string> navStack = new();
    private readonly Stack<string> forwardStack = new();
    /// <summary>
    /// True only inside NavigateBack and NavigateForward, so that NavigateToDir neither pushes onto
    /// navStack nor clears forwardStack during those moves.
    /// </summary>
    private bool suppressNavPush;
    private FileSystemWatcher? fileWatcher;
    /// <summary>
    /// Holds the one pending delayed refresh; every file event cancels it and creates a new one
    /// under refreshDebounceLock.
    /// </summary>
    private CancellationTokenSource? refreshDebounceCts;
    private readonly object refreshDebounceLock = new();
    private string itunesXmlPath = string.Empty;
    private string xmlSendStatus = StringProvider.Get("Workspace_ItunesXmlIdle");
    private bool xmlSending;
    /// <summary>
    /// Session counters for a transfer. While sessionPendingMode is true, PendingCountText shows
    /// the remaining count instead of the selected count.
    /// </summary>
    private int pendingSessionTotal;
    private int uploadedCount;
    private int skippedCount;
    private int failedCount;
    private bool sessionPendingMode;
    /// <summary>
    /// Set to true when a transfer starts with at least one selected track; nothing in this class
    /// sets it back to false.
    /// </summary>
    private bool hasTransferRun;
    /// <summary>
    /// Every track found under FolderPath. TransferAsync reads its selection from this collection
    /// alone.
    /// </summary>
    public ObservableCollection<TrackItem> Tracks { get; } = [];
    public ObservableCollection<SyncFileNode> Tree { get; } = [];
    public ObservableCollection<FileListItem> FilesInSelectedFolder { get; } = [];
    public WorkspaceViewModel(string titleKey, string mode, ApiClient apiClient, Func<CancellationToken, Task>? transferFunc = null, Func<bool>? isConnected = null, Action? onCommandStatesChanged = null)
    {
        _titleKey = titleKey;
        Title = StringProvider.Get(titleKey);
        Mode = mode;
        this.apiClient = apiClient;
        this.isConnected = isConnected ?? (() => false);
        this.onCommandStatesChanged = onCommandStatesChanged ?? (() => { });
        // RelayCommand evaluates the can-execute lambdas. SendXmlCommand needs a connection, no
        // send in progress and a path to an existing file.
        SelectFolderCommand = new RelayCommand(SelectFolder, null);
        // Enabled when any track is selected or has an Action other than Skip.
        SelectAllCommand = new RelayCommand(ToggleSelectAll, () => Tracks.Any(t => t.IsSelected || t.Action != SyncAction.Skip));
        NavigateBackCommand = new RelayCommand(NavigateBack, null);
        NavigateUpCommand = new RelayCommand(NavigateUp, null);
        NavigateForwardCommand = new RelayCommand(NavigateForward, null);
        RefreshCommand = new RelayCommand(Refresh, null);
        PickXmlCommand = new RelayCommand(PickXml, null);
        SendXmlCommand = new RelayCommand(SendXmlAsync, () => this.isConnected() && !xmlSending && !string.IsNullOrWhiteSpace(itunesXmlPath) && File.Exists(itunesXmlPath));
    }
    public string XmlPath
    {
        get => itunesXmlPath;
        set
        {
            // A new path resets the send status to idle and re-evaluates SendXmlCommand, whose
            // File.Exists check depends on the path.
            if (SetProperty(ref itunesXmlPath, value))
            {
                XmlSendStatus = StringProvider.Get("Workspace_ItunesXmlIdle");
                SendXmlCommand.RaiseCanExecuteChanged();
                onCommandStatesChanged();
            }
        }
    }
    public string XmlSendStatus
    {
        get => xmlSendStatus;
        set => SetProperty(ref xmlSendStatus, value);
    }
    public RelayCommand PickXmlCommand { get; }
    public RelayCommand SendXmlCommand { get; }
    void PickXml()
    {
        var d = new OpenFileDialog
        {
            Title = StringProvider.Get("Workspace_ItunesXmlLabel"),
            Filter = "iTunes Library XML (*.xml)|*.xml|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        // ShowDialog returns bool?, and only true means the user confirmed a file.
        if (d.ShowDialog() == true)
            XmlPath = d.FileName;
    }
    /// <summary>
    /// Command handler, so it is async void. All the work sits inside the try block, so a failure
    /// becomes a status message instead of escaping the method.
    /// </summary>
    async void SendXmlAsync()
    {
        // Guards against re-entry on top of the command's can-execute check.
        if (xmlSending)
            return;
        xmlSending = true;
        SendXmlCommand.RaiseCanExecuteChanged();
        XmlSendStatus = StringProvider.Get("Workspace_ItunesXmlSending");
        try
        {
            var sync = new SyncService(apiClient);
            // ConfigureAwait(true) resumes on the UI thread, so the property setters that follow
            // raise their change events there.
            var ok = await sync.PushItunesLibraryXmlAsync(itunesXmlPath).ConfigureAwait(true);
            XmlSendStatus = ok
                ? StringProvider.Get("Workspace_ItunesXmlSentOk")
                : StringProvider.Get("Workspace_ItunesXmlSentFail", StringProvider.Get("Workspace_ItunesXmlDeviceRejected"));
            // The sync-complete notification is sent only after the push succeeds. If the
            // notification fails, it is only logged, and XmlSendStatus still reports success.
            if (ok)
            {
                using var logger = new SyncLogger();
                try
                {
                    var notified = await apiClient.NotifySyncCompleteAsync().ConfigureAwait(true);
                    if (notified)
                        logger.LogInfo(StringProvider.Get("Log_SyncCompleteNotified"));
                    else
                        logger.LogError(StringProvider.Get("Log_ErrorUpload"), "/api/v1/sync/complete", 0, StringProvider.Get("Log_SyncCompleteNotifyFailed", "device did not confirm success"));
                }
                catch (Exception exNotify)
                {
                    logger.LogError(StringProvider.Get("Log_ErrorUpload"), "/api/v1/sync/complete", 0, StringProvider.Get("Log_SyncCompleteNotifyFailed", exNotify.Message));
                }
            }
        }
        catch (Exception ex)
        {
            XmlSendStatus = StringProvider.Get("Workspace_ItunesXmlSentFail", ex.Message);
        }
        finally
        {
            // Runs on success and on failure alike, so the command becomes usable again and the
            // host re-queries its commands.
            xmlSending = false;
            SendXmlCommand.RaiseCanExecuteChanged();
            onCommandStatesChanged();
        }
    }
    public string Title { get; private set; }
    public string Mode { get; }
    public RelayCommand SelectFolderCommand { get; }
    public RelayCommand SelectAllCommand { get; }
    public RelayCommand NavigateBackCommand { get; }
    public RelayCommand NavigateUpCommand { get; }
    public RelayCommand NavigateForwardCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public event Action? CurrentDirectoryChanged;
    public string SelectedRelativePath => selectedDirectory;
    public string FolderPath
    {
        get => folderPath;
        set => SetProperty(ref folderPath, value);
    }
    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }
    public string SelectedDirectoryTitle
    {
        get => selectedDirectoryTitle;
        set
        {
            // Breadcrumbs depends on the same navigation, so it is refreshed together with the
            // title.
            if (SetProperty(ref selectedDirectoryTitle, value))
                OnPropertyChanged(nameof(Breadcrumbs));
        }
    }
    public double Progress
    {
        get => progress;
        set => SetProperty(ref progress, value);
    }
    public bool CanNavigateBack => navStack.Count > 0;
    public bool CanNavigateUp => !string.IsNullOrEmpty(selectedDirectory);
    public bool CanNavigateForward => forwardStack.Count > 0;
    /// <summary>
    /// Counts the selected entries in Tracks, including tracks in directories that are not
    /// currently shown.
    /// </summary>
    public int SelectedFileCount => Tracks.Count(t => t.IsSelected);
    public string CurrentDirectoryItemText => StringProvider.Get("Status_DirItems", FilesInSelectedFolder.Count);
    public string SelectedCountText => StringProvider.Get("Sync_SelectedCount", SelectedFileCount);
    public bool HasTransferRun
    {
        get => hasTransferRun;
        private set
        {
            if (hasTransferRun == value)
                return;
            hasTransferRun = value;
            OnPropertyChanged(nameof(HasTransferRun));
        }
    }
    public string PendingCountText
    {
        get
        {
            // Example: pendingSessionTotal 10, uploaded 4, skipped 1, failed 2 gives 3 pending.
            // Math.Max keeps the value from going below zero.
            var n = sessionPendingMode
                ? Math.Max(0, pendingSessionTotal - uploadedCount - skippedCount - failedCount)
                : SelectedFileCount;
            return StringProvider.Get("Sync_PendingCount", n);
        }
    }
    public string UploadedCountText => StringProvider.Get("Sync_UploadedCount", uploadedCount);
    public string SkippedCountText => StringProvider.Get("Sync_SkippedCount", skippedCount);
    public string FailedCountText => StringProvider.Get("Sync_FailedCount", failedCount);
    void RaiseTransferCounters()
    {
        OnPropertyChanged(nameof(PendingCountText));
        OnPropertyChanged(nameof(UploadedCountText));
        OnPropertyChanged(nameof(SkippedCountText));
        OnPropertyChanged(nameof(FailedCountText));
    }
    /// <summary>
    /// Example: with a folder chosen and selectedDirectory "Rock/Live", the result is [Title,
    /// "Rock", "Live"]. With no folder chosen the list is empty.
    /// </summary>
    public IReadOnlyList<string> Breadcrumbs
    {
        get
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                return Array.Empty<string>();

            var parts = new List<string> { Title };
            if (!string.IsNullOrWhiteSpace(selectedDirectory))
                parts.AddRange(selectedDirectory.Split('/', StringSplitOptions.RemoveEmptyEntries));

            return parts;
        }
    }
    public bool AreAllFilesInCurrentFolderSelected
    {
        get
        {
            var items = FilesInSelectedFolder;
            // Returns false for an empty folder, so "select all" never reads as checked when there
            // is nothing to check.
            return items.Count > 0 && items.All(i => i.IsSelected == true);
        }
    }
    public async void SelectFolder()
    {
        // A null result means the dialog was cancelled; the current workspace is then left
        // untouched.
        var picked = FolderPicker.PickFolder(StringProvider.Get("Workspace_SelectFolderDialog", Title));

        if (picked is null)
            return;

        // The old state is cleared before repopulating, so no navigation history or listing from
        // the previous folder points into the new one.
        FolderPath = picked;
        Tracks.Clear();
        selectedDirectory = string.Empty;
        SelectedDirectoryTitle = picked;
        FilesInSelectedFolder.Clear();
        navStack.Clear();
        forwardStack.Clear();
        OnPropertyChanged(nameof(CanNavigateForward));

        // The order matters: the tree is built from Tracks, and RefreshFolderFiles looks up
        // selectedDirectory in Tree, so each step needs the one before it.
        PopulateTracksFromFolder(picked);
        RebuildTree();
        Status = StringProvider.Get("Workspace_TotalFiles", Tracks.Count);
        baseStats = StringProvider.Get("Workspace_TotalFiles", Tracks.Count);
        RefreshFolderFiles();
        StartWatching(picked);
        // RaiseAll also raises CanNavigateBack and CanNavigateUp after the stacks were cleared.
        RaiseAll();
        CurrentDirectoryChanged?.Invoke();
    }
    /// <summary>
    /// Loads a folder without a dialog. Unlike SelectFolder, it leaves the navigation stacks as
    /// they are and does not call RaiseAll; Tracks is cleared inside PopulateTracksFromFolder.
    /// </summary>
    public void InitializeFromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        FolderPath = path;
        PopulateTracksFromFolder(path);
        RebuildTree();
        Status = StringProvider.Get("Workspace_TotalFiles", Tracks.Count);
        baseStats = StringProvider.Get("Workspace_TotalFiles", Tracks.Count);
        selectedDirectory = string.Empty;
        SelectedDirectoryTitle = path;
        RefreshFolderFiles();
        StartWatching(path);
        CurrentDirectoryChanged?.Invoke();
    }
    public void SelectDirectory(SyncFileNode? node)
    {
        if (node is null || !node.IsDirectory)
            return;
        // Subfolders are loaded lazily from disk first, so RefreshFolderFiles has child directory
        // nodes to list.
        if (!node.AreChildrenLoaded)
            ExpandNode(node);

        NavigateToDir(node.RelativePath);
    }
    private void NavigateToDir(string relativePath)
    {
        // Pushes only on a real move outside back/forward navigation. Any such push discards the
        // forward history.
        if (!suppressNavPush && selectedDirectory != relativePath)
        {
            navStack.Push(selectedDirectory);
            forwardStack.Clear();
            OnPropertyChanged(nameof(CanNavigateForward));
        }

        selectedDirectory = relativePath;
        // Shows the full disk path. For example, "Rock/Live" becomes FolderPath combined with
        // "Rock" and "Live" using the platform separator.
        SelectedDirectoryTitle = string.IsNullOrWhiteSpace(relativePath)
            ? FolderPath
            : Path.Combine(FolderPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        RefreshFolderFiles();

        OnPropertyChanged(nameof(CanNavigateBack));
        OnPropertyChanged(nameof(CanNavigateUp));
        onCommandStatesChanged();
        CurrentDirectoryChanged?.Invoke();
    }
    /// <summary>
    /// The current directory goes onto forwardStack and the popped path is looked up in Tree. If no
    /// node has that path, the first top-level node is selected instead. NavigateToDir is called
    /// directly only when Tree is empty.
    /// </summary>
    public void NavigateBack()
    {
        if (!CanNavigateBack)
            return;

        // SelectDirectory ends in NavigateToDir, which would otherwise push the current directory
        // back onto navStack and clear forwardStack.
        suppressNavPush = true;
        try
        {
            forwardStack.Push(selectedDirectory);
            OnPropertyChanged(nameof(CanNavigateForward));

            var prevPath = navStack.Pop();
            var target = FindTreeNode(Tree, prevPath) ?? Tree.FirstOrDefault();
            if (target is not null)
                SelectDirectory(target);
            else
                NavigateToDir(prevPath);
        }
        finally
        {
            suppressNavPush = false;
        }

        // Raised after the finally block because the pop changed navStack.Count.
        OnPropertyChanged(nameof(CanNavigateBack));
    }
    /// <summary>
    /// Mirror image of NavigateBack: the current directory goes onto navStack and the path popped
    /// from forwardStack is opened.
    /// </summary>
    public void NavigateForward()
    {
        if (!CanNavigateForward)
            return;

        suppressNavPush = true;
        try
        {
            navStack.Push(selectedDirectory);
            OnPropertyChanged(nameof(CanNavigateBack));

            var nextPath = forwardStack.Pop();
            var target = FindTreeNode(Tree, nextPath) ?? Tree.FirstOrDefault();
            if (target is not null)
                SelectDirectory(target);
            else
                NavigateToDir(nextPath);
        }
        finally
        {
            suppressNavPush = false;
        }

        OnPropertyChanged(nameof(CanNavigateForward));
    }
    /// <summary>
    /// Tree[0] shows Title as its display name, so it must be renamed along with the breadcrumbs
    /// and the count texts.
    /// </summary>
    public void ApplyLanguage()
    {
        Title = StringProvider.Get(_titleKey);
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Breadcrumbs));
        if (Tree.Count > 0)
            Tree[0].DisplayName = Title;
        OnPropertyChanged(nameof(CurrentDirectoryItemText));
        OnPropertyChanged(nameof(SelectedCountText));
        RaiseTransferCounters();
    }
    /// <summary>
    /// Goes through SelectDirectory as an ordinary move, so the directory being left is pushed onto
    /// navStack. Example: "Rock/Live" moves to "Rock", and "Rock" moves to the empty root path; if
    /// no node has that path, the first top-level node is used.
    /// </summary>
    public void NavigateUp()
    {
        if (!CanNavigateUp)
            return;
        var parentPath = GetParentPath(selectedDirectory);
        var target = FindTreeNode(Tree, parentPath) ?? Tree.FirstOrDefault();
        if (target is not null)
            SelectDirectory(target);
    }
    /// <summary>
    /// Reads one level of subdirectories from disk and turns each entry into a child node. The
    /// entry is used as the child's name and as the last segment of its relative path, so "Live"
    /// under "Rock" becomes "Rock/Live", and under the root just "Live".
    /// </summary>
    public void ExpandNode(SyncFileNode node)
    {
        // Returns early once children are loaded, so folders created later appear only after
        // RebuildTree replaces the nodes.
        if (!node.IsDirectory || node.AreChildrenLoaded)
            return;

        var dirPath = string.IsNullOrEmpty(node.RelativePath)
            ? FolderPath
            : Path.Combine(FolderPath, node.RelativePath.Replace('/', Path.DirectorySeparatorChar));

        var children = MusicLibraryService.EnumerateDirectChildren(dirPath);
        node.Children.Clear();
        foreach (var childPath in children)
        {
            var childRel = string.IsNullOrEmpty(node.RelativePath) ? childPath : node.RelativePath + "/" + childPath;
            var child = new SyncFileNode(childPath, childRel, true, null, null, node.Depth + 1);
            // Each child gets a placeholder child. RefreshFolderFiles and
            // SetFolderSelectedRecursive skip placeholders through IsPlaceholder.
            child.EnsurePlaceholder();
            node.Children.Add(child);
        }
    }
    /// <summary>
    /// Marks the node and its loaded subfolder nodes, and every track whose path lies under the
    /// folder. For the root path "", IsUnderFolder matches every track.
    /// </summary>
    public void ToggleFolderSelection(SyncFileNode node, bool isSelected)
    {
        if (suppressFolderCheck)
            return;

        suppressFolderCheck = true;
        try
        {
            SetFolderSelectedRecursive(node, isSelected);
            foreach (var t in Tracks)
            {
                if (IsUnderFolder(t.Track.RelativePath, node.RelativePath))
                    t.IsSelected = isSelected;
            }
        }
        finally
        {
            suppressFolderCheck = false;
        }

        NotifySelectionChanged();
    }
    /// <summary>
    /// If every row in the current folder is selected, all rows are cleared; otherwise all rows are
    /// selected. So a mix of 2 selected and 3 unselected rows leads to all 5 being selected.
    /// </summary>
    public void ToggleSelectAll()
    {
        var items = FilesInSelectedFolder;
        if (items.Count == 0)
            return;

        var allSelected = items.All(i => i.IsSelected == true);
        var next = !allSelected;

        foreach (var item in items)
        {
            item.IsSelected = next;
            // A folder row passes the new state to its loaded subfolders and to every track
            // beneath it; a track row sets only its own TrackItem.
            if (item.IsDirectory && item.FolderNode is { } folder)
            {
                suppressFolderCheck = true;
                SetFolderSelectedRecursive(folder, next);
                foreach (var t in Tracks)
                {
                    if (IsUnderFolder(t.Track.RelativePath, folder.RelativePath))
                        t.IsSelected = next;
                }

                suppressFolderCheck = false;
            }
            else if (item.TrackItem is { } ti)
            {
                ti.IsSelected = next;
            }
        }

        NotifySelectionChanged();
    }
    /// <summary>
    /// Raises every property derived from track selection, then lets the host re-query its
    /// commands.
    /// </summary>
    public void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(AreAllFilesInCurrentFolderSelected));
        OnPropertyChanged(nameof(SelectedFileCount));
        OnPropertyChanged(nameof(CurrentDirectoryItemText));
        OnPropertyChanged(nameof(SelectedCountText));
        OnPropertyChanged(nameof(PendingCountText));
        onCommandStatesChanged();
    }
    /// <summary>
    /// Clears selection on list rows, folder nodes and all tracks, and zeroes the counters. With
    /// sessionPendingMode false, PendingCountText goes back to showing the selected count, which is
    /// now 0.
    /// </summary>
    void ResetAfterTransfer()
    {
        foreach (var item in FilesInSelectedFolder)
        {
            item.IsSelected = false;
            if (item.TrackItem is { } ti)
                ti.IsSelected = false;
            else if (item is { IsDirectory: true, FolderNode: { } folder })
                SetFolderSelectedRecursive(folder, false);
        }
        foreach (var t in Tracks)
            t.IsSelected = false;

        pendingSessionTotal = 0;
        uploadedCount = 0;
        skippedCount = 0;
        failedCount = 0;
        sessionPendingMode = false;
        Progress = 0;
        RaiseTransferCounters();
        NotifySelectionChanged();
        onCommandStatesChanged();
    }
    /// <summary>
    /// Processes the selected tracks in order. For each track it checks whether the device already
    /// has the file, asks the user on conflict, uploads, and records the outcome in one of three
    /// counters. Afterwards it notifies sync completion unless the run was stopped, shows the log
    /// dialog, and resets selection.
    /// </summary>
    public async Task TransferAsync(Action<string> setTransferStatus, CancellationToken ct)
    {
        // ToList takes a snapshot, so the loop works on a fixed list even if Tracks is repopulated
        // during an await.
        var selected = Tracks.Where(t => t.IsSelected).ToList();
        if (selected.Count == 0)
        {
            setTransferStatus(StringProvider.Get("Workspace_NoFilesSelected"));
            return;
        }

        using var logger = new SyncLogger();
        logger.LogInfo(StringProvider.Get("Log_TransferStart", selected.Count, Mode));
        var done = 0;
        var total = selected.Count;
        pendingSessionTotal = total;
        uploadedCount = 0;
        skippedCount = 0;
        failedCount = 0;
        sessionPendingMode = true;
        HasTransferRun = true;
        RaiseTransferCounters();
        // applyOverwriteToAll stays null until the user ticks apply-to-all in a conflict dialog.
        // oldAndroidMode stays null until the first existence check succeeds or returns 404.
        bool? applyOverwriteToAll = null;
        bool? oldAndroidMode = null;
        var transferLog = new List<string>();
        var stopped = false;

        foreach (var item in selected)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                // done is counted before the work on the item, so for item 3 of 4 Progress already
                // shows 75 while that item is in progress.
                done++;
                Progress = done / (double)total * 100;

                // In ItunesSync mode, .xml files go through a dedicated upload call and skip the
                // existence check and the conflict prompt.
                if (Mode == SyncModes.ItunesSync && item.Track.RelativePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    setTransferStatus(StringProvider.Get("Transfer_Uploading", done, total, item.Track.RelativePath));
                    var xmlOk = await apiClient.UploadItunesLibraryXmlAsync(item.Track.FilePath, ct).ConfigureAwait(true);
                    logger.LogInfo(StringProvider.Get("Log_XmlUploadDone", done, total, item.Track.RelativePath, xmlOk));
                    if (xmlOk)
                    {
                        uploadedCount++;
                        transferLog.Add(StringProvider.Get("Log_EntryUploaded", item.Track.RelativePath));
                    }
                    else
                    {
                        failedCount++;
                        var xmlDetail = StringProvider.Get("Transfer_XmlNotConfirmed");
                        transferLog.Add(StringProvider.Get("Log_EntryFailed", item.Track.RelativePath, xmlDetail));
                        setTransferStatus(StringProvider.Get("Transfer_UploadFailed", done, total, item.Track.RelativePath, xmlDetail));
                    }
                    RaiseTransferCounters();
                    continue;
                }

                bool doUpload;
                // Once a 404 has set oldAndroidMode to true, every later item skips the check and
                // uploads directly. While it is null or false, each item is checked.
                if (oldAndroidMode == true)
                {
                    doUpload = true;
                    logger.LogInfo(StringProvider.Get("Log_OldAndroidUpload", done, total, item.Track.RelativePath, false));
                }
                else
                {
                    SyncExistsResponse? exists = null;
                    try
                    {
                        setTransferStatus(StringProvider.Get("Transfer_Checking", done, total, item.Track.RelativePath));
                        exists = await apiClient.SyncExistsAsync(Mode, item.Track.RelativePath, ct)
                            .ConfigureAwait(true);
                        oldAndroidMode = false;
                    }
                    catch (ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        oldAndroidMode = true;
                        logger.LogInfo(StringProvider.Get("Log_Exists404", done, total, item.Track.RelativePath));
                    }

                    // exists is null after a 404, so both a 404 and a "does not exist" answer lead
                    // to an upload without asking.
                    if (exists?.Exists != true)
                    {
                        doUpload = true;
                    }
                    else if (applyOverwriteToAll.HasValue)
                    {
                        doUpload = applyOverwriteToAll.Value;
                    }
                    else
                    {
                        // PromptConflict throws OperationCanceledException when the user chooses
                        // stop; the catch below treats that like cancellation.
                        doUpload = PromptConflict(item, exists.ModifiedTime, exists.FileSize, out var apply);
                        if (apply)
                            applyOverwriteToAll = doUpload;
                    }
                }

                if (!doUpload)
                {
                    skippedCount++;
                    RaiseTransferCounters();
                    transferLog.Add(StringProvider.Get("Log_EntrySkipped", item.Track.RelativePath));
                    logger.LogInfo(StringProvider.Get("Log_EntrySkipped", item.Track.RelativePath));
                    continue;
                }

                setTransferStatus(StringProvider.Get("Transfer_Uploading", done, total, item.Track.RelativePath));

                // The third argument is oldAndroidMode != true, so it is false only after a 404
                // from the existence check.
                var result = await apiClient.SyncUploadAsync(
                        item.Track,
                        Mode,
                        oldAndroidMode != true,
                        null,
                        ct)
                    .ConfigureAwait(true);

                logger.LogInfo(StringProvider.Get("Log_UploadDone", done, total, item.Track.RelativePath, result.Success, result.Skipped, result.Error ?? string.Empty));

                // A skip reported by the upload call counts as skipped, not uploaded.
                if (result.Skipped)
                {
                    skippedCount++;
                    transferLog.Add(StringProvider.Get("Log_EntrySkipped", item.Track.RelativePath));
                }
                else if (!result.Success)
                {
                    failedCount++;
                    // An empty error text is replaced by a fallback message, so the log entry and
                    // status line are never blank.
                    var errText = string.IsNullOrWhiteSpace(result.Error) ? StringProvider.Get("Api_EmptyResponse") : result.Error;
                    transferLog.Add(StringProvider.Get("Log_EntryFailed", item.Track.RelativePath, errText));
                    logger.LogError(StringProvider.Get("Log_ErrorUpload"), item.Track.RelativePath, item.Track.FileSize, errText);
                    setTransferStatus(StringProvider.Get("Transfer_UploadFailed", done, total, item.Track.RelativePath, errText));
                }
                else
                {
                    uploadedCount++;
                    if (result.Renamed && !string.IsNullOrWhiteSpace(result.ActualName))
                    {
                        transferLog.Add(StringProvider.Get("Log_EntryRenamed", item.Track.RelativePath, result.ActualName));
                        logger.LogInfo(StringProvider.Get("Log_EntryRenamed", item.Track.RelativePath, result.ActualName));
                    }
                    else
                    {
                        transferLog.Add(StringProvider.Get("Log_EntryUploaded", item.Track.RelativePath));
                    }
                }

                RaiseTransferCounters();
            }
            catch (OperationCanceledException)
            {
                stopped = true;
                transferLog.Add(StringProvider.Get("Transfer_Stopped"));
                logger.LogInfo(StringProvider.Get("Transfer_Stopped"));
                break;
            }
            catch (ConsentDeniedException)
            {
                failedCount++;
                RaiseTransferCounters();
                var consentDeniedMsg = StringProvider.Get("Transfer_ConsentDenied");
                transferLog.Add(StringProvider.Get("Log_EntryFailed", item.Track.RelativePath, consentDeniedMsg));
                logger.LogError(StringProvider.Get("Log_ErrorUpload"), item.Track.RelativePath, item.Track.FileSize, consentDeniedMsg);
                setTransferStatus(StringProvider.Get("Transfer_UploadFailed", done, total, item.Track.RelativePath, consentDeniedMsg));
            }
            catch (Exception ex)
            {
                failedCount++;
                RaiseTransferCounters();
                transferLog.Add(StringProvider.Get("Log_EntryFailed", item.Track.RelativePath, ex.Message));
                logger.LogError(StringProvider.Get("Log_ErrorUpload"), item.Track.RelativePath, item.Track.FileSize, ex.ToString());
                setTransferStatus(StringProvider.Get("Transfer_UploadFailed", done, total, item.Track.RelativePath, ex.Message));
                // Tries to pull a debug log after an unexpected failure; errors from that attempt
                // are swallowed so the loop keeps going.
                try
                {
                    await apiClient.CaptureAndroidDebugLogAsync().ConfigureAwait(true);
                    logger.LogInfo(StringProvider.Get("Log_PulledDebug", apiClient.LastAndroidSyncDebugLogPath));
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        // Set to 100 even when the run was stopped early.
        Progress = 100;
        logger.LogInfo(StringProvider.Get("Log_TransferEnd", uploadedCount, skippedCount, failedCount));
        RaiseTransferCounters();
        // The completion notice is sent only when the loop finished without being stopped or
        // cancelled. A failure there is only logged.
        if (!stopped && !ct.IsCancellationRequested)
        {
            try
            {
                var notified = await apiClient.NotifySyncCompleteAsync().ConfigureAwait(true);
                if (notified)
                    logger.LogInfo(StringProvider.Get("Log_SyncCompleteNotified"));
                else
                    logger.LogError(StringProvider.Get("Log_ErrorUpload"), "/api/v1/sync/complete", 0, StringProvider.Get("Log_SyncCompleteNotifyFailed", "device did not confirm success"));
            }
            catch (Exception ex)
            {
                logger.LogError(StringProvider.Get("Log_ErrorUpload"), "/api/v1/sync/complete", 0, StringProvider.Get("Log_SyncCompleteNotifyFailed", ex.Message));
            }
        }

        // A stop takes priority over the summary. Otherwise the summary is used whenever any
        // counter is non-zero.
        var statusFinal = stopped
            ? StringProvider.Get("Transfer_Stopped")
            : (uploadedCount + skippedCount + failedCount > 0
                ? StringProvider.Get("Transfer_Complete", uploadedCount, skippedCount, failedCount)
                : StringProvider.Get("Transfer_NoFiles"));
        setTransferStatus(statusFinal);

        var log = new TransferLogDialog(statusFinal, transferLog)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // ResetAfterTransfer sits in finally, so selection and counters are cleared even if
        // showing the log dialog throws.
        try
        {
            log.ShowDialog();
        }
        finally
        {
            ResetAfterTransfer();
        }
    }
    /// <summary>
    /// Shows local and device details side by side. It returns true only when the choice is
    /// Overwrite, reports the apply-to-all tick through applyToAll, and throws
    /// OperationCanceledException when the user asks to stop.
    /// </summary>
    bool PromptConflict(
        TrackItem item,
        long deviceModifiedMs,
        long deviceFileSize,
        out bool applyToAll)
    {
        var dialog = new ConflictDialog(
            item.Track.RelativePath,
            BuildSideInfo(GetModifiedTimeMs(item.Track.FilePath), item.Track.FileSize),
            BuildSideInfo(deviceModifiedMs, deviceFileSize))
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        dialog.ShowDialog();

        applyToAll = dialog.ApplyToAll;
        if (dialog.StopRequested)
            throw new OperationCanceledException();
        return dialog.Choice == ConflictChoice.Overwrite;
    }
    /// <summary>
    /// Example: 1700000000000 ms and a given size produce the local time text, four spaces, the
    /// size label and the formatted size.
    /// </summary>
    static string BuildSideInfo(long modifiedMs, long fileSize)
        => FormatTime(modifiedMs) + "    " + StringProvider.Get("Conflict_SizeLabel") + Formatters.FormatSize(fileSize);
    static string FormatTime(long unixMs)
    {
        // Zero or negative times, such as the 0 from GetModifiedTimeMs after a failure, show as a
        // dash.
        if (unixMs <= 0)
            return "—";
        return DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }
    /// <summary>
    /// Returns 0 if the file's time cannot be read, and FormatTime then shows a dash.
    /// </summary>
    static long GetModifiedTimeMs(string filePath)
    {
        try
        {
            return new DateTimeOffset(File.GetLastWriteTimeUtc(filePath)).ToUnixTimeMilliseconds();
        }
        catch
        {
            return 0;
        }
    }
    /// <summary>
    /// Uses the local last-write time with invariant formatting, and returns a dash if the
    /// directory is missing or cannot be read.
    /// </summary>
    static string FormatDirectoryDate(string directoryPath)
    {
        try
        {
            var d = new DirectoryInfo(directoryPath);
            if (d.Exists)
                return d.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
        catch
        {
        }

        return "—";
    }
    /// <summary>
    /// Replaces any existing watcher. No watcher is created if the folder does not exist or
    /// construction throws, and then the view does not refresh on disk changes.
    /// </summary>
    void StartWatching(string folderPath)
    {
        StopWatching();

        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return;

        try
        {
            fileWatcher = new FileSystemWatcher(folderPath)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };

            fileWatcher.Created += OnFileSystemChanged;
            fileWatcher.Changed += OnFileSystemChanged;
            fileWatcher.Deleted += OnFileSystemChanged;
            fileWatcher.Renamed += OnFileSystemChanged;
            fileWatcher.EnableRaisingEvents = true;
        }
        catch
        {
            fileWatcher = null;
        }
    }
    void StopWatching()
    {
        // Cancels any pending delayed refresh, so the old folder cannot trigger a Refresh after
        // the switch.
        lock (refreshDebounceLock)
            refreshDebounceCts?.Cancel();
        if (fileWatcher is not null)
        {
            fileWatcher.EnableRaisingEvents = false;
            fileWatcher.Dispose();
            fileWatcher = null;
        }
    }
    /// <summary>
    /// Each event cancels the previous delay and starts a new 600 ms one, so a burst of events
    /// yields a single refresh. For example, events at 0, 200 and 500 ms produce one Refresh at
    /// about 1100 ms.
    /// </summary>
    void OnFileSystemChanged(object sender, FileSystemEventArgs e)
    {
        CancellationToken token;
        // Events arrive on several pool threads at once; the lock keeps one from cancelling a
        // source that another has already disposed.
        lock (refreshDebounceLock)
        {
            refreshDebounceCts?.Cancel();
            refreshDebounceCts?.Dispose();
            refreshDebounceCts = new CancellationTokenSource();
            token = refreshDebounceCts.Token;
        }
        _ = Task.Delay(TimeSpan.FromMilliseconds(600), token)
            .ContinueWith(_ =>
            {
                // ContinueWith also runs when the delay was cancelled, so the token is checked
                // here to drop superseded refreshes.
                if (token.IsCancellationRequested)
                    return;
                // Watcher events arrive on pool threads, and Refresh changes observable
                // collections, so it is sent to the UI dispatcher. If there is no current
                // Application, nothing happens.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Refresh();
                }));
            }, TaskScheduler.Default);
    }
    /// <summary>
    /// Keeps selection by relative path across the reload. Tracks that disappeared drop out and new
    /// tracks start unselected. selectedDirectory is kept, and if it no longer exists, only tracks
    /// whose parent path still matches it are listed.
    /// </summary>
    public void Refresh()
    {
        if (string.IsNullOrWhiteSpace(FolderPath) || !Directory.Exists(FolderPath))
            return;

        var selectedPaths = Tracks.Where(t => t.IsSelected).Select(t => t.Track.RelativePath).ToHashSet();

        PopulateTracksFromFolder(FolderPath);

        foreach (var t in Tracks)
            t.IsSelected = selectedPaths.Contains(t.Track.RelativePath);

        RebuildTree();
        Status = StringProvider.Get("Workspace_TotalFiles", Tracks.Count);
        baseStats = Status;
        RefreshFolderFiles();
        NotifySelectionChanged();
    }
    public void Dispose()
    {
        StopWatching();
    }
    /// <summary>
    /// Clears Tracks first, so each call replaces the whole list with new, unselected TrackItem
    /// objects.
    /// </summary>
    void PopulateTracksFromFolder(string folder)
    {
        Tracks.Clear();
        foreach (var track in MusicLibraryService.QuickEnumerate(folder))
            Tracks.Add(new TrackItem(track));
    }
    /// <summary>
    /// Replaces every node, so subfolders loaded earlier through ExpandNode have to be loaded
    /// again. Tree[0] shows Title as its display name.
    /// </summary>
    public void RebuildTree()
    {
        var dirs = MusicLibraryService.EnumerateDirectoryPaths(FolderPath);
        Tree.Clear();
        foreach (var n in SyncFileNode.BuildDirectoryTree(Tracks, FolderPath, dirs))
            Tree.Add(n);

        if (Tree.Count > 0)
            Tree[0].DisplayName = Title;

        RefreshFolderFiles();
    }
    /// <summary>
    /// Lists the loaded subfolders of the current directory sorted by name, then the tracks whose
    /// parent path equals selectedDirectory sorted by title.
    /// </summary>
    void RefreshFolderFiles()
    {
        FilesInSelectedFolder.Clear();

        var folderNode = FindTreeNode(Tree, selectedDirectory);
        if (folderNode is not null)
        {
            foreach (var child in folderNode.Children.Where(n => n.IsDirectory && !n.IsPlaceholder).OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // The row's check state is tri-state: computed from the tracks under that
                // subfolder.
                var folderItem = FileListItem.FromFolder(child, ComputeFolderState(child.RelativePath));
                folderItem.TypeIcon = ResolveIcon(folderItem.TypeIconKey);
                folderItem.DateDisplay = FormatDirectoryDate(Path.Combine(FolderPath, child.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                FilesInSelectedFolder.Add(folderItem);
            }
        }

        if (Tracks.Count > 0)
        {
            foreach (var item in Tracks
                .Where(item => GetParentPath(item.Track.RelativePath) == selectedDirectory)
                .OrderBy(item => item.Track.Title, StringComparer.CurrentCultureIgnoreCase))
            {
                var li = FileListItem.FromTrackItem(item);
                li.TypeIcon = ResolveIcon(li.TypeIconKey);
                li.StatusIcon = ResolveIcon(li.StatusIconKey);
                FilesInSelectedFolder.Add(li);
            }
        }
        else
        {
            var dirPath = string.IsNullOrEmpty(selectedDirectory)
                ? FolderPath
                : Path.Combine(FolderPath, selectedDirectory.Replace('/', Path.DirectorySeparatorChar));

            foreach (var track in MusicLibraryService.EnumerateAudioFilesInDirectory(dirPath))
            {
                var ti = new TrackItem(track);
                var li = FileListItem.FromTrackItem(ti);
                li.TypeIcon = ResolveIcon(li.TypeIconKey);
                li.StatusIcon = ResolveIcon(li.StatusIconKey);
                FilesInSelectedFolder.Add(li);
            }
        }

        NotifySelectionChanged();
    }
    /// <summary>
    /// Returns true when all tracks under the folder are selected, false when none are or the
    /// folder has no tracks, and null for a mix. For example, 1 of 3 selected gives null.
    /// </summary>
    bool? ComputeFolderState(string folderPath)
    {
        var items = Tracks.Where(t => IsUnderFolder(t.Track.RelativePath, folderPath)).ToList();
        if (items.Count == 0)
            return false;

        var selected = items.Count(t => t.IsSelected);
        if (selected == 0)
            return false;
        if (selected == items.Count)
            return true;
        return null;
    }
    /// <summary>
    /// The empty path stands for the root and contains every track. The trailing slash keeps folder
    /// "Rock" from matching "Rockabilly/x.mp3"; the comparison is ordinal and case-sensitive.
    /// </summary>
    static bool IsUnderFolder(string trackPath, string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath))
            return true;
        return trackPath.StartsWith(folderPath + "/", StringComparison.Ordinal);
    }
    /// <summary>
    /// Recurses only into loaded, non-placeholder subdirectory nodes. Folders that were never
    /// expanded are reached only through the track loop in the callers.
    /// </summary>
    static void SetFolderSelectedRecursive(SyncFileNode node, bool isSelected)
    {
        node.IsSelected = isSelected;
        foreach (var child in node.Children.Where(n => n.IsDirectory && !n.IsPlaceholder))
            SetFolderSelectedRecursive(child, isSelected);
    }
    /// <summary>
    /// A blank key gives null. TryFindResource returns null when the resource is not found.
    /// </summary>
    static object? ResolveIcon(string? key) => string.IsNullOrWhiteSpace(key)
        ? null
        : System.Windows.Application.Current.TryFindResource(key);
    /// <summary>
    /// Depth-first search that returns the first node whose RelativePath matches exactly, or null
    /// if none does.
    /// </summary>
    static SyncFileNode? FindTreeNode(IEnumerable<SyncFileNode> nodes, string relativePath)
    {
        foreach (var node in nodes)
        {
            if (node.RelativePath == relativePath)
                return node;
            if (node.Children.Count > 0)
            {
                var hit = FindTreeNode(node.Children, relativePath);
                if (hit is not null)
                    return hit;
            }
        }

        return null;
    }
    /// <summary>
    /// Example: "Rock/Live/a.mp3" gives "Rock/Live", and a path without a slash gives the empty
    /// root path.
    /// </summary>
    static string GetParentPath(string relativePath)
    {
        var idx = relativePath.LastIndexOf('/');
        return idx > 0 ? relativePath[..idx] : string.Empty;
    }
    /// <summary>
    /// Used after SelectFolder, which clears the stacks and the selection, so every derived
    /// property and command state is refreshed together.
    /// </summary>
    void RaiseAll()
    {
        onCommandStatesChanged();
        NotifySelectionChanged();
        OnPropertyChanged(nameof(CanNavigateBack));
        OnPropertyChanged(nameof(CanNavigateUp));
    }
}
