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
    /// Lógica de interacción para JoinRoomWindow.xaml.
    /// </summary>
    public partial class JoinRoomWindow : Window
    {
        /// <summary>
        /// Ejecuta el método <see cref="JoinRoomWindow"/> y coordina el comportamiento público requerido por la clase.
        /// </summary>
        /// <returns>Sin valor de retorno.</returns>
        public JoinRoomWindow()
        {
            // ApplyDesign runs after InitializeComponent, because the named elements it colours do
            // not exist before that call.
            InitializeComponent();
            ApplyDesign();
        }

        /// <summary>
        /// Obtiene el ID de la Habitación solicitado.
        /// </summary>
        public string RoomId
        {
            // The ID is trimmed, so " abc " is returned as "abc" and a blank box gives an empty
            // string.
            get { return RoomIdTextBox.Text.Trim(); }
        }

        /// <summary>
        /// Obtiene la Contraseña de la Habitación solicitada.
        /// </summary>
        public string RoomPassword
        {
            // The password is passed on exactly as typed, spaces included. An empty box yields an
            // empty string.
            get { return PasswordTextBox.Password; }
        }

        /// <summary>
        /// Ejecuta el método <see cref="SetRoomId"/> y coordina el comportamiento público requerido por la clase.
        /// </summary>
        /// <param name="roomId">Identificador de la sala solicitada.</param>
        /// <returns>Sin valor de retorno.</returns>
        public void SetRoomId(string roomId)
        {
            // Null becomes an empty string. Calling this before ShowDialog pre-fills an ID the
            // user can still edit.
            RoomIdTextBox.Text = roomId ?? string.Empty;
        }

        /// <summary>
        /// Ejecuta el método <see cref="OnCancelClicked"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="sender">Objeto que origina el evento.</param>
        /// <param name="e">La instancia que contiene los datos de evento.</param>
        /// <returns>Sin valor de retorno.</returns>
        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog with a false result and works only for a
            // window shown through ShowDialog. The close button is routed here as well.
            DialogResult = false;
        }

        /// <summary>
        /// Ejecuta el método <see cref="OnJoinClicked"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="sender">Objeto que origina el evento.</param>
        /// <param name="e">La instancia que contiene los datos de evento.</param>
        /// <returns>Sin valor de retorno.</returns>
        private void OnJoinClicked(object sender, RoutedEventArgs e)
        {
            // Because RoomId is trimmed, an ID made only of spaces is refused and the dialog
            // remains open.
            if (string.IsNullOrWhiteSpace(RoomId))
            {
                MessageBox.Show(this, "Escribe el ID de la sala.", "Unirse a sala", MessageBoxButton.OK, MessageBoxImage.Information);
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
            // With no title bar, moving the window relies on this handler. DragMove throws if the
            // left button is not pressed.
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
                    // Without a loaded design, every element keeps its XAML colours.
                    return;
                }

                // Modal settings take priority over the general ones. For example, a missing
                // modal.border_color falls back to palette.border_color, and if that is also
                // missing the XAML border stays.
                ApplyBorderPalette(
                    RootBorder,
                    design.modal?.back_color ?? design.palette?.back_color,
                    design.modal?.border_color ?? design.palette?.border_color);

                ApplyTextColor(TitleTextBlock, design.modal?.title_color ?? design.window?.title_font_color);
                ApplyTextColor(RoomIdLabelTextBlock, design.modal?.label_color ?? design.palette?.muted_text_color);
                ApplyTextColor(PasswordLabelTextBlock, design.modal?.label_color ?? design.palette?.muted_text_color);

                // Both input fields get the same colours, from the modal section or else from the
                // inputs section.
                ApplyControlPalette(
                    RoomIdTextBox,
                    design.modal?.input_back_color ?? design.inputs?.back_color,
                    design.modal?.input_border_color ?? design.inputs?.border_color,
                    design.modal?.text_color ?? design.inputs?.text_color);

                ApplyControlPalette(
                    PasswordTextBox,
                    design.modal?.input_back_color ?? design.inputs?.back_color,
                    design.modal?.input_border_color ?? design.inputs?.border_color,
                    design.modal?.text_color ?? design.inputs?.text_color);

                // The close button prefers its own section and otherwise uses the ghost button
                // colours.
                ApplyButtonPalette(
                    CloseButton,
                    design.close_button?.back_color ?? design.buttons?.ghost_back_color,
                    design.close_button?.border_color ?? design.buttons?.ghost_border_color,
                    design.close_button?.text_color ?? design.buttons?.ghost_text_color);

                // Cancel and Join read only the shared ghost and primary button colours, without a
                // modal override.
                ApplyButtonPalette(CancelButton, design.buttons?.ghost_back_color, design.buttons?.ghost_border_color, design.buttons?.ghost_text_color);
                ApplyButtonPalette(JoinButton, design.buttons?.primary_back_color, design.buttons?.primary_border_color, design.buttons?.primary_text_color);
            }
            catch (Exception ex)
            {
                // If something fails midway, colours set so far remain and the rest keep their
                // XAML values. The dialog opens regardless.
                ClientFileLogger.LogError("No se pudo aplicar el tema en JoinRoomWindow.", ex);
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
            // Background and border are parsed independently, so an invalid one does not block the
            // other.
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
            // The Control overload is separate because TextBlock does not derive from Control.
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
            // Each of the three colours is applied only when it parses; the rest stay as they
            // were.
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
            // A null or blank value is treated as absent and changes nothing.
            if (string.IsNullOrWhiteSpace(colorValue))
            {
                return false;
            }

            try
            {
                // Named colours such as "White" and hex strings such as "#FF3A3C44" convert. Other
                // text throws and is turned into a false result.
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
