using System;

namespace EPSyncTools.Core.Services;

/// <summary>
/// Provides localized strings for the Core library and the apps.
/// Apps register their String.Get() implementation via Initialize().
/// Without a registered getter the key itself is returned.
/// </summary>
public static class StringProvider
{
    /// <summary>
    /// Null until Initialize runs, so Get falls back to the key; a later Initialize call replaces
    /// the getter.
    /// </summary>
    private static Func<string, string>? _getString;

    /// <summary>
    /// Initialize the string provider with a getter function.
    /// </summary>
    public static void Initialize(Func<string, string> getString)
    {
        _getString = getString;
    }

    /// <summary>
    /// Get a localized string by key.
    /// Falls back to returning the key itself if not initialized.
    /// </summary>
    public static string Get(string key)
    {
        return _getString?.Invoke(key) ?? key;
    }

    /// <summary>
    /// Get a localized string with format arguments.
    /// </summary>
    public static string Get(string key, params object[] args)
    {
        var format = Get(key);
        // With no arguments the text is returned unformatted, so literal braces in it are never
        // parsed as placeholders.
        return args.Length > 0 ? string.Format(format, args) : format;
    }
}
