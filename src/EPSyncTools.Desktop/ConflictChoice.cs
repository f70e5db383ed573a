namespace EPSyncTools.Desktop;

/// <summary>
/// What to do with a file that is already on the phone.
/// </summary>
public enum ConflictChoice
{
    Overwrite,
    Skip
}
