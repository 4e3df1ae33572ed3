// Stand-in for the real chat server, which cannot be had here: the HTTP JSON API, a WebSocket per
// room and UDP voice that the chat client calls, with accounts from accounts.json beside it.
using System.Text.Json;
using ChatServer;

var builder = WebApplication.CreateBuilder(args);
var accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), JsonSerializerOptions.Web)!;
var state = new ChatState(accounts);
using var voice = new VoiceRelay(state, builder.Configuration.GetValue("VoiceUdpPort", 5081));

var app = builder.Build();
app.UseWebSockets();

// Socket URLs and the UDP host point at the host and port the request came to.
static string SocketBase(HttpRequest request) => (request.IsHttps ? "wss://" : "ws://") + request.Host;

app.MapPost("/api/auth/login", (ChatRequest request) => state.Login(request));
app.MapPost("/api/auth/select-character", (ChatRequest request) => state.SelectCharacter(request));
app.MapPost("/api/auth/logout", (ChatRequest request) => state.Logout(request));
app.MapGet("/api/chat/rooms", () => state.GetRooms());
app.MapPost("/api/chat/rooms", (ChatRequest request, HttpRequest http) => state.CreateRoom(request, SocketBase(http)));
app.MapPost("/api/chat/rooms/join", (ChatRequest request, HttpRequest http) => state.JoinRoom(request, SocketBase(http)));
app.MapPost("/api/chat/rooms/connect", (ChatRequest request) => state.ConnectPolling(request));
app.MapGet("/api/chat/rooms/messages", (string? token, string? roomId, long? afterMessageId) => state.GetMessages(token, roomId, afterMessageId ?? 0));
app.MapPost("/api/chat/rooms/message", (ChatRequest request) => state.SendMessage(request));
app.MapPost("/api/chat/rooms/disconnect", (ChatRequest request) => state.DisconnectPolling(request));
app.MapPost("/api/chat/rooms/moderation/kick", (ChatRequest request) => state.Kick(request));
app.MapPost("/api/chat/rooms/moderation/mute", (ChatRequest request) => state.Mute(request));
app.MapPost("/api/chat/rooms/moderation/close", (ChatRequest request) => state.CloseRoom(request));
app.MapGet("/api/voice/rooms", () => state.GetVoiceRooms());
app.MapPost("/api/voice/rooms/join", (ChatRequest request, HttpRequest http) => state.JoinVoice(request, http.Host.Host, voice.Port));
app.MapPost("/api/voice/rooms/leave", (ChatRequest request) => state.LeaveVoice(request));
app.Map("/ws/chat", (HttpContext context, string? token, string? roomId) => state.RunSocketAsync(context, token, roomId));

_ = voice.RunAsync(app.Lifetime.ApplicationStopping);
app.Run();
