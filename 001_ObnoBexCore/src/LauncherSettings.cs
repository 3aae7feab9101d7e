using System.Text.Json;

namespace ObnoBex.Core;

public sealed class LauncherSettings
{
    /// <summary>Спільні параметри JSON: state.json, session.dat, маніфест.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
