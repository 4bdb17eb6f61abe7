using System.Collections.Generic;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using PrivaTia.Config;
using PrivaTia.Sync;

namespace PrivaTia.Network;

/// <summary>
/// WebSocket client for the CalsaLia server.
/// Connects as a device, receives playback and schedule commands,
/// sends heartbeats and sync status updates.
/// </summary>
public class ServerConnection : IDisposable, IAsyncDisposable
{
    private ClientWebSocket? _webSocket;
    private CancellationTokenSource _cts = new();
    private readonly string _serverUrl;
    private readonly string _deviceId;
    private readonly string _name;
    private readonly string _role;
    private readonly string? _selectedAudioDevice;
    private readonly Func<string?>? _accessTokenProvider;
    private readonly Func<List<AudioDeviceInfo>>? _audioDeviceProvider;
    private readonly Func<WifiNetworkListMessage>? _wifiNetworksProvider;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private int _reconnectDelayMs = 1_000;
    // TCP-established is not the same as "pipe works". After hibernate / reconnect we can sit
    // with a healthy-looking socket while the upstream NAT or TLS layer stalls — the receive
    // loop then hangs forever without raising. We track the unix-ms timestamp of the last
    // byte the server sent us; if DEAD_CONNECTION_MS elapses with no server traffic the
    // heartbeat loop aborts the socket, which makes the pending ReceiveAsync throw and kicks
    // off the normal reconnect path.
    private const int HEARTBEAT_INTERVAL_MS = 5_000;
    private const int MAX_MESSAGE_BYTES = 8 * 1024 * 1024;
    private const long DEAD_CONNECTION_MS = 20_000;
    private long _lastServerMessageMs;
    private Task? _receiveTask;
    private Task? _heartbeatTask;

    // Clock synchronization
    public ClockSyncManager ClockSync { get; } = new();

    // Events for message handling
    public event Action<PlaybackStateMessage>? OnPlaybackStateReceived;
    public event Action<ScheduleDataMessage>? OnScheduleDataReceived;
    public event Action<FileManifestMessage>? OnFileManifestReceived;
    public event Action<WifiConfigMessage>? OnWifiConfigReceived;
    public event Action<ConfigureMessage>? OnConfigureReceived;
    public event Action<IdentifyMessage>? OnIdentifyReceived;
    public event Action? OnRebootReceived;
    public event Action? OnCheckUpdateReceived;
    public event Action? OnStartLogsReceived;
    public event Action? OnStopLogsReceived;
    public event Action<ShowAdoptionCodeMessage>? OnShowAdoptionCodeReceived;
    public event Action<AdoptedMessage>? OnAdoptedReceived;
    public event Action? OnResyncReceived;
    public event Action<bool>? OnConnectionStateChanged;

    /// <summary>
    /// Provider for current device state (used in heartbeat messages).
    /// </summary>
    public Func<HeartbeatMessage>? HeartbeatProvider { get; set; }

    /// <summary>
    /// Whether the WebSocket is currently connected.
    /// </summary>
    public bool IsConnected => _webSocket?.State == WebSocketState.Open;

    public ServerConnection(string serverUrl, string deviceId, string name, string role, string? selectedAudioDevice = null, Func<string?>? accessTokenProvider = null, Func<List<AudioDeviceInfo>>? audioDeviceProvider = null, Func<WifiNetworkListMessage>? wifiNetworksProvider = null)
    {
        _serverUrl = serverUrl;
        _deviceId = deviceId;
        _name = name;
        _role = role;
        _selectedAudioDevice = selectedAudioDevice;
        _accessTokenProvider = accessTokenProvider;
        _audioDeviceProvider = audioDeviceProvider;
        _wifiNetworksProvider = wifiNetworksProvider;
    }

