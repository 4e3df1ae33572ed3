namespace PriveRel.ChatClient.Models
{
    /// <summary>
    /// A room as the server lists it. The properties bind in MainWindow.xaml and match the JSON
    /// keys in any case.
    /// </summary>
    public sealed class RoomItem
    {
        public string RoomId { get; set; }
        public string Name { get; set; }
        public int NumericRoomId { get; set; }
        public bool HasPassword { get; set; }
        public bool VoiceEnabled { get; set; }
    }

    public sealed class CharacterOption
    {
        public string Name { get; set; }
    }

    public sealed class ChatLine
    {
        public string Type { get; set; }
        public string SenderCharacter { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsOwner { get; set; }
        public string Message { get; set; }
        public string SentAtText { get; set; }
    }

    public sealed class OnlineUserItem
    {
        public string CharacterName { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsOwner { get; set; }
    }
}
