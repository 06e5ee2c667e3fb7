using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Astrid.Tray;

/// <summary>What the server made of a quick reply sent from here.</summary>
internal sealed record QuickReplyResult(bool Handled, string? Send, string? Ack, string? Open, int? Minutes);

/// <summary>What an upload came back with. TryLater marks a transient failure (network, server trouble),
/// where the file stays queued and the caller stops until the next pass; without it the file is given up on.</summary>
internal sealed record UploadOutcome(bool Accepted, string? Error, bool TryLater = false);

/// <summary>
/// Three clients with different timeouts share one RefusalWatch handler, so a 401 from any of them
/// raises Refused.
/// </summary>
internal sealed class ApiClient : IDisposable
{
    // The token travels as a Bearer header on every call.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public const string Product = "Astrid.Tray/1.0";
    private const string UserAgent = Product + " (Windows)";

    private readonly HttpClient _http;
    private readonly HttpClient _uploads;
    private readonly HttpClient _stream;
    private readonly RefusalWatch _watch = new();

    public ApiClient(TrayConfig config)
    {
        var server = new Uri(config.ServerUrl.TrimEnd('/') + "/");
        // 30 s for ordinary calls, five minutes for uploads, and no limit for the event stream.
        _http = Client(server, TimeSpan.FromSeconds(30), config.AccessToken);
        _uploads = Client(server, TimeSpan.FromMinutes(5), config.AccessToken);
        _stream = Client(server, Timeout.InfiniteTimeSpan, config.AccessToken);
    }

