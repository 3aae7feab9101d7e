/*
 * Lists the processes that hold a given file open, using the Windows Restart Manager through
 * P/Invoke. A session is started with a random key and the single path is registered. RmGetList is
 * then called twice: first to learn the count, then to fill the array. The session is always ended
 * in finally, and any failure, including running on a non-Windows platform, yields an empty list
 * rather than an exception.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace ObnoBex.Core;

/// <summary>
/// Які процеси тримають відкритий конкретний файл - через Windows Restart Manager.
/// </summary>
public static class FileLocks
{
    /// <summary>
    /// The first RmGetList call returns this when the array is too small; any other result there,
    /// or a needed count of zero, means there is nothing to report.
    /// </summary>
    const int ErrorMoreData = 234;
    /// <summary>
    /// Character capacities of the fixed-size name fields; the +1 in the struct leaves room for the
    /// terminator.
    /// </summary>
    const int CchRmMaxAppName = 255;
    const int CchRmMaxSvcName = 63;

    /// <summary>
    /// Field order and sizes must match the native layout, because the array is marshalled in and
    /// out of RmGetList.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)] public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)] public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

    [DllImport("rstrtmgr.dll")]
    static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

    /// <summary>
    /// Імена процесів, які тримають <paramref name="path"/> відкритим.
    /// Порожній список означає, що це не Windows або визначити не вдалося.
    /// </summary>
    public static IReadOnlyList<string> WhoIsLocking(string path)
    {
        var names = new List<string>();
        if (!OperatingSystem.IsWindows()) return names;

        try
        {
            var key = Guid.NewGuid().ToString("N");
            if (RmStartSession(out var session, 0, key) != 0) return names;
            try
            {
                if (RmRegisterResources(session, 1, new[] { path }, 0, null, 0, null) != 0) return names;

                var needed = 0u;
                var count = 0u;
                var reason = 0u;
                // The first call passes a null array and zero capacity just to obtain needed.
                if (RmGetList(session, out needed, ref count, null, ref reason) != ErrorMoreData || needed == 0) return names;

                var info = new RM_PROCESS_INFO[needed];
                // On input, count is the array capacity; on output, it is how many entries were
                // written, which bounds the loop.
                count = needed;
                if (RmGetList(session, out needed, ref count, info, ref reason) != 0) return names;

                for (var i = 0; i < count; i++)
                {
                    // Якщо процес ще живий, беремо справжнє ім'я процесу замість strAppName.
                    var name = info[i].strAppName;
                    try
                    {
                        using var running = Process.GetProcessById(info[i].Process.dwProcessId);
                        // ProcessName has no extension, so .exe is appended.
                        name = running.ProcessName + ".exe";
                    }
                    catch { /* процес уже завершився */ }

                    // Blank names are dropped and duplicates are compared case-insensitively, so
                    // two instances of one program give a single entry.
                    if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                        names.Add(name);
                }
            }
            finally { RmEndSession(session); }
        }
        catch { /* без Restart Manager список лишається порожнім */ }

        return names;
    }
}
