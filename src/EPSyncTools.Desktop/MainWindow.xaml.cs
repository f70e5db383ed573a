/*
 * Code-behind that binds a MainViewModel and forwards to it the control events it cannot observe
 * itself: tree expansion and selection, list checkboxes, double-clicks, language and
 * recent-connection changes. When the active workspace's current directory changes, it finds the
 * matching node, expands each ancestor's TreeViewItem from the root down, and selects the target
 * in a later dispatcher pass once the containers exist. The recent-connection combo is kept on its
 * first entry, with a reentrancy flag so that this programmatic reselection does not start another
 * connection. The view model is initialized on Loaded, and its settings are saved and it is
 * disposed on Closed.
 */
using EPSyncTools.Core.Models;
using EPSyncTools.Desktop.Services;
using EPSyncTools.Desktop.ViewModels;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace EPSyncTools.Desktop;

public partial class MainWindow : Window
{
    private readonly MainViewModel viewModel = new();
    /// <summary>
    /// Set while SnapRecentToLatest changes SelectedIndex, so the SelectionChanged that this raises
    /// is ignored instead of reconnecting.
    /// </summary>
    private bool suppressRecentSelect;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = viewModel;
        // Preselects the entry whose Tag equals the current culture name; if this raises
        // Language_SelectionChanged, that handler returns early because the code already matches.
        var current = LocalizationService.Instance.CurrentCulture.Name;
        foreach (var item in LanguageSelector.Items)
        {
            if (item is ComboBoxItem candidate && candidate.Tag as string == current)
            {
                LanguageSelector.SelectedItem = item;
                break;
            }
        }
        viewModel.RecentConnections.CollectionChanged += (_, _) => SnapRecentToLatest();
        viewModel.Itunes.CurrentDirectoryChanged += () => OnWorkspaceDirectoryChanged(viewModel.Itunes);
        viewModel.Music.CurrentDirectoryChanged += () => OnWorkspaceDirectoryChanged(viewModel.Music);
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
        // Registered on the tree itself, so Expanded events bubbling up from every TreeViewItem,
        // including nested containers generated later, reach one handler.
        DirectoryTree.AddHandler(
            TreeViewItem.ExpandedEvent,
            new RoutedEventHandler(TreeViewItem_Expanded));
    }

    private void OnWorkspaceDirectoryChanged(WorkspaceViewModel ws)
    {
        // Only the workspace currently shown drives the shared DirectoryTree, and an empty tree
        // has nothing to expand.
        if (viewModel.ActiveWorkspace != ws)
        {
            return;
        }

        if (ws.Tree.Count == 0)
        {
            return;
        }

        SyncDirectoryTree(ws);
    }

    /// <summary>
    /// 加载后展开树到 SelectedRelativePath（修复异步加载竞态）
    /// </summary>
    private void SyncDirectoryTree(WorkspaceViewModel ws)
    {
        // The chain runs from the root to the target inclusive; for a selected path "a/b" under
        // root node "a" it is [a, b], and every entry except the last is expanded.
        var target = FindNodeByPath(ws.Tree, ws.SelectedRelativePath);
        if (target == null)
        {
            return;
        }

        var chain = new List<SyncFileNode>();
        if (!CollectNodeChain(ws.Tree, target, chain))
        {
            return;
        }

        // Deferred so the dispatcher processes pending work, such as container generation for
        // newly bound nodes, before the containers are walked.
        Dispatcher.BeginInvoke(() =>
        {
            ItemsControl host = DirectoryTree;
            foreach (var node in chain)
            {
                if (node == target)
                {
                    break;
                }

                // Ancestors whose children are not loaded yet are loaded first, so the next level
                // has items to generate containers for.
                if (!node.AreChildrenLoaded)
                {
                    ws.ExpandNode(node);
                }

                var item = FindTreeContainer(host, node);
                if (item == null)
                {
                    // A container that has not been generated yet ends the walk; the second pass
                    // then falls back to searching from the tree root.
                    break;
                }

                // Leaves and placeholder nodes are not expanded.
                if (!item.IsExpanded && node.HasChildren && !node.IsPlaceholder)
                {
                    item.IsExpanded = true;
                }

                host = item;
            }

            // 子容器延迟生成后再选中底部节点
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                var targetItem = FindTreeContainer(host, target) ?? FindTreeContainer(DirectoryTree, target);
                if (targetItem == null)
                {
                    return;
                }

                targetItem.IsSelected = true;
                targetItem.BringIntoView();
            });
        });
    }

    private static SyncFileNode? FindNodeByPath(
        IEnumerable<SyncFileNode> nodes,
        string relativePath)
    {
        foreach (var node in nodes)
        {
            // Pre-order depth-first search over children that are already loaded; the first node
            // whose RelativePath is exactly equal wins.
            if (node.RelativePath == relativePath)
            {
                return node;
            }

            if (node.Children.Count > 0)
            {
                var found = FindNodeByPath(node.Children, relativePath);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    private static bool CollectNodeChain(
        IEnumerable<SyncFileNode> nodes,
        SyncFileNode target,
        List<SyncFileNode> chain)
    {
        // Backtracking walk: each node is pushed and then popped again if neither it nor its
        // subtree is the target, so on success the chain holds exactly the root-to-target path.
        foreach (var node in nodes)
        {
            chain.Add(node);
            if (node == target)
            {
                return true;
            }

            if (node.Children.Count > 0 && CollectNodeChain(node.Children, target, chain))
            {
                return true;
            }

            chain.RemoveAt(chain.Count - 1);
        }

        return false;
    }

    private static TreeViewItem? FindTreeContainer(ItemsControl host, object item)
    {
        // ContainerFromItem only resolves direct children of host, so otherwise the search
        // recurses into each generated child container; ungenerated branches are skipped and the
        // result can be null.
        if (host.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem direct)
        {
            return direct;
        }

        foreach (var child in host.ItemContainerGenerator.Items)
        {
            if (host.ItemContainerGenerator.ContainerFromItem(child) is TreeViewItem parent)
            {
                var found = FindTreeContainer(parent, item);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageSelector.SelectedItem is ComboBoxItem item && item.Tag is string code)
        {
            // Reselecting the current language does nothing; otherwise the culture is switched,
            // the view model's texts are refreshed, and the choice is persisted.
            if (string.Equals(LocalizationService.Instance.CurrentCulture.Name, code, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            LocalizationService.SetLanguage(code);
            viewModel.ApplyLanguage();
            viewModel.PersistSettings();
        }
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Because the handler is async void, an exception from InitializeAsync surfaces on the
        // dispatcher and reaches App's unhandled-exception handler.
        await viewModel.InitializeAsync();
    }

    private async void RecentConnection_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (suppressRecentSelect)
        {
            return;
        }

        if (sender is ComboBox combo && combo.SelectedItem is string entry)
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                return;
            }

            // The finally block snaps the combo back to the newest entry even when connecting
            // throws.
            try
            {
                // 每次都连接：即便用户切回首项，快照同步后仍可重新激活
                await viewModel.UseRecentConnectionAsync(entry);
            }
            finally
            {
                SnapRecentToLatest();
            }
        }
    }

    // 历史列表保持最新在前；成功可能只改顺序，这里把首项（即最新）定位回来
    private void SnapRecentToLatest()
    {
        if (suppressRecentSelect)
        {
            return;
        }

        suppressRecentSelect = true;
        try
        {
            // Index -1 clears the selection when the history is empty.
            RecentConnectionCombo.SelectedIndex = RecentConnectionCombo.Items.Count > 0 ? 0 : -1;
        }
        finally
        {
            suppressRecentSelect = false;
        }
    }

    private void DirectoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        viewModel.ActiveWorkspace.SelectDirectory(e.NewValue as SyncFileNode);
    }

    private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
    {
        // 必须用点击事件的原始树项节点，而非 WPF 路由时的 sender
        if (e.OriginalSource is TreeViewItem item
            && item.DataContext is SyncFileNode node)
        {
            // Children are loaded only once the workspace has a folder path.
            var ws = viewModel.ActiveWorkspace;
            if (!string.IsNullOrWhiteSpace(ws.FolderPath))
            {
                ws.ExpandNode(node);
            }
        }
    }

    private void FileListCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox && checkBox.DataContext is FileListItem item)
        {
            var ws = viewModel.ActiveWorkspace;
            if (item.IsDirectory && item.FolderNode != null)
            {
                // A null check state counts as unchecked and is written back, so the box does not
                // stay indeterminate.
                var isChecked = checkBox.IsChecked ?? false;
                checkBox.IsChecked = isChecked;
                ws.ToggleFolderSelection(item.FolderNode, isChecked);
            }
            else if (item.TrackItem != null)
            {
                item.TrackItem.IsSelected = checkBox.IsChecked ?? false;
            }

            // Raised for both folders and tracks once their selection state has changed.
            ws.NotifySelectionChanged();
        }
    }

    private void HeaderSelectAll_Click(object sender, RoutedEventArgs e)
    {
        viewModel.ActiveWorkspace.ToggleSelectAll();
    }

    private void FileListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is ListBox listBox
            && listBox.SelectedItem is FileListItem { IsDirectory: true } item
            && item.FolderNode != null)
        {
            // Double-clicking a folder row opens it the same way as selecting it in the tree.
            viewModel.ActiveWorkspace.SelectDirectory(item.FolderNode);
        }
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        // Settings are saved before Dispose so that the view model is still usable while saving.
        viewModel.SaveSettingsOnExit();
        viewModel.Dispose();
    }
}