    /// <summary>
    /// Start the connection loop. Connects, registers, and begins
    /// receiving/sending messages. Automatically reconnects on disconnect
    /// with exponential backoff + jitter.
    /// </summary>
    public async Task StartAsync()
    {
        // Each outer iteration owns its own linked CTS, so cancelling a single connection
        // never stops the outer reconnect loop.
        while (!_cts.Token.IsCancellationRequested)
        {
            // Each connection gets its own linked source, so cancelling one connection ends only
            // that connection's loops. Cancelling the outer `_cts` still flows into it and stops
            // everything.
            var connCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            _connCts = connCts;
            try
            {
                // Connect
                var socket = await ConnectWebSocket(connCts.Token);
                // The backoff resets only after ConnectAsync succeeds. Repeated handshake failures
                // therefore keep doubling the delay.
                _reconnectDelayMs = 1_000; // Reset on successful connect

                // Send registration
                await SendRegister();

                // Send local WiFi networks (scanned on boot + periodically) so server has them immediately
                await SendLocalWifiNetworks();

                // Send 3 rapid clock pings for immediate offset estimation
                for (int i = 0; i < 3; i++)
                {
                    // Three pings 200 ms apart give the clock sync several samples right away.
                    // They go out before listeners hear the connection is up. The delay honours
                    // the connection token, so a cancel here takes the OperationCanceledException
                    // path.
                    await SendMessage("clockPing", ClockSync.CreatePing());
                    await Task.Delay(200, connCts.Token);
                }

                // Listeners hear "connected" only after registration, WiFi and the initial pings
                // have been sent.
                OnConnectionStateChanged?.Invoke(true);

                // This must be stamped before the heartbeat loop starts. Otherwise the first
                // silence check would compare against the previous connection's timestamp, or
                // against zero on the first run. The silence would then exceed DEAD_CONNECTION_MS
                // and the new socket would be aborted about 5 s after connecting.
                _lastServerMessageMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Start heartbeat owned by this connection's CTS — it must never touch the
                // outer `_cts`. It also watches `_lastServerMessageMs` and aborts a silent socket.
                _heartbeatTask = HeartbeatLoop(socket, connCts.Token);

                // Start receive loop (blocks until disconnect, cancel, or heartbeat-triggered abort).
                _receiveTask = ReceiveLoop(socket, connCts.Token);
                // This await returns when the receive loop exits: on close, on a receive error, on
                // cancellation, or when the heartbeat aborts a silent socket.
                await _receiveTask;
            }
            catch (OperationCanceledException)
            {
                // A cancellation that comes only from `connCts`, not from the outer source, ends
                // just this connection. It falls through to the reconnect delay instead of leaving
                // the loop.
                if (_cts.Token.IsCancellationRequested)
                    break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Network] Connection error: {ex.Message}");
                if (ex.InnerException != null)
                    Console.WriteLine($"[Network] Inner: {ex.InnerException.Message}");
                if (ex.InnerException?.InnerException != null)
                    Console.WriteLine($"[Network] Inner2: {ex.InnerException.InnerException.Message}");
                OnConnectionStateChanged?.Invoke(false);
            }
            finally
            {
                // Tear down the old inner CTS and wait for the heartbeat task to exit so the
                // next iteration's CreateLinkedTokenSource isn't racing a still-running task
                // from the prior connection.
                connCts.Cancel();
                if (_heartbeatTask != null)
                {
                    // The heartbeat task is awaited before the next iteration. This keeps it from
                    // sending or aborting against a socket that is being replaced. Its exceptions
                    // are only logged, so teardown always reaches Dispose.
                    try { await _heartbeatTask; } catch (OperationCanceledException) { } catch (Exception ex) { Console.WriteLine($"[Network] Heartbeat teardown: {ex.Message}"); }
                    _heartbeatTask = null;
                }
                connCts.Dispose();
                // Cleared so nothing keeps a reference to a source that has been disposed.
                _connCts = null;
            }

            if (!_cts.Token.IsCancellationRequested)
            {
                // Exponential backoff with jitter
                var jitter = _jitter.Next(0, 1_000);
                var totalDelay = _reconnectDelayMs + jitter;
                Console.WriteLine($"[Network] Reconnecting in {totalDelay}ms...");
                try
                {
                    await Task.Delay(totalDelay, _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // The base delay doubles after each wait and is capped at 60 s. The delays run
                // 1000, 2000, 4000, … 32000, 60000, 60000 ms, each plus 0–999 ms of jitter.
                _reconnectDelayMs = Math.Min(_reconnectDelayMs * 2, 60_000);
            }
        }
    }

    /// <summary>
    /// Per-connection CTS. Distinct from <see cref="_cts"/> which owns the outer reconnect loop.
    /// </summary>
    private CancellationTokenSource? _connCts;

    private static readonly Random _jitter = new();

    private async Task<ClientWebSocket> ConnectWebSocket(CancellationToken token)
    {
        // The previous connection's socket is disposed here, and `_webSocket` always points at the
        // newest one. SendMessage and IsConnected read that field.
        _webSocket?.Dispose();
        var socket = new ClientWebSocket();
        // This sets protocol-level ping frames at the WebSocket layer. The silence watchdog in
        // HeartbeatLoop is separate and is driven by inbound frames seen by ReceiveAsync.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        // Certificate checks go through ValidateServerCertificate for every handshake.
        socket.Options.RemoteCertificateValidationCallback = ValidateServerCertificate;
        _webSocket = socket;

        Console.WriteLine($"[Network] Connecting to {_serverUrl}...");
        await socket.ConnectAsync(new Uri(_serverUrl), token);
        Console.WriteLine("[Network] WebSocket connected.");
        return socket;
    }

    /// <summary>
    /// Custom TLS validation: on PCs without an RTC battery the system clock starts at the
    /// kernel epoch and NTP takes several seconds to catch up — a certificate that is briefly
    /// considered not yet valid shouldn't brick the connection. Time-window chain errors are
    /// tolerated only while the clock is still before the server certificate's start; an expired
    /// certificate against a set clock, any other chain error or SSL error (hostname mismatch,
    /// etc.) is rejected.
    /// </summary>
    private static bool ValidateServerCertificate(
        object sender,
        X509Certificate? certificate,
        X509Chain? chain,
        System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        // Accept if no errors
        if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            return true;

        // Accept RemoteCertificateChainErrors only if every chain error is a time-window one
        if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors && chain != null)
        {
            foreach (var status in chain.ChainStatus)
            {
                // Empty chain statuses are skipped. If all statuses are time-window ones, or there
                // are none, the loop completes and the chain is accepted.
                if (status.Status == X509ChainStatusFlags.NoError) continue;

                // These two are "the clock thinks we're outside the cert window" — which can
                // happen on the very first boot on a Pi without RTC, before NTP catches up. Once
                // the clock has passed the certificate's start, the window error means it expired.
                if ((status.Status == X509ChainStatusFlags.NotTimeValid
                    || status.Status == X509ChainStatusFlags.NotTimeNested)
                    && certificate is X509Certificate2 leaf && DateTime.Now < leaf.NotBefore)
                {
                    // Only these two flags are tolerated. Any other status rejects the whole
                    // handshake.
                    continue;
                }

                Console.WriteLine($"[Network] TLS chain error: {status.Status} - {status.StatusInformation}");
                return false;
            }

            // No errors after filtering time-window ones → trust it.
            Console.WriteLine("[Network] TLS: Accepted chain with NotTimeValid cert (clockless boot tolerance)");
            return true;
        }

        // Reject all other SSL errors (hostname mismatch, etc.)
        Console.WriteLine($"[Network] TLS validation failed: {sslPolicyErrors}");
        // Only a result that is exactly RemoteCertificateChainErrors gets the time-window
        // allowance. A combination with a name mismatch or an unavailable certificate lands here
        // and is rejected.
        return false;
    }

