/*
 * Sends every request through SendAsync, which adds a JSON body and, once logged in, the bearer
 * token, parses a success reply as JSON and turns any other status into an HttpRequestException.
 * LoginAsync stores the token that every later request carries, including the polling loop's, and
 * Stop clears it. Follow runs a background loop that asks for the comments after the last ID seen;
 * a new Follow or a Stop cancels the running loop.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PikiTTS.Models;

namespace PikiTTS.Services;

/// <summary>
/// Talks to the streaming site over HTTP with JSON. The site's address comes from the
/// environment variable PIKITTS_SITE_URL and defaults to https://piki.lol/.
/// </summary>
public sealed class PikiClient : IDisposable
{
    /// <summary>
    /// The address is read once per client. It needs a trailing slash, because a relative path like
    /// "api/login" replaces the last segment of a base address that has none.
    /// </summary>
    private readonly HttpClient http = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("PIKITTS_SITE_URL") ?? "https://piki.lol/") };
    private CancellationTokenSource? followCts;
    private string? token;

    public bool IsLoggedIn => token != null;

    /// <summary>
    /// Throws with the site's own message when it refuses the pair.
    /// </summary>
    public async Task LoginAsync(string email, string password, CancellationToken cancellationToken)
    {
        using JsonDocument reply = await SendAsync(HttpMethod.Post, "api/login", new { email, password }, cancellationToken);
        // A reply without "token" throws, and a JSON null token leaves IsLoggedIn false.
        token = reply.RootElement.GetProperty("token").GetString();
    }

    /// <summary>
    /// Polls the stream about once a second until Stop, handing on each new comment in order.
    /// Errors are reported and polling goes on.
    /// </summary>
    public void Follow(string streamId, Action<ChatComment> onComment, Action<string> onError)
    {
        followCts?.Cancel();
        // The loop keeps its own source in cts, so it still sees its own cancellation after
        // followCts points at a newer one.
        CancellationTokenSource cts = followCts = new CancellationTokenSource();
        Task.Run(async () =>
        {
            // Starting at 0 fetches every comment the stream holds; once ID 7 has been seen, the
            // next request asks for "?after=7".
            long after = 0;
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    using JsonDocument comments = await SendAsync(HttpMethod.Get, StreamPath(streamId) + "?after=" + after, null, cts.Token);
                    foreach (JsonElement comment in comments.RootElement.EnumerateArray())
                    {
                        if (cts.IsCancellationRequested) return;
                        // The cursor moves before the callback runs, so if the callback throws,
                        // that comment is reported and not sent again, and the rest of that batch
                        // comes with the next poll.
                        after = comment.GetProperty("id").GetInt64();
                        // ReceivedAt is the local time of receipt, not a time taken from the site.
                        onComment(new ChatComment(DateTimeOffset.Now, Text(comment, "user"), Text(comment, "text"), comment.GetRawText(), Text(comment, "avatarUrl")));
                    }
                    await Task.Delay(1000, cts.Token);
                }
                catch (Exception) when (cts.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    onError(ex.Message);
                    // This wait ignores the token, so a Stop during it takes up to a second to end
                    // the loop.
                    await Task.Delay(1000);
                }
            }
        });
    }

    /// <summary>
    /// Stops following and forgets the login.
    /// </summary>
    public void Stop()
    {
        // Stop does not wait for the loop to finish.
        followCts?.Cancel();
        followCts = null;
        token = null;
    }

    public async Task SendCommentAsync(string streamId, string text, CancellationToken cancellationToken)
    {
        (await SendAsync(HttpMethod.Post, StreamPath(streamId), new { text }, cancellationToken)).Dispose();
    }

    public void Dispose()
    {
        Stop();
        http.Dispose();
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(method, path);
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await http.SendAsync(request, cancellationToken);
        string json = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode) return JsonDocument.Parse(json);
        string message = (int)response.StatusCode + " " + response.ReasonPhrase;
        // The reply's "error" text is used when the reply parses and has one; otherwise the
        // message stays in a form like "404 Not Found".
        try { message = JsonDocument.Parse(json).RootElement.GetProperty("error").GetString() ?? message; } catch (Exception) { }
        throw new HttpRequestException(message);
    }

    /// <summary>
    /// The ID is escaped so that "a/b" becomes "a%2Fb" and stays one path segment.
    /// </summary>
    private static string StreamPath(string streamId) => "api/streams/" + Uri.EscapeDataString(streamId) + "/comments";

    /// <summary>
    /// A missing property or a JSON null gives an empty string.
    /// </summary>
    private static string Text(JsonElement element, string name) => element.TryGetProperty(name, out JsonElement value) ? value.GetString() ?? string.Empty : string.Empty;
}
