/*
 * Talks to an OpenAI-style chat service, with DataItem sessions kept in one list shared across the
 * process. FetchItems and FetchItem first probe GET models, which throws on an HTTP error, and
 * then read from or add to the session list. SubmitItem sends the session's earlier messages plus
 * a new user turn, and records the exchange only after a reply has been parsed. The *Async members
 * forward to these methods. All requests go through Call with a Bearer key.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GlyphRendering;

/// <summary>
/// Клиент AI-чата в форме OpenAI: POST {endpoint}/chat/completions. Такие сервисы чатов не хранят,
/// поэтому сессии (DataItem) и их история — клиента, на время работы процесса.
/// </summary>
public sealed class ChatProvider : IDataFetcher
{
    /// <summary>
    /// One client shared by all instances; the five-minute timeout leaves room for slow model
    /// replies.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Shared by all instances and guarded by locking on the list itself.
    /// </summary>
    private static readonly List<DataItem> Sessions = new List<DataItem>();

    /// <summary>Сессии клиента — после проверки, что провайдер отвечает (GET {endpoint}/models).</summary>
    public async Task<List<DataItem>?> FetchItems(DataSource source, CancellationToken cancellationToken = default)
    {
        (await Call(source, HttpMethod.Get, "models", null, cancellationToken)).Dispose();
        // A copy is returned, so callers cannot change the shared list.
        lock (Sessions) return new List<DataItem>(Sessions);
    }

    /// <summary>Открывает сессию id, если она есть у клиента, иначе новую.</summary>
    public async Task<DataItem?> FetchItem(DataSource source, string? id, CancellationToken cancellationToken = default)
    {
        (await Call(source, HttpMethod.Get, "models", null, cancellationToken)).Dispose();
        lock (Sessions)
        {
            // A null or unknown id creates a new session with a fresh Guid, so the requested id is
            // not kept.
            DataItem s = Sessions.Find(x => x.Id == id);
            if (s == null) Sessions.Add(s = new DataItem { Title = $"{DateTime.Now:dd.MM.yyyy HH:mm} · {Model(source)}" });
            return s;
        }
    }

    /// <summary>Отправляет в сессию вопрос name с изображением data; ответ — choices[0].message.content.</summary>
    public async Task<string?> SubmitItem(DataSource source, DataItem? item, string? name, byte[]? data, CancellationToken cancellationToken = default)
    {
        // The content is an array holding a text part and, optionally, an image part sent as a
        // data URL.
        var content = new List<object> { new { type = "text", text = name } };
        if (data is { Length: > 0 })
            content.Add(new { type = "image_url", image_url = new { url = $"data:image/{(data[0] == 0xFF ? "jpeg" : "png")};base64,{Convert.ToBase64String(data)}" } });
        // Earlier turns go before the new one. Only their text is stored, so an image is sent with
        // its own question only.
        var messages = new List<object>(item.Messages) { new { role = "user", content } };
        string body = JsonSerializer.Serialize(new { model = Model(source), messages, temperature = source.Temperature, max_tokens = source.MaxTokens });
        using HttpResponseMessage resp = await Call(source, HttpMethod.Post, "chat/completions", body, cancellationToken);
        using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        // If choices, message or content is missing, this throws and the session history stays
        // unchanged.
        string reply = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
        // The history is appended only after a successful reply, so a failed call leaves it
        // intact.
        item.Messages.Add(new { role = "user", content = name });
        item.Messages.Add(new { role = "assistant", content = reply });
        return reply;
    }

    public Task<List<DataItem>?> ListSessionsAsync(DataSource source, CancellationToken ct) => FetchItems(source, ct);
    public Task<DataItem?> CreateSessionAsync(DataSource source, string? id, CancellationToken ct) => FetchItem(source, id, ct);
    public Task<string?> SendAsync(DataSource source, DataItem session, string prompt, byte[]? image, CancellationToken ct) => SubmitItem(source, session, prompt, image, ct);

    /// <summary>
    /// This default model is used when ModelName is null or empty.
    /// </summary>
    private static string Model(DataSource s) => string.IsNullOrEmpty(s.ModelName) ? "qwen3.5-plus" : s.ModelName;

    /// <summary>Ответ с ошибкой HTTP — исключение с кодом и сообщением сервиса (error.message).</summary>
    private static async Task<HttpResponseMessage> Call(DataSource source, HttpMethod method, string path, string? json, CancellationToken ct)
    {
        var req = new HttpRequestMessage(method, (source.Endpoint ?? "").TrimEnd('/') + "/" + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", source.ApiKey ?? "");
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        HttpResponseMessage resp = await Http.SendAsync(req, ct);
        if (resp.IsSuccessStatusCode) return resp;
        string text = await resp.Content.ReadAsStringAsync();
        resp.Dispose();
        // If the body is not JSON with error.message, the raw body text is kept for the exception
        // message.
        try { using JsonDocument d = JsonDocument.Parse(text); text = d.RootElement.GetProperty("error").GetProperty("message").GetString(); } catch { }
        throw new HttpRequestException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}: {text}");
    }
}
