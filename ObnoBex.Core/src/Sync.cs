/*
 * Data types for a sync run: progress snapshots, final totals, and an exception carrying a message
 * plus an optional inner cause.
 */
namespace ObnoBex.Core;

public sealed record SyncProgress(
    SyncPhase Phase,
    long BytesDone,
    long BytesTotal,
    int FilesDone,
    int FilesTotal,
    string Current = "");

public sealed record SyncResult(string Version, int FilesChecked, int FilesDownloaded, long BytesDownloaded, int FilesRemoved);

public sealed class SyncException(string message, Exception? inner = null) : Exception(message, inner);
