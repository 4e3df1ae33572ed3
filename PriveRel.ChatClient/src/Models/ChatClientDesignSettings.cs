namespace PriveRel.ChatClient.Models
{
    /// <summary>
    /// The "chat_client" object of Design.json. Property names are the JSON keys, hence the
    /// snake_case. A missing section or key stays null and the XAML value is kept.
    /// </summary>
    public sealed class ChatClientDesignSettings
    {
        public PaletteDesign palette { get; set; }
        public WindowDesign window { get; set; }
        public ControlColorsDesign inputs { get; set; }
        public ButtonsDesign buttons { get; set; }
        public ControlColorsDesign close_button { get; set; }
        public ListsDesign lists { get; set; }
        public ChatDesign chat { get; set; }
        public VoiceDesign voice { get; set; }
        public CharacterCardsDesign character_cards { get; set; }
        public ModalDesign modal { get; set; }
    }

    public sealed class PaletteDesign
    {
        public string back_color { get; set; }
        public string border_color { get; set; }
        public string border_dark_color { get; set; }
        public string panel_color { get; set; }
        public string panel_alt_color { get; set; }
        public string text_color { get; set; }
        public string muted_text_color { get; set; }
        public string accent_color { get; set; }
        public string hot_color { get; set; }
    }

    public sealed class WindowDesign
    {
        public string title_font_color { get; set; }
        public string subtitle_font_color { get; set; }
        public string status_font_color { get; set; }
        public double title_font_size { get; set; }
        public double subtitle_font_size { get; set; }
        public double status_font_size { get; set; }
    }

    /// <summary>
    /// The "inputs" and "close_button" sections.
    /// </summary>
    public sealed class ControlColorsDesign
    {
        public string back_color { get; set; }
        public string border_color { get; set; }
        public string text_color { get; set; }
    }

    public sealed class ButtonsDesign
    {
        public string primary_back_color { get; set; }
        public string primary_border_color { get; set; }
        public string primary_text_color { get; set; }
        public string ghost_back_color { get; set; }
        public string ghost_border_color { get; set; }
        public string ghost_text_color { get; set; }
    }

    public sealed class ListsDesign
    {
        public string room_text_color { get; set; }
        public string online_text_color { get; set; }
        public string scrollbar_track_color { get; set; }
        public string scrollbar_thumb_color { get; set; }
        public string scrollbar_thumb_hover_color { get; set; }
        public int scrollbar_width { get; set; }
    }

    public sealed class ChatDesign
    {
        public string message_text_color { get; set; }
    }

    public sealed class VoiceDesign
    {
        public string participants_text_color { get; set; }
        public string volume_text_color { get; set; }
        public string separator_color { get; set; }
    }

    public sealed class CharacterCardsDesign
    {
        public string text_color { get; set; }
        public string description_color { get; set; }
        public string back_color { get; set; }
        public string border_color { get; set; }
        public string selected_back_color { get; set; }
        public string selected_border_color { get; set; }
    }

    public sealed class ModalDesign
    {
        public string back_color { get; set; }
        public string border_color { get; set; }
        public string title_color { get; set; }
        public string label_color { get; set; }
        public string input_back_color { get; set; }
        public string input_border_color { get; set; }
        public string text_color { get; set; }
        public string checkbox_text_color { get; set; }
    }
}
