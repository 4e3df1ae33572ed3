using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriveRel.ChatClient.Services;
using Xunit;

namespace PriveRel.ChatClient.Tests
{
    /// <summary>
    /// The chat client's jobs through its own ChatApiClient and ChatWebSocketClient, against
    /// stubs/ChatServer.
    /// </summary>
    [Collection(ChatServerCollection.Name)]
    public class ChatServiceTests
    {
        private readonly ChatServerFixture _server;

        public ChatServiceTests(ChatServerFixture server)
        {
            _server = server;
        }

        private sealed class User
        {
            public ChatApiClient Api;
            public string Token;
        }

        private sealed class Socket
        {
            public readonly ChatWebSocketClient Client = new ChatWebSocketClient();
            public readonly BlockingCollection<Dictionary<string, object>> Inbox = new BlockingCollection<Dictionary<string, object>>();
            public readonly TaskCompletionSource<string> Closed = new TaskCompletionSource<string>();

            public Socket()
            {
                Client.MessageReceived += Inbox.Add;
                Client.ConnectionClosed += reason => Closed.TrySetResult(reason);
            }

            /// <summary>
            /// Skips payloads until one matches, or fails after five seconds.
            /// </summary>
            public Dictionary<string, object> WaitFor(Func<Dictionary<string, object>, bool> match)
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(5);
                Dictionary<string, object> payload;
                while (Inbox.TryTake(out payload, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
                {
                    if (match(payload))
                    {
                        return payload;
                    }
                }

                throw new TimeoutException("No llego el mensaje esperado.");
            }

            public async Task WaitClosedAsync()
            {
                Assert.Same(Closed.Task, await Task.WhenAny(Closed.Task, Task.Delay(5000)));
            }
        }

        private async Task<User> SignInAsync(string username, string password, string character)
        {
            var api = new ChatApiClient(_server.BaseHttpUrl);
            var login = await api.LoginAsync(username, password);
            var selected = await api.SelectCharacterAsync(login.token, character);
            Assert.True(selected.success, selected.message);
            return new User { Api = api, Token = login.token };
        }

        private static async Task<Socket> ConnectAsync(User user, string roomId, string password = "")
        {
            var join = await user.Api.JoinRoomAsync(user.Token, roomId, password);
            Assert.True(join.success, join.message);
            var socket = new Socket();
            await socket.Client.ConnectAsync(join.webSocketUrl);
            return socket;
        }

        private static bool IsType(Dictionary<string, object> payload, string type)
        {
            return (string)payload["type"] == type;
        }

        private static IEnumerable<string> OnlineNames(object onlineUsers)
        {
            return ((IEnumerable)onlineUsers).Cast<Dictionary<string, object>>().Select(user => (string)user["characterName"]);
        }

        [Fact]
        public async Task LoginGivesTheAccountsCharactersAndChoosesOne()
        {
            var api = new ChatApiClient(_server.BaseHttpUrl);
            var wrong = await api.LoginAsync("luna", "otra");
            Assert.False(wrong.success);
            Assert.Null(wrong.token);

            var login = await api.LoginAsync("luna", "luna123");
            Assert.True(login.success);
            Assert.Equal(32, login.token.Length);
            Assert.Equal(new[] { "Luna", "Sombra" }, login.characters);

            var beforeCharacter = await api.JoinRoomAsync(login.token, "general", "");
            Assert.False(beforeCharacter.success);
            var foreign = await api.SelectCharacterAsync(login.token, "Arkan");
            Assert.False(foreign.success);
            var chosen = await api.SelectCharacterAsync(login.token, "sombra");
            Assert.True(chosen.success);
            Assert.Equal("Sombra", chosen.selectedCharacter);
        }

