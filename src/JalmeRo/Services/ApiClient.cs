/*
 * Wraps the cloud account HTTP API with one shared HttpClient, which has a fixed base address, a
 * 30-second timeout and TLS 1.2 or 1.3 only. LoginAsync posts credentials and maps the JSON reply
 * into an AuthResponse, including SFTP credentials and the list of spaces. GetSpacesAsync and
 * GetQuotaAsync send a caller-supplied token as a Bearer header. The private parsers are shared by
 * login and the space list, so a missing field gets the same default in both paths.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using JalmeRo.Models;

namespace JalmeRo.Services;

public sealed class ApiClient
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public ApiClient(string baseUrl)
    {
        // Only TLS 1.2 and 1.3 are offered, so a server that supports only older protocols fails
        // during the handshake.
        var handler = new HttpClientHandler
        {
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
        };
        // The API paths below start with "/", so they resolve from the host root and replace any
        // path in baseUrl. A request that runs past 30 seconds is cancelled with an exception.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public async Task<AuthResponse> LoginAsync(string email, string password)
    {
        // The anonymous object serializes as {"email":...,"password":...}. The status code is not
        // checked first, so error replies go through the same JSON check below.
        var resp = await _http.PostAsJsonAsync("/api/v1/cloud/auth",
            new { email, password });
        // Trimming lets a reply with leading whitespace still pass the '{' test.
        var body = (await resp.Content.ReadAsStringAsync()).Trim();

        // Robuste Pruefung: nur JSON parsen, wenn die Antwort wirklich JSON ist.
        if (body.Length == 0 || body[0] != '{')
        {
            // The snippet is capped at 120 characters. A 500-character HTML error page shows only
            // its first 120 characters, and an empty body gives an empty snippet.
            return new AuthResponse
            {
                Success = false,
                Message = $"Server-Fehler (HTTP {(int)resp.StatusCode}). " +
                          $"Antwort beginnt nicht mit JSON: {body[..Math.Min(120, body.Length)]}"
            };
        }

        // A body that starts with '{' but is malformed makes Parse throw, and that exception
        // reaches the caller.
        using var parsed = JsonDocument.Parse(body);
        // Every field is optional: a missing success gives false, missing strings give null and
        // missing numbers give 0. A field that is present with the wrong JSON type, such as
        // "success": "true", makes GetBoolean or GetInt32 throw.
        var result = new AuthResponse
        {
            Success = parsed.RootElement.TryGetProperty("success", out var suc) && suc.GetBoolean(),
            Message = parsed.RootElement.TryGetProperty("message", out var msg) ? msg.GetString() : null,
            Token = parsed.RootElement.TryGetProperty("token", out var tok) ? tok.GetString() : null,
            AccountId = parsed.RootElement.TryGetProperty("account_id", out var aid) ? aid.GetString() : null,
            DiskGb = parsed.RootElement.TryGetProperty("disk_gb", out var dk) ? dk.GetInt32() : 0,
            UsedMb = parsed.RootElement.TryGetProperty("used_mb", out var um) ? um.GetInt32() : 0,
        };

        // SFTP-Zugangsdaten (fuer den verbundenen Speicher)
        if (parsed.RootElement.TryGetProperty("sftp", out var sf))
            result.Sftp = ParseSftp(sf);

        // Alle Cloud-Speicher des Kontos.
        if (parsed.RootElement.TryGetProperty("spaces", out var sp) && sp.ValueKind == JsonValueKind.Array)
            result.Spaces = ParseSpaces(sp);

        return result;
    }

    /// <summary>Laedt die aktuelle Liste aller Cloud-Speicher neu.</summary>
    public async Task<List<CloudSpace>> GetSpacesAsync(string token)
    {
        // Any failure, whether a network error, a non-success status or bad JSON, yields an empty
        // list. Callers cannot tell an error apart from an account with no spaces.
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "/api/v1/cloud/spaces");
            // The token is set on each request rather than on the shared client, because each call
            // passes its own token.
            req.Headers.Add("Authorization", $"Bearer {token}");
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return new List<CloudSpace>();
            using var parsed = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            return parsed.RootElement.TryGetProperty("spaces", out var sp) && sp.ValueKind == JsonValueKind.Array
                ? ParseSpaces(sp) : new List<CloudSpace>();
        }
        catch { return new List<CloudSpace>(); }
    }

    /// <summary>
    /// A non-success status returns (0, 0), but network and JSON errors are not caught here. An
    /// accountId of "a b" becomes "?account_id=a%20b".
    /// </summary>
    public async Task<(int diskGb, int usedMb)> GetQuotaAsync(string token, string? accountId = null)
    {
        var url = "/api/v1/cloud/quota" + (string.IsNullOrEmpty(accountId) ? "" : "?account_id=" + Uri.EscapeDataString(accountId!));
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Add("Authorization", $"Bearer {token}");
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return (0, 0);
        using var parsed = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        int diskGb = parsed.RootElement.TryGetProperty("disk_gb", out var d) ? d.GetInt32() : 0;
        int usedMb = parsed.RootElement.TryGetProperty("used_mb", out var u) ? u.GetInt32() : 0;
        return (diskGb, usedMb);
    }

    // ---- Hilfsfunktionen fuer das Parsen der JSON-Zugangsdaten -----------

    private static SftpCreds ParseSftp(JsonElement sf) => new()
    {
        Host = sf.TryGetProperty("host", out var h) ? h.GetString() ?? "" : "",
        Port = sf.TryGetProperty("port", out var pt) ? pt.GetInt32() : 2022,
        Username = sf.TryGetProperty("username", out var u) ? u.GetString() ?? "" : "",
        Password = sf.TryGetProperty("password", out var pw) ? pw.GetString() ?? "" : "",
    };

    /// <summary>
    /// EnumerateArray throws on a non-array, which is why both callers check ValueKind first. A
    /// space without "sftp" gets empty SftpCreds. With "sftp" present but no port, ParseSftp uses
    /// 2022.
    /// </summary>
    private static List<CloudSpace> ParseSpaces(JsonElement arr)
    {
        var list = new List<CloudSpace>();
        foreach (var el in arr.EnumerateArray())
        {
            // A missing or null name falls back to "Cloud-Speicher", and a missing id becomes "".
            list.Add(new CloudSpace
            {
                Id = el.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "",
                Name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "Cloud-Speicher" : "Cloud-Speicher",
                DiskGb = el.TryGetProperty("disk_gb", out var dk) ? dk.GetInt32() : 0,
                UsedMb = el.TryGetProperty("used_mb", out var um) ? um.GetInt32() : 0,
                Sftp = el.TryGetProperty("sftp", out var sf) ? ParseSftp(sf) : new SftpCreds(),
            });
        }
        return list;
    }
}
