using Microsoft.Win32;

namespace EPSyncTools.Desktop.Services;

public static class FolderPicker
{
    /// <summary>
    /// Shows the system folder dialog; the chosen folder, or null when it was cancelled.
    /// </summary>
    public static string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