        [Fact]
        public async Task WebSocketUsersOfGeneralSeeEachOtherAndTheirMessages()
        {
            var luna = await SignInAsync("luna", "luna123", "Luna");
            var toro = await SignInAsync("toro", "toro123", "Toro");

            var lunaSocket = await ConnectAsync(luna, "general");
            // MainWindow reads history and onlineUsers as IEnumerable: the serializer makes JSON arrays object[].
            Assert.IsAssignableFrom<IEnumerable>(lunaSocket.WaitFor(payload => IsType(payload, "connected"))["history"]);
            var toroSocket = await ConnectAsync(toro, "1");
            lunaSocket.WaitFor(payload => IsType(payload, "system") && (string)payload["message"] == "Toro entro a la sala.");
            var presence = lunaSocket.WaitFor(payload => IsType(payload, "presence"));
            Assert.Contains("Toro", OnlineNames(presence["onlineUsers"]));
            Assert.Contains("Luna", OnlineNames(presence["onlineUsers"]));

            await toroSocket.Client.SendChatAsync("hola Luna");
            var chat = lunaSocket.WaitFor(payload => IsType(payload, "chat"));
            Assert.Equal("Toro", chat["senderCharacter"]);
            Assert.Equal("hola Luna", chat["message"]);

            await toroSocket.Client.DisconnectAsync();
            var departure = lunaSocket.WaitFor(payload => IsType(payload, "presence"));
            Assert.DoesNotContain("Toro", OnlineNames(departure["onlineUsers"]));
            await lunaSocket.Client.DisconnectAsync();
        }

        [Fact]
        public async Task PollingConnectSendsAndReadsAfterAnId()
        {
            var brisa = await SignInAsync("toro", "toro123", "Brisa");
            var connect = await brisa.Api.ConnectPollingAsync(brisa.Token, "general", "");
            Assert.True(connect.success, connect.message);
            Assert.Equal("polling", connect.transport);
            Assert.Equal("general", connect.room.RoomId);
            Assert.Contains("Brisa", connect.onlineUsers.Select(user => (string)user["characterName"]));
            long lastSeen = connect.messages.Max(message => Convert.ToInt64(message["messageId"]));

            Assert.True((await brisa.Api.SendPollingMessageAsync(brisa.Token, "general", "por polling")).success);
            var after = await brisa.Api.GetPollingMessagesAsync(brisa.Token, "general", lastSeen);
            Assert.True(after.success, after.message);
            var message = Assert.Single(after.messages);
            Assert.Equal("chat", message["type"]);
            Assert.Equal("Brisa", message["senderCharacter"]);
            Assert.Equal("por polling", message["message"]);
            Assert.Empty((await brisa.Api.GetPollingMessagesAsync(brisa.Token, "general", Convert.ToInt64(message["messageId"]))).messages);

            Assert.True((await brisa.Api.DisconnectPollingAsync(brisa.Token, "general")).success);
        }

        [Fact]
        public async Task CreatedRoomWithPasswordIsListedAndJoinedOnlyWithIt()
        {
            var arkan = await SignInAsync("admin", "admin123", "Arkan");
            var created = await arkan.Api.CreateRoomAsync(arkan.Token, "Guarida", "clave", false);
            Assert.True(created.success, created.message);
            Assert.True(created.room.HasPassword);
            Assert.Contains((await arkan.Api.GetRoomsAsync()).rooms, room => room.RoomId == created.room.RoomId && room.Name == "Guarida");

            var luna = await SignInAsync("luna", "luna123", "Luna");
            string numericId = created.room.NumericRoomId.ToString();
            Assert.False((await luna.Api.JoinRoomAsync(luna.Token, numericId, "otra")).success);
            var joined = await luna.Api.JoinRoomAsync(luna.Token, numericId, "clave");
            Assert.True(joined.success, joined.message);
            Assert.Equal(created.room.RoomId, joined.room.RoomId);

            var unknown = await luna.Api.JoinRoomAsync(luna.Token, "9999", "");
            Assert.Contains("Sala no encontrada", unknown.message);
        }

