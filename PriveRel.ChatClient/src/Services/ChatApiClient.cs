/*
 * Wraps the chat server's HTTP API, with each public method mapped to one endpoint under api/auth,
 * api/chat or api/voice. POST calls send their arguments as a JSON object through the shared
 * PostAsync helper, while GET calls build their own path or query string. One HttpClient and one
 * JavaScriptSerializer are created in the constructor and reused by every call until Dispose
 * releases the client. Every response body is read as a string and deserialized into the method's
 * response model; the HTTP status code is not inspected.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PriveRel.ChatClient.Models;

namespace PriveRel.ChatClient.Services
{
    internal sealed class ChatApiClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly JavaScriptSerializer _serializer;

        public ChatApiClient(string baseHttpUrl)
        {
            _serializer = new JavaScriptSerializer();
            _httpClient = new HttpClient { BaseAddress = new Uri(baseHttpUrl.TrimEnd('/') + "/") };
            // Default headers go out with every request made through this HttpClient, so the
            // client-key header and the JSON Accept header are set only once.
            _httpClient.DefaultRequestHeaders.Add("X-PriveRel-Client-Key", "YOUR_CLIENT_KEY");
            _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task<LoginResponse> LoginAsync(string username, string password)
        {
            // The anonymous object serializes with its member names as JSON keys, giving a body
            // like {"username":"...","password":"..."}. The POST payloads below are shaped the
            // same way.
            return await PostAsync<LoginResponse>("api/auth/login", new { username, password }).ConfigureAwait(false);
        }

        public async Task<SelectCharacterResponse> SelectCharacterAsync(string token, string characterName)
        {
            return await PostAsync<SelectCharacterResponse>("api/auth/select-character", new { token, characterName }).ConfigureAwait(false);
        }

        public async Task<BasicSuccessResponse> LogoutAsync(string token)
        {
            return await PostAsync<BasicSuccessResponse>("api/auth/logout", new { token }).ConfigureAwait(false);
        }

        public async Task<RoomsResponse> GetRoomsAsync()
        {
            // GET requests bypass PostAsync because they carry no body; the response is disposed
            // once its content has been read into a string.
            using (HttpResponseMessage response = await _httpClient.GetAsync("api/chat/rooms").ConfigureAwait(false))
            {
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return _serializer.Deserialize<RoomsResponse>(content);
            }
        }

        public async Task<VoiceRoomsResponse> GetVoiceRoomsAsync()
        {
            using (HttpResponseMessage response = await _httpClient.GetAsync("api/voice/rooms").ConfigureAwait(false))
            {
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return _serializer.Deserialize<VoiceRoomsResponse>(content);
            }
        }

        public async Task<RoomActionResponse> CreateRoomAsync(string token, string name, string password, bool voiceEnabled)
        {
            return await PostAsync<RoomActionResponse>("api/chat/rooms", new { token, name, password, voiceEnabled }).ConfigureAwait(false);
        }

        public async Task<RoomActionResponse> JoinRoomAsync(string token, string roomId, string password)
        {
            return await PostAsync<RoomActionResponse>("api/chat/rooms/join", new { token, roomId, password }).ConfigureAwait(false);
        }

        public async Task<PollingConnectResponse> ConnectPollingAsync(string token, string roomId, string password)
        {
            return await PostAsync<PollingConnectResponse>("api/chat/rooms/connect", new { token, roomId, password }).ConfigureAwait(false);
        }

        public async Task<PollingMessagesResponse> GetPollingMessagesAsync(string token, string roomId, long afterMessageId)
        {
            // token and roomId are escaped so characters such as '&', '=' or spaces cannot break
            // the query string; afterMessageId is appended as its decimal text.
            using (HttpResponseMessage response = await _httpClient.GetAsync(
                "api/chat/rooms/messages?token=" + Uri.EscapeDataString(token) + "&roomId=" + Uri.EscapeDataString(roomId) + "&afterMessageId=" + afterMessageId).ConfigureAwait(false))
            {
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return _serializer.Deserialize<PollingMessagesResponse>(content);
            }
        }

        public async Task<BasicSuccessResponse> SendPollingMessageAsync(string token, string roomId, string message)
        {
            return await PostAsync<BasicSuccessResponse>("api/chat/rooms/message", new { token, roomId, message }).ConfigureAwait(false);
        }

        public async Task<BasicSuccessResponse> DisconnectPollingAsync(string token, string roomId)
        {
            return await PostAsync<BasicSuccessResponse>("api/chat/rooms/disconnect", new { token, roomId }).ConfigureAwait(false);
        }

        public async Task<BasicSuccessResponse> KickUserAsync(string token, string roomId, string targetCharacter)
        {
            return await PostAsync<BasicSuccessResponse>("api/chat/rooms/moderation/kick", new { token, roomId, targetCharacter }).ConfigureAwait(false);
        }

        public async Task<BasicSuccessResponse> MuteUserAsync(string token, string roomId, string targetCharacter, int minutes)
        {
            return await PostAsync<BasicSuccessResponse>("api/chat/rooms/moderation/mute", new { token, roomId, targetCharacter, minutes }).ConfigureAwait(false);
        }

        public async Task<BasicSuccessResponse> CloseRoomAsync(string token, string roomId)
        {
            return await PostAsync<BasicSuccessResponse>("api/chat/rooms/moderation/close", new { token, roomId }).ConfigureAwait(false);
        }

        public async Task<VoiceRoomActionResponse> JoinVoiceRoomAsync(string token, string roomId, string password)
        {
            return await PostAsync<VoiceRoomActionResponse>("api/voice/rooms/join", new { token, roomId, password }).ConfigureAwait(false);
        }

        public async Task<BasicSuccessResponse> LeaveVoiceRoomAsync(string token, string roomId)
        {
            return await PostAsync<BasicSuccessResponse>("api/voice/rooms/leave", new { token, roomId }).ConfigureAwait(false);
        }

        /// <summary>
        /// Any request method called after this throws, because the HttpClient it uses has been
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
        }

        /// <summary>
        /// Shared POST path: serializes the payload, sends it as a UTF-8 application/json body,
        /// then deserializes the reply into TResponse. The request content and the response are
        /// disposed once the body string is in hand. Network failures surface as exceptions from
        /// the send.
        /// </summary>
        private async Task<TResponse> PostAsync<TResponse>(string relativeUrl, object payload)
        {
            string body = _serializer.Serialize(payload);
            using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _httpClient.PostAsync(relativeUrl, content).ConfigureAwait(false))
            {
                string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return _serializer.Deserialize<TResponse>(responseBody);
            }
        }
    }
}
