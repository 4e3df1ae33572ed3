namespace PriveRel.ChatClient.Models
{
    /// <summary>
    /// ChatClient.ini merged with the launch options. ConfigPath is null when the file was absent.
    /// </summary>
    public sealed class ClientSettings
    {
        public string ConfigPath { get; set; }
        public string ServerHost { get; set; }
        public int? ServerPort { get; set; }
        public string DefaultRoomId { get; set; }
        public string WindowTitle { get; set; }
        public bool? AutoConnectGeneral { get; set; }

        public string BaseHttpUrl
        {
            get { return "http://" + ServerHost + ":" + ServerPort; }
        }
    }
}
