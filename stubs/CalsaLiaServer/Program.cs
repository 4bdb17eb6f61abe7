// Stand-in for the CalsaLia server, which is not part of this project. It serves one media folder
// to the devices that connect: the schedule from <media>/schedule.json as it is, a manifest of the
// folder's audio files (id = name without extension, size, SHA-256) and the files themselves. It
// logs what devices send and relays commands given with POST /send/{type} to every device.
// Start: dotnet run --project stubs/CalsaLiaServer -- --urls http://127.0.0.1:5080 --media <folder>
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

var stub = new CalsaLiaServer.StubServer(args);
stub.App.Run();

namespace CalsaLiaServer
{
    public sealed class StubServer
    {
        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".flac", ".ogg" };
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _devices = new();
        private readonly string _media;

        public WebApplication App { get; }
        /// <summary>Every line the stand-in has logged, oldest first.</summary>
        public ConcurrentQueue<string> Lines { get; } = new();
        /// <summary>The address it listens on, with the port it was given.</summary>
        public string Url => App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        public StubServer(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            _media = Path.GetFullPath(builder.Configuration["media"] ?? "media");
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            App = builder.Build();
            App.Lifetime.ApplicationStopping.Register(() => { foreach (var socket in _devices.Keys) socket.Abort(); });
            App.UseWebSockets();
            App.Map("/ws", HandleDeviceAsync);
            App.MapGet("/api/audio/{fileId}", (string fileId, HttpRequest request) =>
            {
                var file = AudioFiles().FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.Name) == fileId);
                var auth = request.Headers.Authorization.ToString();
                Log($"GET /api/audio/{fileId} " + (auth.StartsWith("Bearer ") ? $"with bearer token '{auth[7..]}'" : "without token") + (file == null ? " -> 404" : ""));
                return file == null ? Results.NotFound() : Results.File(file.FullName, "application/octet-stream");
            });
            App.MapPost("/send/{type}", async (string type, HttpRequest request) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                var message = new JsonObject { ["type"] = type };
                if (!string.IsNullOrWhiteSpace(body)) message["data"] = JsonNode.Parse(body);
                foreach (var socket in _devices.Keys) await SendAsync(socket, message.ToJsonString());
                Log($"-> {type} sent to {_devices.Count} device(s)");
                return Results.Ok(new { devices = _devices.Count });
            });
            Log($"Media folder: {_media}");
        }

        private void Log(string line)
        {
            Lines.Enqueue(line);
            Console.WriteLine($"[Stub] {line}");
        }

        private IEnumerable<FileInfo> AudioFiles() =>
            new DirectoryInfo(_media).EnumerateFiles().Where(f => AudioExtensions.Contains(f.Extension));

        private object Manifest() => new
        {
            files = AudioFiles().Select(f =>
            {
                using var stream = f.OpenRead();
                var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                return new { fileId = Path.GetFileNameWithoutExtension(f.Name), fileName = f.Name, sizeBytes = f.Length, contentHash = hash };
            }).ToList()
        };

        private async Task HandleDeviceAsync(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            _devices[socket] = new SemaphoreSlim(1, 1);
            Log($"Device connected from {context.Connection.RemoteIpAddress}");
            var buffer = new byte[64 * 1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        break;
                    }
                    await HandleMessageAsync(socket, Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            finally
            {
                _devices.TryRemove(socket, out _);
                Log("Device disconnected");
            }
        }

        private async Task HandleMessageAsync(WebSocket socket, string json)
        {
            var root = JsonNode.Parse(json);
            var type = root?["type"]?.GetValue<string>();
            var data = root?["data"];
            Log($"<- {type} {data?.ToJsonString()}");
            switch (type)
            {
                case "clockPing":
                    await SendAsync(socket, "clockPong", new
                    {
                        clientTimeMs = data?["clientTimeMs"]?.GetValue<long>() ?? 0,
                        serverTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    });
                    break;
                case "register":
                    var schedulePath = Path.Combine(_media, "schedule.json");
                    if (File.Exists(schedulePath))
                        await SendAsync(socket, "scheduleData", JsonNode.Parse(File.ReadAllText(schedulePath)));
                    else
                        Log($"No {schedulePath}: no schedule sent");
                    await SendAsync(socket, "fileManifest", Manifest());
                    await SendAsync(socket, "playbackState", new { });
                    break;
            }
        }

        private Task SendAsync(WebSocket socket, string type, object? data) =>
            SendAsync(socket, JsonSerializer.Serialize(new { type, data }, JsonOptions));

        private async Task SendAsync(WebSocket socket, string json)
        {
            if (!_devices.TryGetValue(socket, out var gate)) return;
            await gate.WaitAsync();
            try { await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (WebSocketException) { }
            finally { gate.Release(); }
        }
    }
}
