namespace PriveRel.ChatClient.Models
{
    /// <summary>
    /// Values given on the command line, usually by the launcher. A null value leaves the INI value.
    /// </summary>
    public sealed class ClientLaunchOptions
    {
        public string ServerHost { get; set; }
        public int? ServerPort { get; set; }
        public string DefaultRoomId { get; set; }
        public bool? AutoConnectGeneral { get; set; }
        public string WindowTitle { get; set; }
    }
}