    // -------------------------------------------------------------------------
    // Receive loop
    // -------------------------------------------------------------------------

    private async Task ReceiveLoop(ClientWebSocket socket, CancellationToken token)
    {
        // 64 KiB receive buffer; larger messages are reassembled below.
        var buffer = new byte[64 * 1024];

        try
        {
            // The loop checks both the socket state and the token. An abort from the heartbeat
            // changes the state, and it also makes a pending ReceiveAsync throw.
            while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);

                // Any inbound frame counts as proof the transport is alive.
                _lastServerMessageMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // A close frame ends the loop. No close reply is sent from here.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Console.WriteLine("[Network] Server closed connection.");
                    break;
                }

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // Reassemble multi-frame messages. Keep the first chunk in the shared
                    // buffer for the common small case and only spill to a MemoryStream
                    // when we really need more room.
                    string json;
                    // In the single-frame case the text is decoded straight from the shared buffer
                    // without copying, and `result.Count` bounds it. The buffer is reused on the
                    // next receive, so the string must be built before looping.
                    if (result.EndOfMessage)
                    {
                        json = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    }
                    else
                    {
                        using var ms = new MemoryStream();
                        ms.Write(buffer, 0, result.Count);
                        bool aborted = false;
                        while (!result.EndOfMessage)
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                Console.WriteLine("[Network] Server closed connection mid-message.");
                                aborted = true;
                                break;
                            }
                            // The limit counts the bytes already collected plus the new fragment,
                            // so the total never exceeds 8 MiB (8,388,608 bytes). The first
                            // fragment is at most 64 KiB and is written before the first check.
                            if (ms.Length + result.Count > MAX_MESSAGE_BYTES)
                            {
                                Console.WriteLine($"[Network] Message exceeded {MAX_MESSAGE_BYTES} bytes; aborting connection.");
                                // MessageTooBig tells the server why the connection was closed. A
                                // failure while closing is ignored because the loop exits anyway.
                                try { await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "message too big", CancellationToken.None); } catch { }
                                aborted = true;
                                break;
                            }
                            ms.Write(buffer, 0, result.Count);
                        }
                        // A message cut short by a close or the size limit is never parsed.
                        // Leaving the outer loop ends this connection.
                        if (aborted) break;
                        json = Encoding.UTF8.GetString(ms.ToArray());
                    }

                    // Messages are dispatched synchronously on the receive loop. A slow event
                    // handler delays the next ReceiveAsync and the `_lastServerMessageMs` stamp.
                    ProcessMessage(json);
                }
            }
        }
        catch (WebSocketException ex)
        {
            Console.WriteLine($"[Network] WebSocket receive error: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown
        }
        catch (ObjectDisposedException)
        {
            // Socket was disposed
        }

        // This fires on every exit from the loop, including a clean close, a cancel and a
        // heartbeat abort.
        OnConnectionStateChanged?.Invoke(false);
    }

    private void ProcessMessage(string json)
    {
        try
        {
            var message = DeviceMessage.Deserialize(json);
            // Input that deserializes to null is dropped silently.
            if (message == null) return;

            // Handle clock pong internally (not exposed via events)
            if (message.Type == "clockPong")
            {
                var pong = message.GetData<ClockPongMessage>();
                if (pong != null)
                    ClockSync.HandlePong(pong);
                return;
            }

            // Unknown message types fall through the switch and are ignored.
            switch (message.Type)
            {
                case "playbackState":
                    // The result of GetData is passed to subscribers as is; the `!` only silences
                    // the compiler.
                    SafeInvoke(() => OnPlaybackStateReceived?.Invoke(message.GetData<PlaybackStateMessage>()!));
                    break;

                case "scheduleData":
                    SafeInvoke(() => OnScheduleDataReceived?.Invoke(message.GetData<ScheduleDataMessage>()!));
                    break;

                case "fileManifest":
                    SafeInvoke(() => OnFileManifestReceived?.Invoke(message.GetData<FileManifestMessage>()!));
                    break;

                case "wifiConfig":
                    SafeInvoke(() => OnWifiConfigReceived?.Invoke(message.GetData<WifiConfigMessage>()!));
                    break;

                case "configure":
                    SafeInvoke(() => OnConfigureReceived?.Invoke(message.GetData<ConfigureMessage>()!));
                    break;

                case "identify":
                    SafeInvoke(() => OnIdentifyReceived?.Invoke(message.GetData<IdentifyMessage>()!));
                    break;

                case "reboot":
                    SafeInvoke(() => OnRebootReceived?.Invoke());
                    break;

                case "checkUpdate":
                    SafeInvoke(() => OnCheckUpdateReceived?.Invoke());
                    break;

                case "startLogs":
                    SafeInvoke(() => OnStartLogsReceived?.Invoke());
                    break;

                case "stopLogs":
                    SafeInvoke(() => OnStopLogsReceived?.Invoke());
                    break;

                case "showAdoptionCode":
                    SafeInvoke(() => OnShowAdoptionCodeReceived?.Invoke(message.GetData<ShowAdoptionCodeMessage>()!));
                    break;

                case "adopted":
                    SafeInvoke(() => OnAdoptedReceived?.Invoke(message.GetData<AdoptedMessage>()!));
                    break;

                case "resync":
                    SafeInvoke(() => OnResyncReceived?.Invoke());
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Network] Error processing message: {ex.Message}");
        }
    }

    /// <summary>
    /// Each handler call is isolated. A throwing subscriber is logged, and the exception reaches
    /// neither the receive loop nor the outer catch in ProcessMessage.
    /// </summary>
    private static void SafeInvoke(Action action)
    {
        try { action(); }
        catch (Exception ex) { Console.WriteLine($"[Network] Event handler error: {ex.Message}"); }
    }

    // -------------------------------------------------------------------------
    // Heartbeat loop
    // -------------------------------------------------------------------------

    private async Task HeartbeatLoop(ClientWebSocket socket, CancellationToken token)
    {
        try
        {
            while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                // The delay comes first, so the first heartbeat goes out 5 s after the loop
                // starts. A cancel during the delay ends the loop as a normal shutdown.
                await Task.Delay(HEARTBEAT_INTERVAL_MS, token);

                // If the transport has gone completely silent, the heartbeat is the
                // authority that kicks us out of the hung ReceiveAsync — abort the
                // socket so the receive loop raises WebSocketException and StartAsync
                // takes the normal reconnect path.
                var silence = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _lastServerMessageMs;
                // Silence is checked only every 5 s, so a dead link is detected between 20 and 25
                // s after the last inbound frame.
                if (silence > DEAD_CONNECTION_MS)
                {
                    Console.WriteLine($"[Network] No server message for {silence}ms — connection looks dead, reconnecting.");
                    // An abort, rather than a close handshake, is needed because a stalled
                    // transport would never complete a graceful close.
                    try { socket.Abort(); } catch { }
                    break;
                }

                // Without a provider, a default HeartbeatMessage is still sent, so the server
                // keeps seeing traffic.
                var heartbeat = HeartbeatProvider?.Invoke() ?? new HeartbeatMessage();
                await SendMessage("heartbeat", heartbeat);

                // Periodic clock ping for ongoing sync accuracy
                await SendMessage("clockPing", ClockSync.CreatePing());
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Network] Heartbeat error: {ex.Message}");
        }
    }

    // -------------------------------------------------------------------------
    // Registration
    // -------------------------------------------------------------------------

    private async Task SendRegister()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var localIp = GetLocalIpAddress();
        // A supplied provider takes precedence. The `aplay` probe runs only when none is given.
        var audioDevices = _audioDeviceProvider?.Invoke() ?? DetectAudioDevices();

        await SendMessage("register", new RegisterMessage
        {
            DeviceId = _deviceId,
            Name = _name,
            Role = _role,
            Version = version?.ToString() ?? "0.0.0.0",
            IpAddress = localIp,
            AudioDevices = audioDevices,
            SelectedAudioDevice = _selectedAudioDevice,
            AccessToken = _accessTokenProvider?.Invoke()
        });

        Console.WriteLine($"[Network] Registered: device={_deviceId} name={_name} role={_role} audioDevices={audioDevices.Count} selectedAudio={_selectedAudioDevice}");
    }

    private static List<AudioDeviceInfo> DetectAudioDevices()
    {
        var devices = new List<AudioDeviceInfo>();
        // Detection works only by parsing `aplay` on Linux. Other platforms report an empty list.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return devices;
        }

        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("aplay", "-l")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            });
            // Standard output is read to the end before waiting. Waiting first could block if the
            // child fills the pipe.
            var output = process?.StandardOutput.ReadToEnd() ?? "";
            // The heartbeat interval is reused here as a 5 s cap on waiting for `aplay` to exit.
            process?.WaitForExit(HEARTBEAT_INTERVAL_MS);

            // Parse aplay -l output: "card 0: Headphones [bcm2835 Headphones], device 0: ..."
            foreach (var line in output.Split('\n'))
            {
                if (!line.StartsWith("card ")) continue;

                // For "card 0: Headphones [bcm2835 Headphones], device 0: …" the text before the
                // first ':' is "card 0", which gives card "0". Lines whose number doesn't parse
                // are skipped.
                var card = line.Split(':')[0].Replace("card ", "").Trim();
                if (!int.TryParse(card, out var cardNum)) continue;

                var lower = line.ToLowerInvariant();
                // Checks run in order. A line matching "hdmi" or "vc4" is classed hdmi even if it
                // also contains "analog" or "usb".
                var deviceType = lower.Contains("hdmi") || lower.Contains("vc4") ? "hdmi"
                    : lower.Contains("headphone") || lower.Contains("bcm2835") || lower.Contains("analog") ? "analog"
                    : lower.Contains("usb") ? "usb"
                    : "unknown";

                // Extract display name from [brackets] or after ":"
                int open = line.IndexOf('[');
                int close = line.IndexOf(']');
                // With the example line, the bracket text gives Name "bcm2835 Headphones (analog)"
                // and Id "plughw:0,0". The device index in the Id is always 0.
                var name = (open >= 0 && close > open)
                    ? line.Substring(open + 1, close - open - 1)
                    : line.Split(':').ElementAtOrDefault(1)?.Trim() ?? $"Card {card}";

                devices.Add(new AudioDeviceInfo
                {
                    Id = $"plughw:{card},0",
                    Name = $"{name} ({deviceType})",
                    CardNumber = cardNum,
                    DeviceType = deviceType
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Network] Error detecting audio devices: {ex.Message}");
        }

        return devices;
    }

    private async Task SendLocalWifiNetworks()
    {
        try
        {
            var networks = _wifiNetworksProvider?.Invoke();
            // Nothing is sent for a missing provider or an empty scan. Provider exceptions are
            // logged and do not stop the connection setup.
            if (networks != null && networks.Networks.Count > 0)
            {
                await SendWifiNetworks(networks);
                Console.WriteLine($"[Network] Sent {networks.Networks.Count} local WiFi network(s) to server");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Network] Failed to send local WiFi networks: {ex.Message}");
        }
    }

    /// <summary>
    /// Send captured log lines to the server in response to a startLogs command.
    /// </summary>
    public async Task SendLogData(List<string> lines)
    {
        // Sending is skipped when the socket is not open or there are no lines. Any send failure
        // is swallowed.
        if (!IsConnected || lines.Count == 0) return;
        try
        {
            await SendMessage("logData", new LogDataMessage { Lines = lines });
        }
        catch { }
    }

    /// <summary>
    /// Send sync status update (fire and forget).
    /// </summary>
    public async Task SendSyncStatus(string fileId, int progress, string status)
    {
        if (!IsConnected) return;
        try
        {
            await SendMessage("syncStatus", new SyncStatusMessage
            {
                FileId = fileId,
                Progress = progress,
                Status = status
            });
        }
        catch
        {
            // Fire and forget
        }
    }

    /// <summary>
    /// Send WiFi connection status (fire and forget).
    /// </summary>
    public async Task SendWifiStatus(WifiStatusMessage status)
    {
        if (!IsConnected) return;
        try
        {
            await SendMessage("wifiStatus", status);
        }
        catch
        {
            // Fire and forget
        }
    }

    /// <summary>
    /// Send WiFi networks scan result (fire and forget).
    /// </summary>
    public async Task SendWifiNetworks(WifiNetworkListMessage networks)
    {
        if (!IsConnected) return;
        try
        {
            await SendMessage("wifiNetworks", networks);
        }
        catch
        {
            // Fire and forget
        }
    }

    // -------------------------------------------------------------------------
    // Send helpers
    // -------------------------------------------------------------------------

    private async Task SendMessage(string type, object data)
    {
        // The lock serializes all senders: the heartbeat, the startup sequence and the public
        // Send* methods. A ClientWebSocket allows only one send in flight at a time. The wait uses
        // the outer token, so shutdown releases blocked senders.
        await _sendLock.WaitAsync(_cts.Token);
        try
        {
            // The state is checked under the lock because the socket may have been replaced or
            // closed while this sender waited. A message for a socket that is not open is dropped
            // without error.
            if (_webSocket?.State != WebSocketState.Open) return;

            // Only WebSocketException and cancellation are handled here. Serialization or disposal
            // errors propagate to the caller, and the lock is still released in finally.
            var json = DeviceMessage.Serialize(type, data);
            var bytes = Encoding.UTF8.GetBytes(json);
            await _webSocket.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                _cts.Token);
        }
        catch (WebSocketException ex)
        {
            Console.WriteLine($"[Network] Send error ({type}): {ex.Message}");
        }
        catch (OperationCanceledException)
        {
            // Shutting down
        }
        finally
        {
            _sendLock.Release();
        }
    }

    // -------------------------------------------------------------------------
    // Local IP address detection
    // -------------------------------------------------------------------------

    public static string? GetLocalIpAddress()
    {
        try
        {
            // This returns the first IPv4 address of the first interface that is up and not
            // loopback. It returns null when there is none or enumeration throws.
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;

                foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return addr.Address.ToString();
                    }
                }
            }
        }
        catch { }
        return null;
    }

    // -------------------------------------------------------------------------
    // Disposal
    // -------------------------------------------------------------------------

    /// <summary>
    /// Async teardown: cancel token, close the socket gracefully (so the server sees a clean
    /// disconnect and flips us offline immediately), wait for the receive/heartbeat loops to
    /// exit, then dispose.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the reconnect loop from opening a new socket while teardown runs.
        _cts.Cancel();

        // Politely close the WebSocket first — if we go straight to Dispose() the server just
        // sees TCP teardown and has to wait for its keepalive to time out before marking us
        // offline.
        try
        {
            if (_webSocket?.State == WebSocketState.Open)
            {
                // CloseOutputAsync sends the close frame without waiting for the server's reply,
                // so shutdown isn't blocked on the peer.
                await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None);
            }
        }
        catch { }

        // Drain the background loops. A hard cap keeps shutdown from hanging if the
        // network stack is wedged.
        try
        {
            // Waiting stops after 2 s. Tasks still running past that point are abandoned before
            // the socket and lock are disposed.
            await Task.WhenAll(
                _receiveTask ?? Task.CompletedTask,
                _heartbeatTask ?? Task.CompletedTask
            ).WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (OperationCanceledException) { }
        catch (TimeoutException) { }
        catch (Exception ex)
        {
            Console.WriteLine($"[Network] Dispose drain: {ex.Message}");
        }

        _webSocket?.Dispose();
        _cts.Dispose();
        _sendLock.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Sync fallback for callers that can't await. Prefer DisposeAsync — this one uses
    /// blocking Wait() with a tight timeout.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();

        // Attempt a graceful close — best-effort, short timeout, never throws out of Dispose.
        try
        {
            if (_webSocket?.State == WebSocketState.Open)
            {
                // The sync path blocks at most 1 s for the close frame and 2 s for the loops.
                // Exceptions are swallowed so Dispose never throws.
                _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None)
                    .Wait(TimeSpan.FromSeconds(1));
            }
        }
        catch { }

        try
        {
            Task.WhenAll(
                _receiveTask ?? Task.CompletedTask,
                _heartbeatTask ?? Task.CompletedTask
            ).Wait(TimeSpan.FromSeconds(2));
        }
        catch { }

        _webSocket?.Dispose();
        _cts.Dispose();
        _sendLock.Dispose();
        GC.SuppressFinalize(this);
    }
}