    private HttpClient Client(Uri server, TimeSpan timeout, string token)
    {
        // The handler is shared, so disposing one client must not dispose it under the other two;
        // Dispose releases it last.
        var client = new HttpClient(_watch, disposeHandler: false)
        {
            BaseAddress = server,
            Timeout = timeout,
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    /// <summary>Fires when a call comes back 401, with what the server says about it. That catches a disabled
    /// account, a changed password or a removed device without anyone reloading the page.</summary>
    public event Action<Refusal>? Refused
    {
        add => _watch.Refused += value;
        remove => _watch.Refused -= value;
    }

    /// <summary>Sends the sign-in code. The returned string is the refusal to show, or null when the code is on
    /// its way.</summary>
    public static async Task<string?> RequestCodeAsync(string serverUrl, string email)
    {
        var (response, refusal) = await SignInCallAsync(serverUrl, "api/auth/request-code", new { email });
        // A using over a null response does nothing, so the refusal path needs no check.
        using (response) return refusal;
    }

    /// <summary>Exchanges the code for a permanent token, or returns the refusal to show.</summary>
    public static async Task<(string? Token, string? Error)> VerifyCodeAsync(string serverUrl, string email, string code)
    {
        var (response, refusal) = await SignInCallAsync(serverUrl, "api/auth/verify", new { email, code });
        using (response)
        {
            if (response is null) return (null, refusal);
            var result = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            // A success without a "token" property throws here rather than returning a refusal.
            return (result.GetProperty("token").GetString(), null);
        }
    }

    /// <summary>The two sign-in calls refuse the same way, so one ladder reads them.</summary>
    private static async Task<(HttpResponseMessage?, string?)> SignInCallAsync(string serverUrl, string path, object body)
    {
        // This client has no token and bypasses RefusalWatch, so a wrong code answered 401 never
        // raises Refused.
        using var http = new HttpClient
        {
            BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);

        try
        {
            var response = await http.PostAsJsonAsync(path, body);
            // On success the response goes back undisposed and the caller owns it.
            if (response.IsSuccessStatusCode) return (response, null);

            using (response)
            {
                string? error = null;
                try
                {
                    var result = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
                    // TryGetProperty throws on anything but an object, so a bare string or array
                    // body falls through to the status message.
                    error = result.ValueKind == JsonValueKind.Object && result.TryGetProperty("error", out var e)
                        ? e.GetString() : null;
                }
                catch (JsonException) { }
                // Without an "error" field the status code is shown, as in "The server answered
                // 429."
                return (null, error ?? Strings.T("The server answered {0}.", (int)response.StatusCode));
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException also covers the 30 s timeout running out.
            return (null, Strings.T("Couldn't reach the server at that address."));
        }
    }

    /// <summary>POST /api/documents with the bytes in a multipart; relativePath is the part kept under its
    /// own folder name, null for a loose file.</summary>
    public async Task<UploadOutcome> UploadDocumentAsync(string path, string source, string? relativePath)
    {
        // FileShare.Read lets other readers keep the file open while it uploads.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var form = new MultipartFormDataContent
        {
            { new StreamContent(file), "file", Path.GetFileName(path) },
            { new StringContent(source), "source" }
        };
        // The "path" part is sent only for files kept under a folder.
        if (relativePath != null) form.Add(new StringContent(relativePath), "path");

        using var response = await _uploads.PostAsync("api/documents", form);

        // A 5xx is the server being broken rather than the file being unreadable, so the caller tries again;
        // and so is a 401, since the file itself is fine.
        if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.Unauthorized)
            return new UploadOutcome(false, Strings.T("The server answered {0}.", (int)response.StatusCode), TryLater: true);

        // A refusal may come from a proxy on the way, with a page rather than JSON.
        JsonElement json = default;
        try { json = await response.Content.ReadFromJsonAsync<JsonElement>(Json); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { }
        if (!response.IsSuccessStatusCode)
        {
            // When parsing failed, json stays default (Undefined), so the status message is used.
            return new UploadOutcome(false, json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var e)
                ? e.GetString()
                : Strings.T("The server answered {0}.", (int)response.StatusCode));
        }

        // One file goes up per call, so only the first entry of "documents" is read; an empty
        // array throws.
        var document = json.GetProperty("documents")[0];
        // "rejected" means the server can't use the file, so TryLater stays false and it is given
        // up on.
        return document.GetProperty("status").GetString() == "rejected"
            ? new UploadOutcome(false, document.TryGetProperty("error", out var reason) ? reason.GetString() : Strings.T("Astrid can't read that file."))
            : new UploadOutcome(true, null);
    }

    /// <summary>The user's chosen app language, or null when they've chosen none.</summary>
    public async Task<string?> LanguageAsync()
    {
        var result = await _http.GetFromJsonAsync<JsonElement>("api/me");
        // The ValueKind check turns a JSON null language into null instead of throwing.
        return result.TryGetProperty("language", out var language) && language.ValueKind == JsonValueKind.String
            ? language.GetString()
            : null;
    }

    /// <summary>The user behind this token: their id, and whether the server agrees they own the house.</summary>
    public async Task<(long Id, bool IsOwner)> WhoAmIAsync()
    {
        var result = await _http.GetFromJsonAsync<JsonElement>("api/me");
        var user = result.GetProperty("user");
        // A body without "user", "id" or "isOwner" throws rather than guessing.
        return (user.GetProperty("id").GetInt64(), user.GetProperty("isOwner").GetBoolean());
    }

    /// <summary>Touches the one endpoint the app uses, to tell a good connection from a bad token.
    /// Returns null when both are fine, otherwise the words to show.</summary>
    public async Task<string?> CheckAsync()
    {
        try
        {
            var response = await _http.GetAsync("api/me");
            if (response.IsSuccessStatusCode) return null;
            // Because this goes through RefusalWatch, a 401 here also raises Refused.
            return response.StatusCode == HttpStatusCode.Unauthorized
                ? Strings.T("The server didn't accept that token.")
                : Strings.T("The server answered {0}.", (int)response.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return Strings.T("Couldn't reach the server at that address.");
        }
    }

    /// <summary>The live event stream. No read timeout on that client, the connection lives for days.</summary>
    public Task<HttpResponseMessage> OpenEventsAsync(CancellationToken cancel) =>
        _stream.GetAsync("api/events?client=tray", HttpCompletionOption.ResponseHeadersRead, cancel);

    /// <summary>Tells the server this install has gone, so the next visit in the browser asks for the code
    /// instead of taking the old sign-in back. Best effort and tight on the clock: signing out has to be
    /// quick, so nothing waits on the answer for longer than a few seconds.</summary>
    public async Task SignOutAsync()
    {
        using var bound = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The five-second token cuts this call off well before the client's 30 s timeout.
        using var response = await _http.PostAsync("api/auth/sign-out", content: null, bound.Token);
    }

    public async Task<QuickReplyResult?> ReplyAsync(long messageId, int index)
    {
        var response = await _http.PostAsJsonAsync($"api/messages/{messageId}/reply", new { index, via = "tray" });
        // Any non-success status yields null rather than a result.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<QuickReplyResult>(Json)
            : null;
    }

    /// <summary>how is "toast" or "popup", so the log can count which path actually delivers.</summary>
    public Task MarkSeenAsync(long messageId, string how) =>
        _http.PostAsJsonAsync("api/nudges/seen", new { messageId, how });

    /// <summary>Tells the server how idle this machine is and whether it is locked.</summary>
    public Task ReportPresenceAsync(int idleSeconds, bool locked) =>
        _http.PostAsJsonAsync("api/desktop/presence", new { idleSeconds, locked });

    /// <summary>How many nudges have arrived that nothing here has been shown for yet.</summary>
    public async Task<int> UnseenCountAsync()
    {
        var result = await _http.GetFromJsonAsync<JsonElement>("api/nudges/unseen");
        // Anything other than an array counts as nothing unseen.
        return result.ValueKind == JsonValueKind.Array ? result.GetArrayLength() : 0;
    }

    public async Task<string?> TodaySummaryAsync()
    {
        var result = await _http.GetFromJsonAsync<JsonElement>("api/today");
        double water = result.GetProperty("waterMl").GetDouble();
        // waterGoalMl must be present, but it may be null, in which case the goal is left out.
        var goal = result.GetProperty("waterGoalMl");
        // Grouped and rounded under the invariant culture, so 1234.6 shows as "1,235" whatever the
        // machine's locale.
        string Ml(double ml) => ml.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
        return goal.ValueKind == JsonValueKind.Number
            ? Strings.T("Water {0} / {1} ml", Ml(water), Ml(goal.GetDouble()))
            : Strings.T("Water {0} ml", Ml(water));
    }

    public void Dispose()
    {
        // The clients go before the handler they share.
        _http.Dispose();
        _uploads.Dispose();
        _stream.Dispose();
        _watch.Dispose();
    }

    /// <summary>Sits in the API client's pipeline and reports a refused sign-in: every call goes through it,
    /// so nothing else has to know.</summary>
    private sealed class RefusalWatch : DelegatingHandler
    {
        /// <summary>
        /// The inner HttpClientHandler is disposed along with this handler.
        /// </summary>
        public RefusalWatch() : base(new HttpClientHandler()) { }

        public event Action<Refusal>? Refused;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only to tell the two refusals apart.
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // Handlers run on whatever thread the call completes on, before the caller sees
                // the response. Any body containing "locked" in quotes counts as Locked, and
                // anything else counts as SignedOut.
                Refused?.Invoke(body.Contains("\"locked\"", StringComparison.Ordinal) ? Refusal.Locked : Refusal.SignedOut);
            }
            return response;
        }
    }
}
