// Stand-in for the real chat server: the sessions, rooms, messages, moderation and voice
// participants behind its HTTP API, room WebSockets and UDP voice, kept in memory.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace ChatServer;

/// <summary>
/// Accounts log in for a token-keyed session, pick one of their characters, then reach rooms
/// through one chain of checks: session, room by id or number, and then entry (kick and password,
/// which also grants membership), membership or moderator rights. Every change runs under one lock,
/// and one counter numbers messages across all rooms. Entering or leaving compares the online list
/// before and after, so a join or leave notice appears only when a character's first socket or
/// poller arrives or its last one goes. RouteVoice records each participant's endpoint from its
/// packets and returns the others' endpoints.
/// </summary>
public sealed record Account(string Username, string Password, bool IsAdmin, string[] Characters);

/// <summary>
/// One body type for every POST: each call sends only the fields it needs.
/// </summary>
public sealed record ChatRequest(string? Token, string? Username, string? Password, string? CharacterName, string? Name,
    bool VoiceEnabled, string? RoomId, string? Message, string? TargetCharacter, int Minutes);

public sealed record ChatMessage(long MessageId, string Type, string? SenderCharacter, string Message, string SentAtUtc, bool IsAdmin, bool IsOwner);

public sealed record OnlineUser(string CharacterName, bool IsAdmin, bool IsOwner);

public sealed class Session(string token, Account account, DateTime expiresAtUtc)
{
    public string Token => token;
    public Account Account => account;
    public DateTime ExpiresAtUtc => expiresAtUtc;
    public string? Character { get; set; }
}

public sealed class VoiceParticipant(Session session)
{
    public Session Session => session;
    public IPEndPoint? EndPoint { get; set; }
    public DateTime LastAudioUtc { get; set; }
}

/// <summary>
/// A room's WebSocket. Sends are queued so that one writer task owns the socket; completing the
/// queue closes it.
/// </summary>
public sealed class Connection(Session session, WebSocket socket)
{
    private readonly Channel<string> _outgoing = Channel.CreateUnbounded<string>();

    public Session Session => session;

    public void Send(string json) => _outgoing.Writer.TryWrite(json);

    public void Close() => _outgoing.Writer.TryComplete();

    public async Task PumpAsync()
    {
        try
        {
            await foreach (var json in _outgoing.Reader.ReadAllAsync())
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
            }

            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Conexion cerrada", CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or InvalidOperationException)
        {
        }
    }
}

