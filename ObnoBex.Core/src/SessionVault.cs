/*
 * Keeps one RoyalSession in session.dat under the launcher data folder, stored as JSON and
 * encrypted with Windows DPAPI for the current user. Save writes it and Load reverses those steps,
 * returning null when no file exists. A file that fails to read, decrypt or parse is deleted
 * through Clear, and the error text is kept in LastLoadProblem.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObnoBex.Core;

[SupportedOSPlatform("windows")]
public static class SessionVault
{
    public static string FilePath => Path.Combine(LauncherPaths.LauncherData, "session.dat");
    public static string? LastLoadProblem { get; private set; }

    /// <summary>
    /// Save and Load must use the same value, or existing files fail to decrypt and Load deletes
    /// them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZenleRa.Launcher.Session.v1");

    public static RoyalSession? Load()
    {
        LastLoadProblem = null;
        try
        {
            if (!File.Exists(FilePath)) return null;
            byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<RoyalSession>(bytes, LauncherSettings.Json);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or IOException)
        {
            LastLoadProblem = $"{exception.GetType().Name}: {exception.Message}";
            Clear();
            return null;
        }
    }

    public static void Save(RoyalSession session)
    {
        Directory.CreateDirectory(LauncherPaths.LauncherData);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(session, LauncherSettings.Json);
        byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, protectedBytes);
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); } catch (IOException) { }
    }
}
