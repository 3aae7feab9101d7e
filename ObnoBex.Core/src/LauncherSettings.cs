using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObnoBex.Core;

/// <summary>
/// Налаштування збірки: вбудований launcher.default.json, поверх якого лягає launcher.json з
/// папки лаунчера. Порожня адреса маніфесту означає розробницьку збірку без маніфесту.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>Спільні параметри JSON: state.json, session.dat, маніфест.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string ServerAddress { get; set; } = "";
    public string AuthUrl { get; set; } = "";
    public string ManifestUrl { get; set; } = "";
    public string ManifestFallbackUrl { get; set; } = "";
    public string AssetsManifestUrl { get; set; } = "";
    public string AssetsManifestFallbackUrl { get; set; } = "";
    public string ManifestPublicKey { get; set; } = "";
    /// <summary>Папки клієнта і автопаку до встановлення; відносні — від папки даних лаунчера.</summary>
    public string ClientDirectory { get; set; } = "client";
    public string AssetsDirectory { get; set; } = "assets";
    /// <summary>Стрічка новин; порожня — <c>api/news</c> на сайті.</summary>
    public string NewsUrl { get; set; } = "";
    public Dictionary<string, string> Links { get; set; } = [];

    /// <summary>Корінь встановлення, коли лаунчер встановлено; задає LauncherController.</summary>
    public string? InstallRoot { get; set; }

    public Uri AuthBaseUri => new(AuthUrl.EndsWith('/') ? AuthUrl : AuthUrl + "/");

    public string ResolvedClientDirectory => string.IsNullOrEmpty(InstallRoot) ? Local(ClientDirectory) : Installer.ClientDir(InstallRoot);

    public string ResolvedAssetsDirectory => string.IsNullOrEmpty(InstallRoot) ? Local(AssetsDirectory) : Installer.AssetsDir(InstallRoot);

    public string ResolvedNewsUrl => NewsUrl.Length > 0 ? NewsUrl : new Uri(AuthBaseUri, "api/news").AbsoluteUri;

    /// <summary>Адреса посилання, або null, коли її немає чи вона не http(s).</summary>
    public string? GetLink(string key) =>
        Links.TryGetValue(key, out var url) && Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri.AbsoluteUri : null;

    static string Local(string path) =>
        Path.GetFullPath(Path.Combine(LauncherPaths.LauncherData, Environment.ExpandEnvironmentVariables(path)));

    /// <summary>Значення з <paramref name="overridePath"/> замінюють типові; чого там немає, лишається типовим.</summary>
    public static LauncherSettings LoadLayered(string defaultsJson, string overridePath)
    {
        var merged = JsonNode.Parse(defaultsJson)!.AsObject();
        try
        {
            if (File.Exists(overridePath) && JsonNode.Parse(File.ReadAllText(overridePath)) is JsonObject over)
                Merge(merged, over);
        }
        catch (Exception e) when (e is IOException or JsonException) { }
        return merged.Deserialize<LauncherSettings>(Json)!;
    }

    static void Merge(JsonObject target, JsonObject over)
    {
        foreach (var (key, value) in over.ToList())
        {
            if (value is JsonObject child && target[key] is JsonObject existing) Merge(existing, child);
            else target[key] = value?.DeepClone();
        }
    }
}
