using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PriveRel.ChatClient.Models;
using PriveRel.ChatClient.Services;

namespace PriveRel.ChatClient
{
    /// <summary>
    /// Lógica de interacción para CreateRoomWindow.xaml.
    /// </summary>
    public partial class CreateRoomWindow : Window
    {
        /// <summary>
        /// Ejecuta el método <see cref="CreateRoomWindow"/> y coordina el comportamiento público requerido por la clase.
        /// </summary>
        /// <returns>Sin valor de retorno.</returns>
        public CreateRoomWindow()
        {
            // ApplyDesign must follow InitializeComponent, because the named elements it colours
            // are null until then.
            InitializeComponent();
            ApplyDesign();
        }

        /// <summary>
        /// Obtiene el Nombre de la Habitación solicitado.
        /// </summary>
        public string RoomName
        {
            // The name is trimmed, so "  Lobby " is returned as "Lobby" and a blank box gives an
            // empty string.
            get { return RoomNameTextBox.Text.Trim(); }
        }

        /// <summary>
        /// Obtiene la Contraseña de la Habitación solicitada.
        /// </summary>
        public string RoomPassword
        {
            // The password is returned untrimmed, so leading or trailing spaces stay part of it.
            // An empty box gives an empty string.
            get { return PasswordTextBox.Password; }
        }

        /// <summary>
        /// Obtiene el estado del audio activado.
        /// </summary>
        public bool VoiceEnabled
        {
            // IsChecked is nullable, and an indeterminate state counts as disabled.
            get { return VoiceEnabledCheckBox.IsChecked == true; }
        }

        /// <summary>
        /// Ejecuta el método <see cref="OnCancelClicked"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="sender">Objeto que origina el evento.</param>
        /// <param name="e">La instancia que contiene los datos de evento.</param>
        /// <returns>Sin valor de retorno.</returns>
        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog and makes ShowDialog return false. It is
            // valid only when the window was opened with ShowDialog. The close button also uses
            // this handler.
            DialogResult = false;
        }

