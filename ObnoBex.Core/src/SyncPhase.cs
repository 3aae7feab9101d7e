namespace ObnoBex.Core;

/// <summary>Фази ClientSync.SyncAsync у порядку, в якому вони звітують.</summary>
public enum SyncPhase { Check, Download, Cleanup, Done }