public sealed class Room(string id, int numericId, string name, string password, bool voiceEnabled, string? owner)
{
    public string Id => id;
    public int NumericId => numericId;
    public string Name => name;
    public string Password => password;
    public bool VoiceEnabled => voiceEnabled;
    public string? Owner => owner;
    public HashSet<Session> Members { get; } = [];
    public List<ChatMessage> Messages { get; } = [];
    public Dictionary<string, DateTime> KickedUntil { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTime> MutedUntil { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Connection> Sockets { get; } = [];
    public Dictionary<Session, DateTime> Pollers { get; } = [];
    public Dictionary<Session, VoiceParticipant> Voice { get; } = [];

    public object ToItem() => new { roomId = Id, name = Name, numericRoomId = NumericId, hasPassword = Password.Length > 0, voiceEnabled = VoiceEnabled };
}

public sealed class ChatState(IReadOnlyList<Account> accounts)
{
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    private static readonly TimeSpan PollerTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan KickDuration = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SpeakingWindow = TimeSpan.FromSeconds(1);
    private const int HistoryLength = 50;

    private readonly object _sync = new();
    private readonly Dictionary<string, Session> _sessions = [];
    private readonly List<Room> _rooms = [new Room("general", 1, "General", string.Empty, false, null)];
    private long _lastMessageId;
    private int _lastRoomNumber = 1;

    private static object Fail(string message) => new { success = false, message };

    public object Login(ChatRequest request)
    {
        var account = accounts.FirstOrDefault(item => string.Equals(item.Username, request.Username?.Trim(), StringComparison.OrdinalIgnoreCase) && item.Password == request.Password);
        if (account is null)
        {
            return Fail("Usuario o clave incorrectos.");
        }

        // The voice packet carries exactly 32 token bytes, the length of a Guid in "N" form.
        var session = new Session(Guid.NewGuid().ToString("N"), account, DateTime.UtcNow + SessionLifetime);
        lock (_sync)
        {
            _sessions[session.Token] = session;
        }

        return new { success = true, token = session.Token, username = account.Username, characters = account.Characters, expiresAtUtc = session.ExpiresAtUtc.ToString("o") };
    }

    public object SelectCharacter(ChatRequest request)
    {
        lock (_sync)
        {
            if (CheckSession(request.Token, false, out var session) is { } failure)
            {
                return failure;
            }

            var character = session.Account.Characters.FirstOrDefault(item => string.Equals(item, request.CharacterName, StringComparison.OrdinalIgnoreCase));
            if (character is null)
            {
                return Fail("Ese personaje no pertenece a tu cuenta.");
            }

            session.Character = character;
            return new { success = true, username = session.Account.Username, selectedCharacter = character, characters = session.Account.Characters, expiresAtUtc = session.ExpiresAtUtc.ToString("o") };
        }
    }

    public object Logout(ChatRequest request)
    {
        lock (_sync)
        {
            if (CheckSession(request.Token, false, out var session) is { } failure)
            {
                return failure;
            }

            _sessions.Remove(session.Token);
            foreach (var room in _rooms)
            {
                LeaveRoom(room, session, () => RemoveSessions(room, item => item == session));
            }

            return new { success = true, message = "Sesion cerrada." };
        }
    }

    public object GetRooms()
    {
        lock (_sync)
        {
            return new { success = true, rooms = _rooms.Select(room => room.ToItem()).ToList() };
        }
    }

    public object CreateRoom(ChatRequest request, string webSocketBase)
    {
        lock (_sync)
        {
            if (CheckSession(request.Token, true, out var session) is { } failure)
            {
                return failure;
            }

            if (string.IsNullOrWhiteSpace(request.Name))
            {
                return Fail("La sala necesita un nombre.");
            }

            var number = ++_lastRoomNumber;
            var room = new Room("sala" + number, number, request.Name.Trim(), request.Password ?? string.Empty, request.VoiceEnabled, session.Character);
            room.Members.Add(session);
            _rooms.Add(room);
            return new { success = true, room = room.ToItem(), webSocketUrl = SocketUrl(webSocketBase, session, room) };
        }
    }

    public object JoinRoom(ChatRequest request, string webSocketBase)
    {
        lock (_sync)
        {
            if (CheckEntry(request, out var session, out var room) is { } failure)
            {
                return failure;
            }

            return new { success = true, room = room.ToItem(), webSocketUrl = SocketUrl(webSocketBase, session, room) };
        }
    }

    public object ConnectPolling(ChatRequest request)
    {
        lock (_sync)
        {
            if (CheckEntry(request, out var session, out var room) is { } failure)
            {
                return failure;
            }

            EnterRoom(room, session, () => room.Pollers[session] = DateTime.UtcNow);
            return new { success = true, transport = "polling", room = room.ToItem(), messages = room.Messages.TakeLast(HistoryLength).ToList(), onlineUsers = OnlineUsers(room) };
        }
    }

    public object GetMessages(string? token, string? roomId, long afterMessageId)
    {
        lock (_sync)
        {
            if (CheckMember(token, roomId, out var session, out var room) is { } failure)
            {
                return failure;
            }

            room.Pollers[session] = DateTime.UtcNow;
            return new { success = true, transport = "polling", room = room.Id, messages = room.Messages.Where(message => message.MessageId > afterMessageId).ToList(), onlineUsers = OnlineUsers(room) };
        }
    }

    public object SendMessage(ChatRequest request)
    {
        lock (_sync)
        {
            if (CheckMember(request.Token, request.RoomId, out var session, out var room) is { } failure)
            {
                return failure;
            }

            var refusal = PostChat(room, session, request.Message);
            return refusal is null ? new { success = true, message = "Mensaje enviado." } : Fail(refusal);
        }
    }

    public object DisconnectPolling(ChatRequest request)
    {
        lock (_sync)
        {
            if (CheckSession(request.Token, true, out var session) is { } failure)
            {
                return failure;
            }

            if (FindRoom(request.RoomId) is { } room)
            {
                LeaveRoom(room, session, () => room.Pollers.Remove(session));
            }

            return new { success = true, message = "Saliste de la sala." };
        }
    }

    public object Kick(ChatRequest request)
    {
        lock (_sync)
        {
            if (CheckModerator(request, true, out var room) is { } failure)
            {
                return failure;
            }

            var target = request.TargetCharacter!.Trim();
            room.KickedUntil[target] = DateTime.UtcNow + KickDuration;
            RemoveSessions(room, session => string.Equals(session.Character, target, StringComparison.OrdinalIgnoreCase));
            AddMessage(room, "system", null, target + " fue expulsado de la sala.");
            BroadcastPresence(room);
            return new { success = true, message = target + " fue expulsado de " + room.Name + " por " + KickDuration.TotalMinutes + " minutos." };
        }
    }

    public object Mute(ChatRequest request)
    {
        lock (_sync)
        {
            if (CheckModerator(request, true, out var room) is { } failure)
            {
                return failure;
            }

            var target = request.TargetCharacter!.Trim();
            room.MutedUntil[target] = DateTime.UtcNow.AddMinutes(request.Minutes);
            AddMessage(room, "system", null, target + " fue silenciado por " + request.Minutes + " minutos.");
            return new { success = true, message = target + " fue silenciado en " + room.Name + " por " + request.Minutes + " minutos." };
        }
    }

    public object CloseRoom(ChatRequest request)
    {
        lock (_sync)
        {
            if (CheckModerator(request, false, out var room) is { } failure)
            {
                return failure;
            }

            if (room == _rooms[0])
            {
                return Fail("La sala General no se puede cerrar.");
            }

            _rooms.Remove(room);
            CloseSockets(room, _ => true);
            return new { success = true, message = "La sala " + room.Name + " fue cerrada." };
        }
    }

    public object GetVoiceRooms()
    {
        lock (_sync)
        {
            return new { success = true, rooms = _rooms.Where(room => room.VoiceEnabled).Select(VoiceItem).ToList() };
        }
    }

    public object JoinVoice(ChatRequest request, string udpHost, int udpPort)
    {
        lock (_sync)
        {
            if (CheckEntry(request, out var session, out var room) is { } failure)
            {
                return failure;
            }

            if (!room.VoiceEnabled)
            {
                return Fail("Esta sala es solo de texto y no tiene voz.");
            }

            room.Voice.TryAdd(session, new VoiceParticipant(session));
            return new { success = true, message = "Te uniste al canal de voz.", room = VoiceItem(room), udpHost, udpPort };
        }
    }

    public object LeaveVoice(ChatRequest request)
    {
        lock (_sync)
        {
            if (CheckSession(request.Token, true, out var session) is { } failure)
            {
                return failure;
            }

            FindRoom(request.RoomId)?.Voice.Remove(session);
            return new { success = true, message = "Saliste del canal de voz." };
        }
    }

    /// <summary>
    /// For a voice packet from a participant of the room: learns its endpoint and returns its
    /// character with the endpoints of the room's other participants. Null drops the packet.
    /// </summary>
    public (string Sender, List<IPEndPoint> Targets)? RouteVoice(string roomId, string token, IPEndPoint source)
    {
        lock (_sync)
        {
            var room = _rooms.FirstOrDefault(item => item.Id == roomId);
            var participant = room?.Voice.Values.FirstOrDefault(item => item.Session.Token == token);
            if (room is null || participant is null)
            {
                return null;
            }

            participant.EndPoint = source;
            participant.LastAudioUtc = DateTime.UtcNow;
            var targets = room.Voice.Values.Where(item => item != participant && item.EndPoint is not null).Select(item => item.EndPoint!).ToList();
            return (participant.Session.Character!, targets);
        }
    }

    /// <summary>
    /// Serves a room's WebSocket to a session that joined the room, until either side closes it.
    /// </summary>
    public async Task RunSocketAsync(HttpContext context, string? token, string? roomId)
    {
        Session session;
        Room room;
        object? failure;
        lock (_sync)
        {
            failure = CheckMember(token, roomId, out session, out room);
        }

        if (!context.WebSockets.IsWebSocketRequest || failure is not null)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var socket = await context.WebSockets.AcceptWebSocketAsync();
        var connection = new Connection(session, socket);
        lock (_sync)
        {
            connection.Send(Serialize(new { type = "connected", history = room.Messages.TakeLast(HistoryLength) }));
            EnterRoom(room, session, () => room.Sockets.Add(connection));
        }

        // Either the client closes (receive ends) or the server does (kick, close, logout).
        var pump = connection.PumpAsync();
        await Task.WhenAny(pump, ReceiveAsync(room, connection, socket));
        lock (_sync)
        {
            LeaveRoom(room, session, () => room.Sockets.Remove(connection));
            connection.Close();
        }

        await pump;
    }

    private async Task ReceiveAsync(Room room, Connection connection, WebSocket socket)
    {
        var buffer = new byte[4096];
        try
        {
            while (true)
            {
                using var stream = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }

                    stream.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                using var payload = JsonDocument.Parse(stream.ToArray());
                if (payload.RootElement.TryGetProperty("type", out var type) && type.GetString() == "chat" &&
                    payload.RootElement.TryGetProperty("message", out var message))
                {
                    lock (_sync)
                    {
                        // A refused message is told only to its sender, with no message id.
                        if (PostChat(room, connection.Session, message.GetString()) is { } refusal)
                        {
                            connection.Send(Serialize(new { type = "system", message = refusal }));
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or JsonException)
        {
        }
    }

    private object? CheckSession(string? token, bool needsCharacter, out Session session)
    {
        session = null!;
        if (token is null || !_sessions.TryGetValue(token, out var found) || found.ExpiresAtUtc <= DateTime.UtcNow)
        {
            return Fail("Sesion invalida o expirada. Inicia sesion de nuevo.");
        }

        if (needsCharacter && found.Character is null)
        {
            return Fail("Primero debes seleccionar un personaje.");
        }

        session = found;
        return null;
    }

    private Room? FindRoom(string? roomId)
    {
        var id = roomId?.Trim();
        return _rooms.FirstOrDefault(room => string.Equals(room.Id, id, StringComparison.OrdinalIgnoreCase) || room.NumericId.ToString() == id);
    }

    /// <summary>
    /// A session with a character, and the room named by id or numeric id.
    /// </summary>
    private object? CheckRoom(string? token, string? roomId, out Session session, out Room room)
    {
        room = null!;
        if (CheckSession(token, true, out session) is { } failure)
        {
            return failure;
        }

        if (FindRoom(roomId) is not { } found)
        {
            return Fail("Sala no encontrada.");
        }

        room = found;
        return null;
    }

    /// <summary>
    /// A join: refused while kicked or with a wrong password; otherwise the session becomes a
    /// member.
    /// </summary>
    private object? CheckEntry(ChatRequest request, out Session session, out Room room)
    {
        if (CheckRoom(request.Token, request.RoomId, out session, out room) is { } failure)
        {
            return failure;
        }

        if (room.KickedUntil.TryGetValue(session.Character!, out var until) && until > DateTime.UtcNow)
        {
            return Fail("Fuiste expulsado de esta sala. Intenta mas tarde.");
        }

        if (room.Password.Length > 0 && room.Password != request.Password)
        {
            return Fail("Clave incorrecta.");
        }

        room.Members.Add(session);
        return null;
    }

    private object? CheckMember(string? token, string? roomId, out Session session, out Room room)
    {
        if (CheckRoom(token, roomId, out session, out room) is { } failure)
        {
            return failure;
        }

        return room.Members.Contains(session) ? null : Fail("Ya no tienes acceso a esta sala.");
    }

    /// <summary>
    /// Moderation is allowed to the room's owner and to admins in any room.
    /// </summary>
    private object? CheckModerator(ChatRequest request, bool needsTarget, out Room room)
    {
        if (CheckRoom(request.Token, request.RoomId, out var session, out room) is { } failure)
        {
            return failure;
        }

        if (!session.Account.IsAdmin && !IsOwner(room, session))
        {
            return Fail("Solo el dueno de la sala o un admin puede moderarla.");
        }

        if (needsTarget && string.IsNullOrWhiteSpace(request.TargetCharacter))
        {
            return Fail("Indica el personaje.");
        }

        return null;
    }

    private string? PostChat(Room room, Session session, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "El mensaje esta vacio.";
        }

        if (room.MutedUntil.TryGetValue(session.Character!, out var until) && until > DateTime.UtcNow)
        {
            return "Estas silenciado en esta sala por " + Math.Ceiling((until - DateTime.UtcNow).TotalMinutes) + " minutos mas.";
        }

        AddMessage(room, "chat", session, text.Trim());
        return null;
    }

    private static bool IsOwner(Room room, Session session) => room.Owner is not null && string.Equals(room.Owner, session.Character, StringComparison.OrdinalIgnoreCase);

    private void AddMessage(Room room, string type, Session? sender, string text)
    {
        var message = new ChatMessage(++_lastMessageId, type, sender?.Character, text, DateTime.UtcNow.ToString("o"), sender?.Account.IsAdmin ?? false, sender is not null && IsOwner(room, sender));
        room.Messages.Add(message);
        Broadcast(room, message);
    }

    /// <summary>
    /// WebSocket users and polling users seen in the last seconds, once per character.
    /// </summary>
    private List<OnlineUser> OnlineUsers(Room room)
    {
        foreach (var stale in room.Pollers.Where(item => DateTime.UtcNow - item.Value > PollerTimeout).Select(item => item.Key).ToList())
        {
            room.Pollers.Remove(stale);
        }

        return room.Sockets.Select(connection => connection.Session).Concat(room.Pollers.Keys)
            .DistinctBy(session => session.Character, StringComparer.OrdinalIgnoreCase)
            .Select(session => new OnlineUser(session.Character!, session.Account.IsAdmin, IsOwner(room, session)))
            .ToList();
    }

    private bool IsOnline(Room room, Session session) => OnlineUsers(room).Any(user => string.Equals(user.CharacterName, session.Character, StringComparison.OrdinalIgnoreCase));

    private void EnterRoom(Room room, Session session, Action enter)
    {
        var wasOnline = IsOnline(room, session);
        enter();
        if (!wasOnline)
        {
            AddMessage(room, "system", null, session.Character + " entro a la sala.");
        }

        BroadcastPresence(room);
    }

    private void LeaveRoom(Room room, Session session, Action leave)
    {
        var wasOnline = IsOnline(room, session);
        leave();
        if (wasOnline && !IsOnline(room, session))
        {
            AddMessage(room, "system", null, session.Character + " salio de la sala.");
            BroadcastPresence(room);
        }
    }

    /// <summary>
    /// Takes sessions out of the room: membership, voice, polling and sockets.
    /// </summary>
    private static void RemoveSessions(Room room, Func<Session, bool> which)
    {
        room.Members.RemoveWhere(session => which(session));
        foreach (var session in room.Voice.Keys.Concat(room.Pollers.Keys).Where(which).ToList())
        {
            room.Voice.Remove(session);
            room.Pollers.Remove(session);
        }

        CloseSockets(room, connection => which(connection.Session));
    }

    private static void CloseSockets(Room room, Func<Connection, bool> which)
    {
        foreach (var connection in room.Sockets.Where(which).ToList())
        {
            room.Sockets.Remove(connection);
            connection.Close();
        }
    }

    private void BroadcastPresence(Room room) => Broadcast(room, new { type = "presence", onlineUsers = OnlineUsers(room) });

    private static void Broadcast(Room room, object payload)
    {
        var json = Serialize(payload);
        foreach (var connection in room.Sockets)
        {
            connection.Send(json);
        }
    }

    private static string Serialize(object payload) => JsonSerializer.Serialize(payload, JsonSerializerOptions.Web);

    private static string SocketUrl(string webSocketBase, Session session, Room room) =>
        webSocketBase + "/ws/chat?token=" + Uri.EscapeDataString(session.Token) + "&roomId=" + Uri.EscapeDataString(room.Id);

    private static object VoiceItem(Room room) => new
    {
        linkedTextRoomId = room.Id,
        name = room.Name,
        voiceOnlineCount = room.Voice.Count,
        voiceParticipants = room.Voice.Values.Select(item => new { characterName = item.Session.Character, isSpeaking = DateTime.UtcNow - item.LastAudioUtc < SpeakingWindow }).ToList()
    };
}
