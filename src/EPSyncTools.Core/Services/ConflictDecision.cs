/*
 * Declares three conflict decisions: upload, skip when same, or ask.
 */
namespace EPSyncTools.Core.Services;

public enum ConflictDecision
{
    Upload,
    SkipSame,
    Ask
}
