using System.Net.Http.Json;

namespace ObnoBex.Core;

/// <summary>Стан ігрового сервера з його <c>status.json</c>: кількість гравців і місць.</summary>
public sealed record ServerStatus(bool Online, int Players, int MaxPlayers)
{
    sealed record Answer(int Players, int MaxPlayers);

    /// <summary>Сервер, що не відповів за 5 секунд чи відповів не так, вважається вимкненим — без винятку.</summary>
    public static async Task<ServerStatus> QueryAsync(HttpClient http, string address, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            var answer = await http.GetFromJsonAsync<Answer>($"http://{address}/status.json", LauncherSettings.Json, timeout.Token);
            return answer is null ? new(false, 0, 0) : new(true, answer.Players, answer.MaxPlayers);
        }
        catch (Exception) { return new(false, 0, 0); }
    }
}
