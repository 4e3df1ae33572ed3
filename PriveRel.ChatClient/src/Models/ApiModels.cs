/*
 * Plain data classes that mirror the server's JSON replies for login, character selection, text
 * rooms, polling and voice rooms. Each response class pairs a success flag and a message string
 * with the payload fields of its call. VoiceRoomItem and VoiceParticipantItem carry no flag and
 * are nested inside the voice responses. The classes hold no logic: all are sealed, with public
 * get/set properties and implicit parameterless constructors, so a serializer can create and fill
 * them.
 */
using System.Collections.Generic;

namespace PriveRel.ChatClient.Models
{
    /// <summary>
    /// Property names are the JSON keys the serializer binds to, so changing a name's spelling
    /// breaks that binding.
    /// </summary>
    public sealed class LoginResponse
    {
        /// <summary>
        /// A reply that omits this key leaves the default false, so it reads the same as a reported
        /// failure.
        /// </summary>
        public bool success { get; set; }
        public string token { get; set; }
        public string username { get; set; }
        /// <summary>
        /// Like every list here, this stays null rather than empty when the key is absent, so check
        /// it before iterating.
        /// </summary>
        public List<string> characters { get; set; }
        public string selectedCharacter { get; set; }
        /// <summary>
        /// Kept as the raw string from the server and not parsed here.
        /// </summary>
        public string expiresAtUtc { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Has the same fields as LoginResponse except token, plus webSocketUrl.
    /// </summary>
    public sealed class SelectCharacterResponse
    {
        public bool success { get; set; }
        public string username { get; set; }
        public string selectedCharacter { get; set; }
        public List<string> characters { get; set; }
        public string expiresAtUtc { get; set; }
        public string webSocketUrl { get; set; }
        public string message { get; set; }
    }

    public sealed class RoomsResponse
    {
        public bool success { get; set; }
        public List<RoomItem> rooms { get; set; }
        public string message { get; set; }
    }

    public sealed class RoomActionResponse
    {
        public bool success { get; set; }
        public RoomItem room { get; set; }
        public string webSocketUrl { get; set; }
        public string pollingUrl { get; set; }
        public string message { get; set; }
    }

    public sealed class PollingConnectResponse
    {
        public bool success { get; set; }
        public string transport { get; set; }
        public RoomItem room { get; set; }
        /// <summary>
        /// Message and user entries are left as untyped key/value maps.
        /// </summary>
        public List<Dictionary<string, object>> messages { get; set; }
        public List<Dictionary<string, object>> onlineUsers { get; set; }
        public string message { get; set; }
    }

    public sealed class PollingMessagesResponse
    {
        public bool success { get; set; }
        public string transport { get; set; }
        /// <summary>
        /// Here room is a string, unlike the RoomItem in PollingConnectResponse, so the two models
        /// can't share a type.
        /// </summary>
        public string room { get; set; }
        public List<Dictionary<string, object>> messages { get; set; }
        public List<Dictionary<string, object>> onlineUsers { get; set; }
        public string message { get; set; }
    }

    public sealed class BasicSuccessResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
    }

    public sealed class VoiceRoomsResponse
    {
        public bool success { get; set; }
        public List<VoiceRoomItem> rooms { get; set; }
        public string message { get; set; }
    }

    public sealed class VoiceRoomActionResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
        public VoiceRoomItem room { get; set; }
        public string udpHost { get; set; }
        /// <summary>
        /// Being an int, this is 0 rather than null when the reply leaves it out, so 0 can stand
        /// for a missing port.
        /// </summary>
        public int udpPort { get; set; }
    }

    public sealed class VoiceRoomItem
    {
        public string linkedTextRoomId { get; set; }
        public string name { get; set; }
        /// <summary>
        /// This count is kept apart from voiceParticipants, so nothing here keeps it equal to that
        /// list's length.
        /// </summary>
        public int voiceOnlineCount { get; set; }
        public List<VoiceParticipantItem> voiceParticipants { get; set; }
    }

    public sealed class VoiceParticipantItem
    {
        public string characterName { get; set; }
        /// <summary>
        /// False both for a silent participant and when the key is missing.
        /// </summary>
        public bool isSpeaking { get; set; }
    }
}
