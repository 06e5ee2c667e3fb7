using System.Text.Json;

namespace Astrid.Tray;

/// <summary>The connection never gives up, it just waits longer between tries (2, 4, ... up to a minute):
/// the server being restarted or the laptop coming off sleep is the normal case, not an error. Events
/// surface as JSON arriving and as the connection dropping and coming back.
///
/// Reconnect() closes the open connection without taking the loop down with it, for when the network is
/// back and nobody should be waiting out whatever delay the last failed attempt had reached.</summary>
internal sealed class EventStream : IDisposable
{
    private readonly ApiClient _api;
    private readonly Control _ui;

    private readonly CancellationTokenSource _stop;
    /// <summary>
    /// Volatile because Reconnect reads it from another thread while the loop replaces it on each
    /// attempt.
    /// </summary>
    private volatile CancellationTokenSource? _connection;

    public EventStream(ApiClient api, Control ui) { _api = api; _ui = ui; _stop = new CancellationTokenSource(); }

    /// <summary>Raised on the UI thread: event name, and the event's JSON payload.</summary>
    public event Action<string, JsonElement>? Received;

    /// <summary>Raised on the UI thread when the connection opens (true) or drops (false).</summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>
    /// Nothing awaits the loop, so it catches every failure itself.
    /// </summary>
    public void Start() => _ = Task.Run(RunAsync);

    /// <summary>Closes the open connection, so the next attempt is made without the wait the last failure
    /// accumulated. The loop itself carries on unless the whole thing is being stopped.</summary>
    public void Reconnect()
    {
        try { _connection?.Cancel(); }
        catch (ObjectDisposedException) { } // that connection has already been closed and disposed
    }

    private void OnUi(Action action)
    {
        // BeginInvoke needs a window handle, so events raised before the handle exists or after
        // disposal are dropped.
        if (_ui.IsHandleCreated && !_ui.IsDisposed)
            _ui.BeginInvoke(action);
    }

    private async Task RunAsync()
    {
        var delay = TimeSpan.FromSeconds(2);
        while (!_stop.IsCancellationRequested)
        {
            // A new source per attempt: cancelling it ends this connection only, while cancelling
            // _stop ends both.
            using var connection = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            _connection = connection;
            try
            {
                using var response = await _api.OpenEventsAsync(connection.Token);
                response.EnsureSuccessStatusCode();

                var body = await response.Content.ReadAsStreamAsync(connection.Token);
                using var reader = new StreamReader(body);

                // The backoff resets only once a connection has opened with a success status.
                delay = TimeSpan.FromSeconds(2);
                Log.Info("Event stream connected");
                OnUi(() => ConnectionChanged?.Invoke(true));

                // SSE framing: "event:" and "data:" lines, blank line ends the message.
                string? name = null;
                var data = new List<string>();
                while (true)
                {
                    var line = await reader.ReadLineAsync(connection.Token);
                    if (line is null) break; // server closed

                    if (line.Length == 0)
                    {
                        // A block missing its event name or its data is discarded.
                        if (name is not null && data.Count > 0)
                        {
                            // A malformed payload throws JsonException, which drops the whole
                            // connection. Clone keeps the element usable after the closure
                            // outlives this scope.
                            var json = JsonDocument.Parse(string.Join('\n', data)).RootElement.Clone();
                            // Copied because name is reset before the UI thread runs the closure.
                            var eventName = name;
                            OnUi(() => Received?.Invoke(eventName, json));
                        }
                        name = null;
                        data.Clear();
                    }
                    else if (line.StartsWith("event:", StringComparison.Ordinal))
                    {
                        name = line[6..].Trim();
                    }
                    else if (line.StartsWith("data:", StringComparison.Ordinal))
                    {
                        // Multiple data lines are kept and later joined with newlines. TrimStart
                        // removes the optional space after the colon.
                        data.Add(line[5..].TrimStart());
                    }
                }

                // Clean close (server restart): reconnect from the short delay.
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (OperationCanceledException) when (connection.IsCancellationRequested)
            {
                // A Reconnect() call, not a failure: go around immediately rather than waiting it out.
                Log.Info("Event stream reconnecting");
            }
            catch (Exception e)
            {
                Log.Info("Event stream dropped: " + e.Message);
            }

            // This fires after every failed attempt as well, so false can repeat without a true
            // between.
            OnUi(() => ConnectionChanged?.Invoke(false));

            try
            {
                // The delay waits on the connection token, so Reconnect cuts it short.
                await Task.Delay(delay, connection.Token);
                // The delay doubles only after a full wait: 2, 4, 8, 16, 32, then 60 from then on.
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 60));
            }
            catch (OperationCanceledException) when (!_stop.IsCancellationRequested)
            {
                // Reconnect() skips the wait rather than failing out of it; Dispose still does.
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