        /// <summary>
        /// Ejecuta el método <see cref="OnCreateClicked"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="sender">Objeto que origina el evento.</param>
        /// <param name="e">La instancia que contiene los datos de evento.</param>
        /// <returns>Sin valor de retorno.</returns>
        private void OnCreateClicked(object sender, RoutedEventArgs e)
        {
            // RoomName is already trimmed, so a whitespace-only name is rejected and the dialog
            // stays open.
            if (string.IsNullOrWhiteSpace(RoomName))
            {
                MessageBox.Show(this, "Escribe el nombre de la sala.", "Crear sala", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
        }

        /// <summary>
        /// Ejecuta el método <see cref="OnWindowDrag"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="sender">Objeto que origina el evento.</param>
        /// <param name="e">La instancia que contiene los datos de evento.</param>
        /// <returns>Sin valor de retorno.</returns>
        private void OnWindowDrag(object sender, MouseButtonEventArgs e)
        {
            // The window has no title bar, so dragging is started here. DragMove throws unless the
            // left button is down.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Ejecuta el método <see cref="ApplyDesign"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <returns>Sin valor de retorno.</returns>
        private void ApplyDesign()
        {
            try
            {
                ChatClientDesignSettings design = ChatClientDesignService.TryLoad(AppDomain.CurrentDomain.BaseDirectory);
                if (design == null)
                {
                    // When no design is loaded, the colours from the XAML stay in place.
                    return;
                }

                // Each modal value falls back to the general section. If modal.back_color is
                // absent, palette.back_color is used, and if both are absent the XAML colour
                // stays.
                ApplyBorderPalette(
                    RootBorder,
                    design.modal?.back_color ?? design.palette?.back_color,
                    design.modal?.border_color ?? design.palette?.border_color);

                ApplyTextColor(TitleTextBlock, design.modal?.title_color ?? design.window?.title_font_color);
                ApplyTextColor(RoomNameLabelTextBlock, design.modal?.label_color ?? design.palette?.muted_text_color);
                ApplyTextColor(PasswordLabelTextBlock, design.modal?.label_color ?? design.palette?.muted_text_color);

                ApplyControlPalette(
                    RoomNameTextBox,
                    design.modal?.input_back_color ?? design.inputs?.back_color,
                    design.modal?.input_border_color ?? design.inputs?.border_color,
                    design.modal?.text_color ?? design.inputs?.text_color);

                ApplyControlPalette(
                    PasswordTextBox,
                    design.modal?.input_back_color ?? design.inputs?.back_color,
                    design.modal?.input_border_color ?? design.inputs?.border_color,
                    design.modal?.text_color ?? design.inputs?.text_color);

                // The checkbox text tries checkbox_text_color, then the modal text colour, then
                // the input text colour.
                ApplyTextColor(VoiceEnabledCheckBox, design.modal?.checkbox_text_color ?? (design.modal?.text_color ?? design.inputs?.text_color));

                // The close button takes its own section first and falls back to the ghost button
                // colours.
                ApplyButtonPalette(
                    CloseButton,
                    design.close_button?.back_color ?? design.buttons?.ghost_back_color,
                    design.close_button?.border_color ?? design.buttons?.ghost_border_color,
                    design.close_button?.text_color ?? design.buttons?.ghost_text_color);

                // Cancel and Create have no modal-specific override; they use the shared ghost and
                // primary button colours.
                ApplyButtonPalette(CancelButton, design.buttons?.ghost_back_color, design.buttons?.ghost_border_color, design.buttons?.ghost_text_color);
                ApplyButtonPalette(CreateButton, design.buttons?.primary_back_color, design.buttons?.primary_border_color, design.buttons?.primary_text_color);
            }
            catch (Exception ex)
            {
                // A failure part-way leaves earlier colours applied and later ones at their XAML
                // values. The dialog still opens.
                ClientFileLogger.LogError("No se pudo aplicar el tema en CreateRoomWindow.", ex);
            }
        }

        /// <summary>
        /// Ejecuta el método <see cref="ApplyBorderPalette"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="border">Valor de entrada para la operación.</param>
        /// <param name="backgroundColor">Color de fondo a aplicar.</param>
        /// <param name="borderColor">Color del borde a aplicar.</param>
        /// <returns>Sin valor de retorno.</returns>
        private static void ApplyBorderPalette(Border border, string backgroundColor, string borderColor)
        {
            if (border == null)
            {
                return;
            }

            Color parsed;
            // Each colour is set only if it parses, so one bad value does not affect the others.
            if (TryParseColor(backgroundColor, out parsed))
            {
                border.Background = new SolidColorBrush(parsed);
            }

            if (TryParseColor(borderColor, out parsed))
            {
                border.BorderBrush = new SolidColorBrush(parsed);
            }
        }

        /// <summary>
        /// Ejecuta el método <see cref="ApplyTextColor(Control, string)"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="control">Valor de entrada para la operación.</param>
        /// <param name="textColor">Color de texto a aplicar.</param>
        /// <returns>Sin valor de retorno.</returns>
        private static void ApplyTextColor(Control control, string textColor)
        {
            // This overload serves the checkbox. TextBlock is not a Control, so it needs the
            // separate overload below.
            if (control == null)
            {
                return;
            }

            Color parsed;
            if (TryParseColor(textColor, out parsed))
            {
                control.Foreground = new SolidColorBrush(parsed);
            }
        }

        /// <summary>
        /// Ejecuta el método <see cref="ApplyTextColor(TextBlock, string)"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="textBlock">Valor de entrada para la operación.</param>
        /// <param name="textColor">Color de texto a aplicar.</param>
        /// <returns>Sin valor de retorno.</returns>
        private static void ApplyTextColor(TextBlock textBlock, string textColor)
        {
            if (textBlock == null)
            {
                return;
            }

            Color parsed;
            if (TryParseColor(textColor, out parsed))
            {
                textBlock.Foreground = new SolidColorBrush(parsed);
            }
        }

        /// <summary>
        /// Ejecuta el método <see cref="ApplyControlPalette"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="control">Valor de entrada para la operación.</param>
        /// <param name="backgroundColor">Color de fondo a aplicar.</param>
        /// <param name="borderColor">Color del borde a aplicar.</param>
        /// <param name="textColor">Color de texto a aplicar.</param>
        /// <returns>Sin valor de retorno.</returns>
        private static void ApplyControlPalette(Control control, string backgroundColor, string borderColor, string textColor)
        {
            if (control == null)
            {
                return;
            }

            Color parsed;
            // PasswordBox is a Control too, so both input fields share this path.
            if (TryParseColor(backgroundColor, out parsed))
            {
                control.Background = new SolidColorBrush(parsed);
            }

            if (TryParseColor(borderColor, out parsed))
            {
                control.BorderBrush = new SolidColorBrush(parsed);
            }

            if (TryParseColor(textColor, out parsed))
            {
                control.Foreground = new SolidColorBrush(parsed);
            }
        }

        /// <summary>
        /// Ejecuta el método <see cref="ApplyButtonPalette"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="button">Valor de entrada para la operación.</param>
        /// <param name="backgroundColor">Color de fondo a aplicar.</param>
        /// <param name="borderColor">Color del borde a aplicar.</param>
        /// <param name="textColor">Color de texto a aplicar.</param>
        /// <returns>Sin valor de retorno.</returns>
        private static void ApplyButtonPalette(Button button, string backgroundColor, string borderColor, string textColor)
        {
            ApplyControlPalette(button, backgroundColor, borderColor, textColor);
        }

        /// <summary>
        /// Intenta completar la operación sin interrumpir el flujo principal.
        /// </summary>
        /// <param name="colorValue">Valor de color HTML o hexadecimal a convertir.</param>
        /// <param name="color">Color convertido de salida.</param>
        /// <returns><see langword="true"/> cuando la operación termina correctamente; en caso contrario, <see langword="false"/>.</returns>
        private static bool TryParseColor(string colorValue, out Color color)
        {
            color = default(Color);
            // Null or blank means "not set" and leaves the target untouched.
            if (string.IsNullOrWhiteSpace(colorValue))
            {
                return false;
            }

            try
            {
                // ColorConverter accepts names such as "White" and hex forms such as "#FF1E1F24".
                // Anything else throws, which is reported as false and leaves the element
                // unchanged.
                color = (Color)ColorConverter.ConvertFromString(colorValue);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