        [Fact]
        public async Task OwnerKicksMutesAndClosesOthersCannot()
        {
            var luna = await SignInAsync("luna", "luna123", "Luna");
            var toro = await SignInAsync("toro", "toro123", "Toro");
            var sombra = await SignInAsync("luna", "luna123", "Sombra");
            var created = await luna.Api.CreateRoomAsync(luna.Token, "Taberna", "", false);
            string roomId = created.room.RoomId;
            var ownerSocket = new Socket();
            await ownerSocket.Client.ConnectAsync(created.webSocketUrl);
            var toroSocket = await ConnectAsync(toro, roomId);
            Assert.True((await sombra.Api.ConnectPollingAsync(sombra.Token, roomId, "")).success);

            var refused = await toro.Api.KickUserAsync(toro.Token, roomId, "Luna");
            Assert.False(refused.success);
            Assert.False((await toro.Api.CloseRoomAsync(toro.Token, roomId)).success);

            var muted = await luna.Api.MuteUserAsync(luna.Token, roomId, "Sombra", 5);
            Assert.True(muted.success, muted.message);
            var mutedSend = await sombra.Api.SendPollingMessageAsync(sombra.Token, roomId, "hola");
            Assert.False(mutedSend.success);
            Assert.Contains("silenciado", mutedSend.message);

            var kicked = await luna.Api.KickUserAsync(luna.Token, roomId, "Toro");
            Assert.True(kicked.success, kicked.message);
            Assert.Contains("Toro", kicked.message);
            await toroSocket.WaitClosedAsync();
            ownerSocket.WaitFor(payload => IsType(payload, "system") && (string)payload["message"] == "Toro fue expulsado de la sala.");
            Assert.False((await toro.Api.JoinRoomAsync(toro.Token, roomId, "")).success);

            Assert.False((await luna.Api.CloseRoomAsync(luna.Token, "general")).success);
            var closed = await luna.Api.CloseRoomAsync(luna.Token, roomId);
            Assert.True(closed.success, closed.message);
            await ownerSocket.WaitClosedAsync();
            Assert.Contains("Sala no encontrada", (await sombra.Api.GetPollingMessagesAsync(sombra.Token, roomId, 0)).message);
            Assert.DoesNotContain((await luna.Api.GetRoomsAsync()).rooms, room => room.RoomId == roomId);
        }

        [Fact]
        public async Task VoiceChannelIsJoinedAndLeftOnlyInVoiceRooms()
        {
            var belia = await SignInAsync("admin", "admin123", "Belia");
            var textOnly = await belia.Api.JoinVoiceRoomAsync(belia.Token, "general", "");
            Assert.False(textOnly.success);

            var created = await belia.Api.CreateRoomAsync(belia.Token, "Voces", "", true);
            var joined = await belia.Api.JoinVoiceRoomAsync(belia.Token, created.room.RoomId, "");
            Assert.True(joined.success, joined.message);
            Assert.Equal(created.room.RoomId, joined.room.linkedTextRoomId);
            Assert.Equal("127.0.0.1", joined.udpHost);
            Assert.True(joined.udpPort > 0);
            var listed = (await belia.Api.GetVoiceRoomsAsync()).rooms.Single(room => room.linkedTextRoomId == created.room.RoomId);
            Assert.Equal(1, listed.voiceOnlineCount);
            Assert.Equal("Belia", listed.voiceParticipants.Single().characterName);

            Assert.True((await belia.Api.LeaveVoiceRoomAsync(belia.Token, created.room.RoomId)).success);
            Assert.Equal(0, (await belia.Api.GetVoiceRoomsAsync()).rooms.Single(room => room.linkedTextRoomId == created.room.RoomId).voiceOnlineCount);
        }

        [Fact]
        public async Task LoggedOutTokenIsAnsweredWithSesion()
        {
            var toro = await SignInAsync("toro", "toro123", "Toro");
            Assert.True((await toro.Api.LogoutAsync(toro.Token)).success);

            var join = await toro.Api.JoinRoomAsync(toro.Token, "general", "");
            Assert.False(join.success);
            Assert.Contains("Sesion", join.message);
            Assert.Contains("Sesion", (await toro.Api.GetPollingMessagesAsync(toro.Token, "general", 0)).message);
        }
    }
}
