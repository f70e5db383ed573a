/*
 * Wraps either an audio track or a folder node as one row type for a flat sync list, filled in by
 * two static factories. FromTrackItem copies display text from the TrackItem and subscribes to its
 * PropertyChanged, so later selection and sync-action changes flow into the row and are re-raised
 * to its listeners. Folder rows are snapshots that nothing here updates after FromFolder.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using EPSyncTools.Core.Services;


namespace EPSyncTools.Core.Models;

/// <summary>
/// Элемент списка синхронизации — либо папка, либо файл.
/// Единый тип для плоского списка в HomeView.
/// </summary>
public sealed class FileListItem : INotifyPropertyChanged
{
    /// <summary>
    /// Set directly by the factory initializers, so no PropertyChanged fires while a row is built.
    /// </summary>
    private bool? isSelected;

    /// <summary>Имя файла или папки.</summary>
    public string Name { get; private init; } = string.Empty;

    /// <summary>Относительный путь.</summary>
    public string RelativePath { get; private init; } = string.Empty;

    /// <summary>True — папка, false — аудиофайл.</summary>
    public bool IsDirectory { get; private init; }

    /// <summary>Отображаемый тип ("FLAC", "MP3", "FOLDER").</summary>
    public string TypeDisplay { get; private init; } = string.Empty;

    /// <summary>Отображаемый статус ("Synced", "Changed", "").</summary>
    public string StatusDisplay { get; private set; } = string.Empty;

    public object? TypeIcon { get; set; }

    public object? StatusIcon { get; set; }

    /// <summary>Отображаемый размер ("54.5 MB", "" для папок).</summary>
    public string SizeDisplay { get; private init; } = string.Empty;

    /// <summary>Дата последнего изменения файла.</summary>
    public string DateDisplay { get; set; } = "—";

    /// <summary>Имя ресурса иконки типа.</summary>
    public string TypeIconKey { get; private init; } = string.Empty;

    /// <summary>Имя ресурса иконки статуса.</summary>
    public string StatusIconKey { get; private set; } = string.Empty;

    /// <summary>Выделение: null = неопределённое (предок частично выделен — DxTreeList Ternary).</summary>
    public bool? IsSelected
    {
        get => isSelected;
        set
        {
            // Assigning the current value, including null again, raises nothing.
            if (isSelected != value)
            {
                isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    /// <summary>Исходный TrackItem если IsDirectory = false (null для папок).</summary>
    public TrackItem? TrackItem { get; private init; }

    /// <summary>Исходный SyncFileNode если IsDirectory = true.</summary>
    public SyncFileNode? FolderNode { get; private init; }

    /// <summary>
    /// Raised for IsSelected by its setter, and for StatusIconKey and StatusDisplay by the track
    /// subscription; other setters raise nothing.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    // ── Фабричные методы ──────────────────────────────────────────────────

    /// <summary>Создаёт элемент из TrackItem (файл).</summary>
    public static FileListItem FromTrackItem(TrackItem item)
    {
        // Extension without its dot: "Music/a.flac" gives "flac" and TypeDisplay "FLAC"; a path
        // without an extension yields an empty string and falls back to the localized generic file
        // label.
        var ext = Path.GetExtension(item.Track.RelativePath)?.TrimStart('.');
        var typeName = string.IsNullOrEmpty(ext)
            ? StringProvider.Get("FileType_File")
            : ext.ToUpperInvariant();

        // The icon follows Track.Format, not the extension, so type text and icon can disagree.
        var iconKey = FileTypeIconKey(item.Track.Format);
        var self = new FileListItem
        {
            Name = Path.GetFileName(item.Track.RelativePath),
            RelativePath = item.Track.RelativePath,
            IsDirectory = false,
            TypeDisplay = typeName,
            StatusDisplay = item.ActionText,
            SizeDisplay = item.FileSizeDisplay,
            DateDisplay = FormatModifiedDate(item.Track.FilePath),
            TypeIconKey = iconKey,
            StatusIconKey = ResolveStatusKey(item.Action),
            TrackItem = item,
            isSelected = item.IsSelected
        };

        // The handler captures both objects and nothing here unsubscribes it, so the track keeps
        // this row reachable while it lives.
        item.PropertyChanged += delegate(object? _, PropertyChangedEventArgs e)
        {
            // Goes through the IsSelected setter, so the row raises its own event only on a real
            // change.
            if (e.PropertyName == nameof(TrackItem.IsSelected))
            {
                self.IsSelected = item.IsSelected;
                return;
            }
            // Recomputes the icon key and copies the new ActionText, then raises both names by
            // hand because those setters do not notify.
            if (e.PropertyName == nameof(TrackItem.Action))
            {
                self.StatusIconKey = ResolveStatusKey(item.Action);
                self.StatusDisplay = item.ActionText;
                self.PropertyChanged?.Invoke(self, new PropertyChangedEventArgs(nameof(StatusIconKey)));
                self.PropertyChanged?.Invoke(self, new PropertyChangedEventArgs(nameof(StatusDisplay)));
            }
        };

        return self;
    }

    /// <summary>Возвращает ключ ресурса иконки для типа аудио.</summary>
    private static string FileTypeIconKey(string format) => (format?.ToLowerInvariant()) switch
    {
        "aac" or "acc" => "IconFileTypeAcc",
        "ape" => "IconFileTypeApe",
        "flac" => "IconFileTypeFlac",
        "m4a" => "IconFileTypeM4a",
        "mp3" => "IconFileTypeMp3",
        "ogg" => "IconFileTypeOgg",
        "wav" => "IconFileTypeWav",
        "wma" => "IconFileTypeWma",
        "xml" => "IconXmlFile",
        _ => "IconFileTypeUnknown"
    };

    /// <summary>
    /// Skip counts as synced, pending uploads, updates, deletes and in-progress sync as to-sync,
    /// Conflict and Failed as errors, anything else as unchecked.
    /// </summary>
    private static string ResolveStatusKey(SyncAction action) => action switch
    {
        SyncAction.Skip => "IconSynced",
        SyncAction.Upload or SyncAction.Update or SyncAction.Delete or SyncAction.Syncing => "IconToSync",
        SyncAction.Conflict or SyncAction.Failed => "IconSyncErr",
        _ => "IconUnchecked"
    };

    /// <summary>Создаёт элемент из SyncFileNode (папка).</summary>
    public static FileListItem FromFolder(SyncFileNode folder, bool? isSelected = null) => new()
    {
        Name = folder.Name,
        RelativePath = folder.RelativePath,
        IsDirectory = true,
        TypeDisplay = StringProvider.Get("FileType_Folder"),
        StatusDisplay = "",
        SizeDisplay = "",
        TypeIconKey = "IconFolder",
        StatusIconKey = "",
        FolderNode = folder,
        isSelected = isSelected
    };

    /// <summary>
    /// Uses the local last-write time with an invariant pattern, so the text does not depend on the
    /// current culture.
    /// </summary>
    private static string FormatModifiedDate(string filePath)
    {
        // Exceptions from FileInfo, such as an empty or invalid path, are swallowed, leaving the
        // same dash a missing file gets.
        try
        {
            var fi = new FileInfo(filePath);
            if (fi.Exists)
                return fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
        catch { }
        return "—";
    }

}
