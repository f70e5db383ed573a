/*
 * Wraps a MusicTrack for list binding and builds tree nodes for a TreeView. TrackItem raises
 * PropertyChanged for its own setters. When Action or ActionReason changes, it also notifies the
 * display properties computed from them. SyncFileNode splits each track's slash-separated
 * RelativePath to build nested nodes. BuildDirectoryTree makes a folder-only tree under one named
 * root and merges in any extra directory paths passed to it. BuildTree makes folders plus file
 * leaves under a hidden root. Both sort the result recursively, and a single placeholder child
 * marks a folder whose children have not been loaded yet.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using EPSyncTools.Core.Services;

namespace EPSyncTools.Core.Models;

/// <summary>
/// 曲目操作类型，描述比对后两端之间需要发生的同步行为。
/// 仅根据移动端状态判定比对结果；对端任何操作都同步更新移动端。
/// 修改比对判定规则时必须同步检查此枚举。
/// </summary>
public enum SyncAction
{
    /// <summary>尚未比对。扫描结果的初始状态。</summary>
    Unknown,
    /// <summary>文件名匹配但大小不同，或本端独有的新文件，需要上传。</summary>
    Upload,
    /// <summary>预留。曲目元数据更新；移动端不上传元数据。</summary>
    Update,
    /// <summary>对端有但本端没有的文件；一律删除对端文件。</summary>
    Delete,
    /// <summary>双端同名且大小一致，无需操作。</summary>
    Skip,
    /// <summary>保留状态，不再由曲目行操作触发。</summary>
    Conflict,
    /// <summary>正在执行同步操作。</summary>
    Syncing,
    /// <summary>同步操作失败。</summary>
    Failed
}

/// <summary>
/// 列表行的绑定模型，把纯数据 <see cref="MusicTrack"/> 包装成可待操作、选择的列表项。
/// 状态栏和列表都绑定到本类的属性；属性变更会通过 INotifyPropertyChanged 通知 UI。
/// </summary>
public sealed class TrackItem : INotifyPropertyChanged
{
    /// <summary>
    /// The constructor writes these backing fields directly, so the initial action and selection
    /// raise no PropertyChanged.
    /// </summary>
    private SyncAction action;
    private bool isSelected;
    private string? remoteId;
    private string actionReason = string.Empty;
    private DateTime? errorTime;

    /// <param name="track">对应的音乐曲目信息。</param>
    /// <param name="action">初始操作类型，比对之前为 Unknown。</param>
    /// <param name="isSelected">初始勾选状态。</param>
    public TrackItem(MusicTrack track, SyncAction action = SyncAction.Unknown, bool isSelected = false)
    {
        Track = track;
        this.action = action;
        this.isSelected = isSelected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>原始曲目数据，只读不可变。</summary>
    public MusicTrack Track { get; }

    /// <summary>比对结果决定的操作类型。状态变化时触发图标、文本等属性通知。</summary>
    public SyncAction Action
    {
        get => action;
        set
        {
            // SetField returns true only on a real change, so the dependent icon, text and detail
            // notifications fire only then. All three of them switch on Action.
            if (SetField(ref action, value))
            {
                OnPropertyChanged(nameof(ActionIcon));
                OnPropertyChanged(nameof(ActionText));
                OnPropertyChanged(nameof(DetailText));
            }
        }
    }

    /// <summary>用户是否在列表中勾选了该项。</summary>
    public bool IsSelected { get => isSelected; set => SetField(ref isSelected, value); }

    /// <summary>Windows 端上传操作，用于移动端 MediaStore ID 在移动端操作的关联。</summary>
    public string? RemoteId { get => remoteId; set => SetField(ref remoteId, value); }

    /// <summary>
    /// Why the current action was chosen during scanning; shown as the action
    /// text description so the user understands e.g. "上传：需要上传 ... (kb)".
    /// </summary>
    public string ActionReason
    {
        get => actionReason;
        set
        {
            // DetailText appends the reason, so a changed reason must refresh it as well.
            if (SetField(ref actionReason, value))
            {
                OnPropertyChanged(nameof(DetailText));
            }
        }
    }

    /// <summary>列表行操作错误时间。</summary>
    public DateTime? ErrorTime { get => errorTime; set => SetField(ref errorTime, value); }

    /// <summary>操作类型对应的 Segoe MDL2 字体字符（用于列表中的图标）。</summary>
    public string ActionIcon => Action switch
    {
        SyncAction.Upload   => "⬆",
        SyncAction.Update   => "↻",
        SyncAction.Delete   => "🗑",
        SyncAction.Skip     => "✓",
        SyncAction.Conflict => "!",
        SyncAction.Syncing  => "…",
        SyncAction.Failed   => "×",
        _ => "⊖"
    };

    /// <summary>操作类型的显示文本。</summary>
    public string ActionText => Action switch
    {
        SyncAction.Upload   => StringProvider.Get("TrackStatus_PendingUpload"),
        SyncAction.Update   => StringProvider.Get("TrackStatus_PendingUpdate"),
        SyncAction.Delete   => StringProvider.Get("TrackStatus_PendingDelete"),
        SyncAction.Skip     => StringProvider.Get("TrackStatus_Synced"),
        SyncAction.Conflict => StringProvider.Get("TrackStatus_Conflict"),
        SyncAction.Syncing  => StringProvider.Get("TrackStatus_Syncing"),
        SyncAction.Failed   => StringProvider.Get("TrackStatus_Failed"),
        _ => StringProvider.Get("TrackStatus_NotCompared")
    };

    /// <summary>列表中左侧的时长文本。</summary>
    public string DurationDisplay
    {
        get
        {
            // The cast truncates fractional seconds, and negatives clamp to zero. For example,
            // 3725.9 s becomes 3725 s, and 245.5 s becomes 245 s.
            var span = TimeSpan.FromSeconds(Math.Max(0L, (long)Track.DurationSeconds));
            // Hours appear only from one hour upward. So 3725 s shows as "1:02:05" and 245 s shows
            // as "4:05".
            return span.TotalHours >= 1
                ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
                : $"{span.Minutes}:{span.Seconds:00}";
        }
    }

    /// <summary>列表中右侧的大小文本。</summary>
    public string FileSizeDisplay => Formatters.FormatSize(Track.FileSize);

    /// <summary>列表行右侧的详细文本：时长 + 大小 + 操作原因。</summary>
    public string DetailText
    {
        get
        {
            // With no reason, only duration and size are shown. Otherwise the action label and
            // reason follow, as "4:05  <size>  -  <ActionText>: <reason>".
            var detail = $"{DurationDisplay}  {FileSizeDisplay}";
            return string.IsNullOrWhiteSpace(ActionReason)
                ? detail
                : $"{detail}  -  {ActionText}: {ActionReason}";
        }
    }

    /// <summary>
    /// Uses default equality, so an equal value raises nothing. CallerMemberName fills in the
    /// calling property's name, so a call inside a setter notifies that property.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// TreeView 显示用的文件浏览节点，模拟 Windows 资源管理器，将文件和文件夹混合排列。
/// 结构为嵌套树：根节点 → 子目录（首层）→ 文件（最内层）。
/// 文件夹为空时仍显示，不因空而被删除。
/// </summary>
public sealed class SyncFileNode : INotifyPropertyChanged
{
    private bool isSelected;
    /// <summary>
    /// The leading NUL character keeps this marker name apart from ordinary file and folder names.
    /// </summary>
    private const string PlaceholderName = "\0__placeholder__";
    /// <summary>
    /// Null means no override, and DisplayName then falls back to Name.
    /// </summary>
    private string? displayName;

    public ObservableCollection<SyncFileNode> Children { get; } = new();

    /// <summary>
    /// 创建一个文件系统节点。
    /// </summary>
    /// <param name="name">文件名或目录名（不含路径）。</param>
    /// <param name="relativePath">相对于音乐库根目录的路径（使用 / 分隔）。</param>
    /// <param name="isDirectory">是否为目录。</param>
    /// <param name="track">关联的本地音轨，目录则为 null。</param>
    /// <param name="trackItem">关联的列表项（用于显示操作状态），目录则为 null。</param>
    /// <param name="depth">深度（0 = 相对于物理根目录的第一级）。</param>
    public SyncFileNode(
        string name,
        string relativePath,
        bool isDirectory,
        MusicTrack? track = null,
        TrackItem? trackItem = null,
        int depth = 0)
    {
        Name = name;
        RelativePath = relativePath;
        IsDirectory = isDirectory;
        Track = track;
        TrackItem = trackItem;
        Depth = depth;

        // Any add, remove or clear of Children refreshes HasChildren through this handler.
        Children.CollectionChanged += OnChildrenChanged;
    }

    public string Name { get; }
    public string RelativePath { get; }
    public bool IsDirectory { get; }
    public MusicTrack? Track { get; }
    public TrackItem? TrackItem { get; }
    public int Depth { get; }
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// False only when the sole child is the placeholder. A node with no children, or with real
    /// ones, counts as loaded.
    /// </summary>
    public bool AreChildrenLoaded =>
        Children.Count != 1 || Children[0].Name != PlaceholderName;

    /// <summary>
    /// Only depth-0 nodes start expanded. That covers BuildDirectoryTree's root and BuildTree's
    /// top-level entries.
    /// </summary>
    public bool StartExpanded => Depth < 1;

    /// <summary>
    /// Replaces any existing children with one placeholder. The placeholder is a non-directory node
    /// one level deeper, with an empty path.
    /// </summary>
    public void EnsurePlaceholder()
    {
        Children.Clear();
        Children.Add(new SyncFileNode(PlaceholderName, string.Empty, false, depth: Depth + 1));
    }

    public bool IsPlaceholder => Name == PlaceholderName;

    public string DisplayName
    {
        get => displayName ?? Name;
        set
        {
            if (displayName == value)
            {
                return;
            }

            displayName = value;
            // Only DisplayText is notified here, because bindings use it rather than DisplayName.
            OnPropertyChanged(nameof(DisplayText));
        }
    }

    /// <summary>
    /// A placeholder row shows no text.
    /// </summary>
    public string DisplayText => IsPlaceholder ? string.Empty : DisplayName;

    /// <summary>
    /// 返回对应文件图标的键名（IconProvider 中的 key）。
    /// 已同步 → IconSynced；待同步 → IconToSync；未比对 → IconUnchecked；
    /// 冲突 / 失败 → IconSyncErr；文件夹 → IconFolder。
    /// </summary>
    public string IconKey
    {
        get
        {
            // A placeholder keeps the folder icon, so the unloaded row does not look like an
            // unchecked file.
            if (IsPlaceholder)
            {
                return "IconFolder";
            }

            if (IsDirectory)
            {
                return "IconFolder";
            }

            // A file node with no TrackItem gives a null switch input. That case, like Unknown,
            // falls through to IconUnchecked.
            return TrackItem?.Action switch
            {
                SyncAction.Skip => "IconSynced",
                SyncAction.Upload or SyncAction.Update or SyncAction.Delete or SyncAction.Syncing
                    => "IconToSync",
                SyncAction.Conflict or SyncAction.Failed => "IconSyncErr",
                _ => "IconUnchecked",
            };
        }
    }

    private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => OnPropertyChanged(nameof(HasChildren));

    /// <summary>
    /// 从目录路径和曲目的相对路径构建只含文件夹的目录树，顶层为单一根目录节点。
    /// 传入的全部目录路径即使不含任何曲目也保留显示，避免因空而被删除。
    /// </summary>
    public static ObservableCollection<SyncFileNode> BuildDirectoryTree(
        IEnumerable<TrackItem> items,
        string? rootName = null,
        IEnumerable<string>? allDirectoryPaths = null)
    {
        // The single visible root has depth 0 and an empty relative path. Its name comes from
        // rootName or a resource string.
        var root = new SyncFileNode(rootName ?? StringProvider.Get("FileType_RootDir"), string.Empty, isDirectory: true, depth: 0);

        if (allDirectoryPaths is not null)
        {
            foreach (var rawDir in allDirectoryPaths)
            {
                // Whitespace is trimmed and empty segments dropped, so "A//B/" and " A / B " both
                // give ["A","B"].
                var parts = rawDir.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                var node = root;
                for (var i = 0; i < parts.Length; i++)
                {
                    var name = parts[i];
                    // The path is rebuilt from the trimmed segments, so each node's RelativePath
                    // is normalized, e.g. "A/B".
                    var relDir = string.Join('/', parts.Take(i + 1));

                    // Names are matched with ordinal string equality, so "Rock" and "rock" become
                    // separate sibling folders.
                    var child = node.Children.FirstOrDefault(n => n.Name == name && n.IsDirectory);
                    if (child is not null)
                    {
                        node = child;
                        continue;
                    }

                    // Depth is i + 1 because the named root itself sits at depth 0.
                    var newNode = new SyncFileNode(name, relDir, isDirectory: true, depth: i + 1);
                    node.Children.Add(newNode);
                    node = newNode;
                }
            }
        }

        foreach (var item in items)
        {
            var parts = item.Track.RelativePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A single-segment path is a file directly under the root and adds no folder, so it is
            // skipped.
            if (parts.Length <= 1)
            {
                continue;
            }

            var node = root;

            // The last segment is the file name and is excluded, so only its parent folders are
            // created.
            for (var i = 0; i < parts.Length - 1; i++)
            {
                var name = parts[i];
                var relDir = string.Join('/', parts.Take(i + 1));

                var child = node.Children.FirstOrDefault(n => n.Name == name && n.IsDirectory);
                if (child is not null)
                {
                    node = child;
                    continue;
                }

                var newNode = new SyncFileNode(name, relDir, isDirectory: true, depth: i + 1);
                node.Children.Add(newNode);
                node = newNode;
            }
        }

        // Sorts the whole tree, then returns a one-element collection holding the root.
        SortChildren(root);
        return [root];
    }

    public static ObservableCollection<SyncFileNode> BuildTree(IEnumerable<TrackItem> items)
    {
        // The hidden root is at depth -1, so the top-level entries built with i = 0 land at depth
        // 0.
        var root = new SyncFileNode("root", string.Empty, true, depth: -1);

        foreach (var item in items)
        {
            var parts = item.Track.RelativePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
            {
                continue;
            }

            var node = root;
            for (var i = 0; i < parts.Length; i++)
            {
                var isLast = i == parts.Length - 1;
                var name = parts[i];
                var relDir = string.Join('/', parts.Take(i + 1));

                // Matching also requires the same kind, so a file and a folder with the same name
                // stay separate. A repeated file path reuses the existing leaf, which keeps only
                // the first TrackItem.
                var child = node.Children.FirstOrDefault(n => n.Name == name && n.IsDirectory == !isLast);
                if (child is not null)
                {
                    node = child;
                    continue;
                }

                var newNode = new SyncFileNode(
                    name,
                    relDir,
                    !isLast,
                    isLast ? item.Track : null,
                    isLast ? item : null,
                    depth: i);

                node.Children.Add(newNode);
                node = newNode;
            }
        }

        SortChildren(root);

        // Only the root's children are returned, and the hidden root itself is discarded.
        return new ObservableCollection<SyncFileNode>(root.Children);
    }

    private static void SortChildren(SyncFileNode node)
    {
        // Sorting descending on IsDirectory puts folders before files. Names then order
        // case-insensitively in the current culture.
        var sorted = node.Children
            .OrderByDescending(child => child.IsDirectory)
            .ThenBy(child => child.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Re-adding every child raises one CollectionChanged per item, and each one re-notifies
        // HasChildren.
        node.Children.Clear();
        foreach (var child in sorted)
        {
            node.Children.Add(child);
            if (child.IsDirectory)
            {
                // Recursion goes only into directories, because file leaves have no children to
                // sort.
                SortChildren(child);
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
