/*
 * Client of the engine's authorisation server at EngineEndpoint.Url. Open trades the launcher's
 * grant for a pack key, its mark, whether the pack carries personal chunk 0, and a launch token;
 * Chunk0 fetches that personal chunk. Any answer other than 200 is a refusal by the server; no
 * answer at all is a failure to reach it.
 */
using System.Text;
using System.Text.Json;

namespace OpenFM.Cli;

public static class EngineClient
{
    public sealed class GrantException(string message, bool serverRefused) : Exception(message)
    {
        /// <summary>True when the server answered with a refusal; false when it could not be asked.</summary>
        public bool ServerRefused { get; } = serverRefused;
    }

    public sealed record OpenResult(byte[] Key, string? Mark, bool Chunk0, string? LaunchToken);

    sealed record OpenReply(string Key, string? Mark, bool Chunk0, string? LaunchToken);

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static JsonElement Post(string path, object body)
    {
        HttpResponseMessage response;
        try { response = Http.PostAsync(new Uri(new Uri(EngineEndpoint.Url!), path), new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        { throw new GrantException($"the server could not be reached ({ex.Message})", false); }
        using (response)
        {
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                throw new GrantException($"{(int)response.StatusCode} {PackChunk0.Ascii(text, 120)}".TrimEnd(), true);
            return JsonDocument.Parse(text).RootElement.Clone();
        }
    }

    public static OpenResult Open(string grant, string keyId, int keyLength)
    {
        var reply = Post("open", new { grant, keyId }).Deserialize<OpenReply>(new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new GrantException("empty reply", true);
        var key = Convert.FromBase64String(reply.Key);
        if (key.Length != keyLength) throw new GrantException($"key of {key.Length} bytes, expected {keyLength}", true);
        return new OpenResult(key, reply.Mark, reply.Chunk0, reply.LaunchToken);
    }

    /// <summary>The personal chunk 0 whose mark is <paramref name="expected"/>; empty with the reason on failure.</summary>
    public static byte[] Chunk0(string grant, string keyId, string expected, out string why)
    {
        why = "";
        try { return Convert.FromBase64String(Post("chunk0", new { grant, keyId, expected }).GetProperty("chunk").GetString() ?? ""); }
        catch (Exception ex) when (ex is GrantException or FormatException or KeyNotFoundException or InvalidOperationException)
        { why = ex.Message; return []; }
    }
}
