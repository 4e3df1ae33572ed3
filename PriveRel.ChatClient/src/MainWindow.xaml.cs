/*
 * Runs a WPF chat client through three views (login, character choice and chat), talking to a
 * server through an HTTP API client, a WebSocket client and a voice audio client that OnLoaded
 * builds. Logging in stores a session token. Choosing a character switches to the chat view and
 * joins the configured default room. Joining a room first tries the WebSocket URL the server
 * returns and falls back to an HTTP polling loop if that connect throws. Messages from either
 * transport pass through AddChatLine, which drops repeated message ids and tracks the highest id
 * for the next poll. Two dispatcher timers refresh the room lists and retry a lost room, while
 * flags let logout, session expiry and closing tear state down in order: timers and polling,
 * voice, room, logout, then the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PriveRel.ChatClient.Models;
using PriveRel.ChatClient.Services;

namespace PriveRel.ChatClient
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These collections are bound as ItemsSource in the constructor, so adding to or clearing
        /// them updates the lists on screen directly. They must be changed on the UI thread, which
        /// is why socket callbacks and the polling loop marshal their updates through the
        /// Dispatcher.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<CharacterOption> _characters;
        private readonly System.Collections.ObjectModel.ObservableCollection<RoomItem> _rooms;
        private readonly System.Collections.ObjectModel.ObservableCollection<ChatLine> _messages;
        private readonly System.Collections.ObjectModel.ObservableCollection<OnlineUserItem> _onlineUsers;
        private readonly System.Collections.ObjectModel.ObservableCollection<string> _voiceParticipants;
        /// <summary>
        /// Holds the ids of messages already shown in the current room. AddChatLine uses the false
        /// return of Add to skip a message that arrives twice, for example once in history and once
        /// as a live push. Room changes, logout and session expiry clear it.
        /// </summary>
        private readonly HashSet<long> _displayedMessageIds;

        private ClientSettings _settings;
        private ChatApiClient _apiClient;
        private ChatWebSocketClient _webSocketClient;
        private VoiceAudioClient _voiceAudioClient;
        /// <summary>
        /// Null or blank means no one is logged in. EnsureAuthenticatedCharacter,
        /// LeaveCurrentVoiceRoomAsync and ScheduleReconnect all test this value before they act.
        /// </summary>
        private string _sessionToken;
        private string _username;
        private string _selectedCharacter;
        /// <summary>
        /// Set by ConnectToRoomAsync before the transport connects, and cleared by
        /// LeaveCurrentRoomAsync. The polling loop reads it on every request, and reconnect
        /// attempts rejoin it with _currentRoomPassword. After a reconnect it may hold the numeric
        /// room id as text rather than RoomId.
        /// </summary>
        private string _currentRoomId;
        private string _currentRoomName;
        /// <summary>
        /// Holds "websocket", "polling" or null. It decides how SendCurrentMessageAsync sends,
        /// whether LeaveCurrentRoomAsync tells the server to stop polling, and whether a closed
        /// socket falls back to polling.
        /// </summary>
        private string _currentTransport;
        private string _currentRoomPassword;
        /// <summary>
        /// The linked text room id of the voice channel that was joined. A non-blank value means
        /// voice is joined, and the toggle button uses it to choose between leaving and joining.
        /// </summary>
        private string _currentVoiceRoomId;
        private string _currentVoiceRoomName;
        /// <summary>
        /// The highest message id seen in the current room. Each poll sends it so that the server
        /// can return only newer messages. It is reset to 0 whenever the room changes.
        /// </summary>
        private long _lastMessageId;
        /// <summary>
        /// Replaced by each StartPollingLoop call. Cancelling it ends that loop and makes any reply
        /// still in flight be dropped on the UI thread.
        /// </summary>
        private CancellationTokenSource _pollingCancellationTokenSource;
        private readonly System.Windows.Threading.DispatcherTimer _roomsRefreshTimer;
        private readonly System.Windows.Threading.DispatcherTimer _reconnectTimer;
        private ChatClientDesignSettings _designSettings;
        /// <summary>
        /// Set while HandleRoomAccessLostAsync is rejoining the default room, so that a second loss
        /// report arriving meanwhile does nothing.
        /// </summary>
        private bool _isHandlingRoomAccessLoss;
        /// <summary>
        /// Stops reconnect timer ticks from overlapping while one rejoin request is still waiting
        /// for the server.
        /// </summary>
        private bool _isReconnectInProgress;
        /// <summary>
        /// Raised during logout, closing and session expiry. While it is set, ScheduleReconnect and
        /// the reconnect tick do nothing, so teardown cannot start a fresh connection. Logout and
        /// expiry lower it again once they have finished.
        /// </summary>
        private bool _suppressReconnect;
        private bool _isCloseCleanupStarted;
        private bool _isCloseCleanupDone;
        /// <summary>
        /// The last voice room list from the server. It is never null, because it starts empty and
        /// a refresh with no rooms stores an empty list.
        /// </summary>
        private List<VoiceRoomItem> _voiceRoomsCache;

        public MainWindow()
        {
            InitializeComponent();

            _characters = new System.Collections.ObjectModel.ObservableCollection<CharacterOption>();
            _rooms = new System.Collections.ObjectModel.ObservableCollection<RoomItem>();
            _messages = new System.Collections.ObjectModel.ObservableCollection<ChatLine>();
            _onlineUsers = new System.Collections.ObjectModel.ObservableCollection<OnlineUserItem>();
            _voiceParticipants = new System.Collections.ObjectModel.ObservableCollection<string>();
            _displayedMessageIds = new HashSet<long>();
            _voiceRoomsCache = new List<VoiceRoomItem>();

            // Neither timer starts here. The rooms timer starts once a character is chosen, and
            // the reconnect timer starts only through ScheduleReconnect. DispatcherTimer ticks run
            // on the UI thread, so their handlers can touch the bound collections.
            _roomsRefreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            _roomsRefreshTimer.Tick += OnRoomsRefreshTimerTick;
            _reconnectTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _reconnectTimer.Tick += OnReconnectTimerTick;

            CharacterListBox.ItemsSource = _characters;
            RoomsListBox.ItemsSource = _rooms;
            MessagesListBox.ItemsSource = _messages;
            OnlineUsersListBox.ItemsSource = _onlineUsers;
            VoiceParticipantsListBox.ItemsSource = _voiceParticipants;
            // At construction no audio client exists and no room is selected, so this sets the
            // default button labels and leaves every voice control disabled.
            UpdateVoiceControls();
        }

        /// <summary>
        /// Builds settings, design and the three clients, then shows the login view and loads the
        /// room lists. Any exception outside the design step shows a message box and closes the
        /// window. Design errors are caught on their own so that a bad design file only gets
        /// logged.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var launchOptions = (System.Windows.Application.Current as App)?.LaunchOptions;
                // Settings are read or created in the application's base directory, using the
                // launch options held by the App instance when there is one.
                _settings = IniSettingsService.LoadOrCreate(AppDomain.CurrentDomain.BaseDirectory, launchOptions);
                _designSettings = ChatClientDesignService.TryLoad(AppDomain.CurrentDomain.BaseDirectory);
                ClientFileLogger.LogInfo("Design.json resuelto en: " + (ChatClientDesignService.LastResolvedDesignPath ?? "(no encontrado)"));
                _apiClient = new ChatApiClient(_settings.BaseHttpUrl);
                _webSocketClient = new ChatWebSocketClient();
                _voiceAudioClient = new VoiceAudioClient();
                // Socket events are wired once for the window's lifetime. Both handlers move their
                // work onto the UI thread themselves.
                _webSocketClient.MessageReceived += OnSocketMessageReceived;
                _webSocketClient.ConnectionClosed += OnSocketConnectionClosed;

                try
                {
                    ApplyDesignSettings();
                }
                catch (Exception ex)
                {
                    ClientFileLogger.LogError("No se pudo aplicar el Design.json del ChatClient.", ex);
                }

                PositionWindowBottomRight();
                Title = _settings.WindowTitle;

                SetView(ClientView.Login);
                SetStatus("Cliente listo. Ingresa con tu cuenta.");
                // The room and voice lists are fetched before login. Both methods catch their own
                // errors and only report them in the status text.
                await RefreshRoomsSafeAsync();
                await RefreshVoiceRoomsSafeAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "PriveRel Chat", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>
        /// Cleanup order matters: the flags and timers come first so that nothing reconnects while
        /// leaving. Voice and room are left before logout because both need the session token. The
        /// socket, audio and API clients are disposed last.
        /// </summary>
        private async void OnClosing(object sender, CancelEventArgs e)
        {
            // The first close is cancelled until the cleanup below has run, and the window then
            // closes again. Closes asked for meanwhile are cancelled too.
            if (_isCloseCleanupDone)
            {
                return;
            }

            e.Cancel = true;
            if (_isCloseCleanupStarted)
            {
                return;
            }

            _isCloseCleanupStarted = true;
            _suppressReconnect = true;
            _reconnectTimer.Stop();
            _roomsRefreshTimer.Stop();
            StopPolling();
            await LeaveCurrentVoiceRoomAsync().ConfigureAwait(false);
            await LeaveCurrentRoomAsync().ConfigureAwait(false);

            if (_apiClient != null && !string.IsNullOrWhiteSpace(_sessionToken))
            {
                try
                {
                    // A failed logout is ignored so that the window can still close when the
                    // server cannot be reached.
                    await _apiClient.LogoutAsync(_sessionToken).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            if (_webSocketClient != null)
            {
                await _webSocketClient.DisconnectAsync().ConfigureAwait(false);
                _webSocketClient.Dispose();
                _webSocketClient = null;
            }

            if (_voiceAudioClient != null)
            {
                await _voiceAudioClient.StopAsync().ConfigureAwait(false);
                _voiceAudioClient.Dispose();
                _voiceAudioClient = null;
            }

            _apiClient?.Dispose();
            _apiClient = null;
            _isCloseCleanupDone = true;
            // Close is posted instead of being called inline. It re-enters this handler, which now
            // sees the done flag and lets the window close.
            Dispatcher.BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Sends the trimmed username and the raw password. On success it stores the token and
        /// username, fills the character list and selects the first entry. The password box is
        /// cleared only on success, and the finally block re-enables the buttons even after an
        /// early return.
        /// </summary>
        private async void OnLoginClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                SetBusyState(true, "Validando credenciales...");
                var response = await _apiClient.LoginAsync(UsernameTextBox.Text.Trim(), PasswordTextBox.Password);
                if (response == null || !response.success)
                {
                    SetStatus(response?.message ?? "No se pudo iniciar sesion.");
                    return;
                }

                _sessionToken = response.token;
                _username = response.username;
                // Clearing the character makes EnsureAuthenticatedCharacter block room actions
                // until a character has been chosen for this session.
                _selectedCharacter = null;

                _characters.Clear();
                foreach (var characterName in response.characters ?? new List<string>())
                {
                    _characters.Add(new CharacterOption { Name = characterName });
                }

                if (_characters.Count > 0)
                {
                    CharacterListBox.SelectedIndex = 0;
                }

                PasswordTextBox.Clear();
                SetView(ClientView.Character);
                SetStatus("Selecciona tu personaje.");
            }
            catch (Exception ex)
            {
                SetStatus("Error al iniciar sesion: " + DescribeClientError(ex));
            }
            finally
            {
                SetBusyState(false, null);
            }
        }

        private async void OnSelectCharacterClicked(object sender, RoutedEventArgs e)
        {
            await SelectCurrentCharacterAsync();
        }

        private async void OnCharacterListBoxMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (CharacterListBox.SelectedItem is CharacterOption)
            {
                await SelectCurrentCharacterAsync();
            }
        }

        private async void OnCharacterListBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return || !(CharacterListBox.SelectedItem is CharacterOption))
            {
                return;
            }

            e.Handled = true;
            await SelectCurrentCharacterAsync();
        }

        /// <summary>
        /// The character button, a double click and the Enter key all use this method. It stores
        /// the character name the server returns rather than the clicked name. It then shows the
        /// chat view, starts the room refresh timer and joins the default room with an empty
        /// password.
        /// </summary>
        private async Task SelectCurrentCharacterAsync()
        {
            var selection = CharacterListBox.SelectedItem as CharacterOption;
            if (selection == null)
            {
                SetStatus("Selecciona un personaje.");
                return;
            }

            try
            {
                SetBusyState(true, "Entrando al chat...");
                var response = await _apiClient.SelectCharacterAsync(_sessionToken, selection.Name);
                if (response == null || !response.success)
                {
                    SetStatus(response?.message ?? "No se pudo seleccionar el personaje.");
                    return;
                }

                _selectedCharacter = response.selectedCharacter;
                SetView(ClientView.Chat);
                _roomsRefreshTimer.Start();
                await RefreshRoomsSafeAsync();
                // JoinRoomByIdAsync calls SetBusyState itself, and its finally block re-enables
                // the buttons before this method's own finally runs.
                await JoinRoomByIdAsync(_settings.DefaultRoomId, string.Empty);
            }
            catch (Exception ex)
            {
                SetStatus("Error al seleccionar personaje: " + DescribeClientError(ex));
            }
            finally
            {
                SetBusyState(false, null);
            }
        }

        private async void OnRefreshRoomsClicked(object sender, RoutedEventArgs e)
        {
            await RefreshRoomsSafeAsync();
        }
        /// <summary>
        /// Rebuilds the room list from the server and then restores a selection. The order is: the
        /// room selected before, then the current room, then the default room, then the first room.
        /// For example, if room 7 was selected while the user sits in room 3, room 7 stays
        /// selected.
        /// </summary>
        private async Task RefreshRoomsSafeAsync()
        {
            try
            {
                // The selection is read before the request because clearing the list below drops
                // it.
                var selectedRoomId = (RoomsListBox.SelectedItem as RoomItem)?.RoomId;
                var response = await _apiClient.GetRoomsAsync().ConfigureAwait(true);
                _rooms.Clear();
                foreach (var room in response?.rooms ?? new List<RoomItem>())
                {
                    _rooms.Add(room);
                }

                if (_rooms.Count > 0)
                {
                    var match = _rooms.FirstOrDefault(room => string.Equals(room.RoomId, _currentRoomId, StringComparison.OrdinalIgnoreCase));
                    var selectedMatch = _rooms.FirstOrDefault(room => string.Equals(room.RoomId, selectedRoomId, StringComparison.OrdinalIgnoreCase));
                    var defaultRoom = _rooms.FirstOrDefault(room => string.Equals(room.RoomId, _settings.DefaultRoomId, StringComparison.OrdinalIgnoreCase));
                    // ConfigureAwait(true) on the request keeps this code on the UI thread, which
                    // it needs because it changes the bound list and its selection.
                    RoomsListBox.SelectedItem = selectedMatch ?? match ?? defaultRoom ?? _rooms[0];
                    if (RoomsListBox.SelectedItem != null)
                    {
                        RoomsListBox.ScrollIntoView(RoomsListBox.SelectedItem);
                    }
                }
                else
                {
                    RoomsListBox.SelectedItem = null;
                }

                // Runs even when the list is empty, so that the voice panel hides along with the
                // selection.
                ApplyVoicePanelForCurrentSelection();
            }
            catch (Exception ex)
            {
                SetStatus("No se pudieron cargar las salas: " + DescribeClientError(ex));
            }
        }

        private async Task RefreshVoiceRoomsSafeAsync()
        {
            try
            {
                var response = await _apiClient.GetVoiceRoomsAsync().ConfigureAwait(true);
                // Replaces the whole cache. A null response becomes an empty list, so
                // ApplyVoicePanelForCurrentSelection then shows no participants.
                _voiceRoomsCache = response?.rooms ?? new List<VoiceRoomItem>();
                ApplyVoicePanelForCurrentSelection();
            }
            catch
            {
                // Keep text chat functional even if voice metadata fails to refresh.
            }
        }

        /// <summary>
        /// Prefills the dialog with the numeric id of the selected room. The room id and password
        /// typed in the dialog go to JoinRoomByIdAsync unchanged.
        /// </summary>
        private async void OnJoinRoomClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new JoinRoomWindow { Owner = this };
            var selection = RoomsListBox.SelectedItem as RoomItem;
            if (selection != null)
            {
                dialog.SetRoomId(selection.NumericRoomId.ToString(CultureInfo.InvariantCulture));
            }
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            await JoinRoomByIdAsync(dialog.RoomId, dialog.RoomPassword);
        }

        private async void OnJoinVoiceClicked(object sender, RoutedEventArgs e)
        {
            await JoinSelectedRoomVoiceAsync();
        }

        /// <summary>
        /// Joins the voice channel of the selected room. It refuses rooms without voice and finds a
        /// password when the room needs one. It leaves any other voice channel first, asks the
        /// server to join, then starts the audio client with the UDP endpoint the server returned.
        /// </summary>
        private async Task JoinSelectedRoomVoiceAsync()
        {
            if (!EnsureAuthenticatedCharacter())
            {
                return;
            }

            var room = RoomsListBox.SelectedItem as RoomItem;
            if (room == null)
            {
                SetStatus("Selecciona una sala para unirte al canal de voz.");
                return;
            }
            if (!room.VoiceEnabled)
            {
                SetStatus("Esta sala es solo texto y no tiene audio habilitado.");
                return;
            }

            // The password of a protected room is reused when the selected room is the current
            // text room. For any other room it is asked for in a dialog, and cancelling the dialog
            // aborts the join.
            var password = string.Empty;
            if (room.HasPassword)
            {
                if (string.Equals(room.RoomId, _currentRoomId, StringComparison.OrdinalIgnoreCase))
                {
                    password = _currentRoomPassword ?? string.Empty;
                }
                else
                {
                    var dialog = new JoinRoomWindow { Owner = this };
                    dialog.SetRoomId(room.NumericRoomId.ToString(CultureInfo.InvariantCulture));
                    if (dialog.ShowDialog() != true)
                    {
                        return;
                    }

                    password = dialog.RoomPassword ?? string.Empty;
                }
            }

            try
            {
                SetBusyState(true, "Uniendo al canal de voz...");
                // Only a different voice room is left first. Rejoining the same room goes straight
                // to the server call.
                if (!string.IsNullOrWhiteSpace(_currentVoiceRoomId) &&
                    !string.Equals(_currentVoiceRoomId, room.RoomId, StringComparison.OrdinalIgnoreCase))
                {
                    await LeaveCurrentVoiceRoomAsync();
                }

                var response = await _apiClient.JoinVoiceRoomAsync(_sessionToken, room.RoomId, password);
                if (response == null || !response.success || response.room == null)
                {
                    SetStatus(response != null && response.success
                        ? "Te uniste al canal de voz."
                        : SimplifyStatusMessage(response?.message, "No se pudo unir al canal de voz."));
                    return;
                }

                if (_voiceAudioClient != null)
                {
                    // Voice state is recorded only after StartAsync returns. If audio start
                    // throws, the catch reports it and _currentVoiceRoomId keeps its earlier
                    // value.
                    await _voiceAudioClient.StartAsync(response.udpHost, response.udpPort, response.room.linkedTextRoomId, _sessionToken);
                }

                // The linked text room id is stored, not the selected RoomId, because
                // ApplyVoicePanelForCurrentSelection matches voice rooms by that linked id.
                _currentVoiceRoomId = response.room.linkedTextRoomId;
                _currentVoiceRoomName = response.room.name;
                await RefreshVoiceRoomsSafeAsync();
                SetStatus("Te uniste al canal de voz.");
                UpdateVoiceControls();
            }
            catch (Exception ex)
            {
                SetStatus("Error al unir canal de voz: " + DescribeVoiceError(ex));
            }
            finally
            {
                SetBusyState(false, null);
            }
        }

        /// <summary>
        /// One button both joins and leaves. A non-blank _currentVoiceRoomId means leave, then
        /// refresh the participant list.
        /// </summary>
        private async void OnToggleVoiceJoinClicked(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_currentVoiceRoomId))
            {
                await LeaveCurrentVoiceRoomAsync();
                await RefreshVoiceRoomsSafeAsync();
                SetStatus("Saliste del canal de voz.");
                return;
            }

            await JoinSelectedRoomVoiceAsync();
        }

        private async void OnLeaveVoiceClicked(object sender, RoutedEventArgs e)
        {
            await LeaveCurrentVoiceRoomAsync();
            await RefreshVoiceRoomsSafeAsync();
            SetStatus("Saliste del canal de voz.");
        }

        /// <summary>
        /// Muting only flips IsMuted on the local audio client and relabels the button. It is
        /// refused until the audio client reports that it is running.
        /// </summary>
        private void OnToggleMuteVoiceClicked(object sender, RoutedEventArgs e)
        {
            if (_voiceAudioClient == null || !_voiceAudioClient.IsRunning)
            {
                SetStatus("Primero debes unirte a un canal de voz.");
                return;
            }

            _voiceAudioClient.IsMuted = !_voiceAudioClient.IsMuted;
            UpdateVoiceControls();
            SetStatus(_voiceAudioClient.IsMuted ? "Microfono silenciado localmente." : "Microfono activado.");
        }

        /// <summary>
        /// Divides the slider value by 100, so a value of 75 becomes a playback volume of 0.75.
        /// </summary>
        private void OnVoiceVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_voiceAudioClient != null)
            {
                _voiceAudioClient.PlaybackVolume = (float)(e.NewValue / 100.0);
            }
        }
        /// <summary>
        /// Creates a room from the dialog values, refreshes the list, then connects straight to the
        /// new room with the WebSocket URL from the create reply, without a separate join request.
        /// The dialog password is kept for later reconnects.
        /// </summary>
        private async void OnCreateRoomClicked(object sender, RoutedEventArgs e)
        {
            if (!EnsureAuthenticatedCharacter())
            {
                return;
            }

            var dialog = new CreateRoomWindow { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                SetBusyState(true, "Creando sala...");
                var response = await _apiClient.CreateRoomAsync(_sessionToken, dialog.RoomName, dialog.RoomPassword, dialog.VoiceEnabled);
                if (response == null || !response.success || response.room == null)
                {
                    SetStatus(SimplifyStatusMessage(response?.message, "No se pudo crear la sala."));
                    return;
                }

                await RefreshRoomsSafeAsync();
                await ConnectToRoomAsync(response.room.RoomId, response.room.Name, response.webSocketUrl, dialog.RoomPassword);
            }
            catch (Exception ex)
            {
                SetStatus("Error al crear la sala: " + DescribeClientError(ex));
            }
            finally
            {
                SetBusyState(false, null);
            }
        }

        private async void OnSendMessageClicked(object sender, RoutedEventArgs e)
        {
            await SendCurrentMessageAsync();
        }

        /// <summary>
        /// Marking Return as handled stops the key from reaching the text box's own handling, and
        /// the message is then sent.
        /// </summary>
        private async void OnMessageTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            e.Handled = true;
            await SendCurrentMessageAsync();
        }

        /// <summary>
        /// Logs out in the same order as closing, but keeps the clients alive for the next login.
        /// _suppressReconnect covers the whole sequence and is lowered only at the end.
        /// </summary>
        private async void OnLogoutClicked(object sender, RoutedEventArgs e)
        {
            _suppressReconnect = true;
            _reconnectTimer.Stop();
            StopPolling();
            await LeaveCurrentVoiceRoomAsync();
            await LeaveCurrentRoomAsync();
            if (_apiClient != null && !string.IsNullOrWhiteSpace(_sessionToken))
            {
                try
                {
                    await _apiClient.LogoutAsync(_sessionToken);
                }
                catch
                {
                }
            }

            // The local session is wiped only after the server calls, because leaving voice and
            // the room and logging out all need the token.
            _messages.Clear();
            _onlineUsers.Clear();
            _voiceParticipants.Clear();
            _rooms.Clear();
            _characters.Clear();
            _displayedMessageIds.Clear();
            _sessionToken = null;
            _username = null;
            _selectedCharacter = null;
            _currentTransport = null;
            _currentVoiceRoomId = null;
            _currentVoiceRoomName = null;
            _lastMessageId = 0;
            _roomsRefreshTimer.Stop();

            // By now _currentTransport and _currentRoomId are both null. If this disconnect raises
            // ConnectionClosed, the handler only sets the status and does not fall back to
            // polling.
            if (_webSocketClient != null)
            {
                await _webSocketClient.DisconnectAsync();
            }

            HeaderCharacterTextBlock.Visibility = Visibility.Collapsed;
            HeaderCharacterTextBlock.Text = string.Empty;
            UsernameTextBox.Clear();
            PasswordTextBox.Clear();
            SetView(ClientView.Login);
            SetStatus("Sesion cerrada.");
            _suppressReconnect = false;
        }

        /// <summary>
        /// Leaving a room means rejoining the default room. When the user is already in the default
        /// room, or in no room, nothing happens.
        /// </summary>
        private async void OnLeaveRoomClicked(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_currentRoomId) || string.Equals(_currentRoomId, _settings.DefaultRoomId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await JoinRoomByIdAsync(_settings.DefaultRoomId, string.Empty);
            SetStatus("Regresaste a la sala General.");
        }

        private void OnWindowDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnCloseWindowClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Asks the server to admit the session to the room, which returns the room and a WebSocket
        /// URL, then hands both to ConnectToRoomAsync. A null password is sent as empty, and a
        /// failure reply becomes a simplified status message.
        /// </summary>
        private async Task JoinRoomByIdAsync(string roomId, string password)
        {
            if (!EnsureAuthenticatedCharacter())
            {
                return;
            }

            try
            {
                SetBusyState(true, "Conectando a sala...");
                var response = await _apiClient.JoinRoomAsync(_sessionToken, roomId, password ?? string.Empty);
                if (response == null || !response.success || response.room == null)
                {
                    SetStatus(SimplifyStatusMessage(response?.message, "No se pudo entrar a la sala."));
                    return;
                }

                await ConnectToRoomAsync(response.room.RoomId, response.room.Name, response.webSocketUrl, password ?? string.Empty);
            }
            catch (Exception ex)
            {
                SetStatus("Error al entrar a la sala: " + DescribeClientError(ex));
            }
            finally
            {
                SetBusyState(false, null);
            }
        }

        /// <summary>
        /// Switches the window to a new room. It resets message state, stops polling, leaves the
        /// old room, records the new room, then connects by WebSocket. Any exception, including a
        /// bad URL, falls back to polling. If polling also throws, the exception reaches the
        /// caller.
        /// </summary>
        private async Task ConnectToRoomAsync(string roomId, string roomName, string webSocketUrl, string password)
        {
            // State is reset before the old room is left, so that nothing from the old room stays
            // mixed into the new list.
            _messages.Clear();
            _onlineUsers.Clear();
            _displayedMessageIds.Clear();
            _lastMessageId = 0;

            StopPolling();
            await LeaveCurrentRoomAsync();

            _currentRoomId = roomId;
            _currentRoomName = roomName;
            _currentRoomPassword = password ?? string.Empty;
            // The room fields are set before connecting, so a socket that closes during the
            // connect still knows which room to fall back to.
            FocusCurrentRoomInList();

            try
            {
                // NormalizeWebSocketUrl throws on a blank or malformed URL. Such a URL therefore
                // leads to polling, like a failed connect does.
                var normalizedWebSocketUrl = NormalizeWebSocketUrl(webSocketUrl);
                await _webSocketClient.ConnectAsync(normalizedWebSocketUrl);
                _reconnectTimer.Stop();
                _currentTransport = "websocket";
                UpdateHeaderForChat();
                SetStatus("Entraste a la sala " + roomName + ".");
            }
            catch
            {
                // A failure here is not caught, so JoinRoomByIdAsync or
                // TryReconnectCurrentRoomAsync reports it instead.
                await ConnectToRoomByPollingAsync(roomId, roomName, password);
            }
        }

        /// <summary>
        /// Opens the polling transport. The server reply carries the initial messages and online
        /// users, and may give a canonical room id and name that replace the ones passed in. An
        /// unsuccessful reply throws, so callers can schedule a reconnect.
        /// </summary>
        private async Task ConnectToRoomByPollingAsync(string roomId, string roomName, string password)
        {
            StopPolling();

            var response = await _apiClient.ConnectPollingAsync(_sessionToken, roomId, password ?? string.Empty);
            if (response == null || !response.success)
            {
                throw new InvalidOperationException(SimplifyStatusMessage(response?.message, "No se pudo establecer la conexion."));
            }

            _currentTransport = "polling";
            _currentRoomId = response.room?.RoomId ?? roomId;
            _currentRoomName = response.room?.Name ?? roomName;
            _currentRoomPassword = password ?? string.Empty;
            _reconnectTimer.Stop();
            // The reset is repeated here because this method is also reached from
            // TryFallbackToPollingAsync, which does not go through ConnectToRoomAsync.
            _messages.Clear();
            _onlineUsers.Clear();
            _displayedMessageIds.Clear();
            _lastMessageId = 0;
            FocusCurrentRoomInList();

            foreach (var message in response.messages ?? new List<Dictionary<string, object>>())
            {
                AddChatLine(message);
            }

            ApplyOnlineUsers(response.onlineUsers);
            UpdateHeaderForChat();
            SetStatus("Entraste a la sala " + _currentRoomName + ".");
            ScrollMessagesToEnd();
            StartPollingLoop(password ?? string.Empty);
        }

        /// <summary>
        /// Sends the text box contents to the current room. Text starting with a slash goes to the
        /// command parser instead. The text is not added to the list here; the list only grows when
        /// received data reaches AddChatLine.
        /// </summary>
        private async Task SendCurrentMessageAsync()
        {
            if (string.IsNullOrWhiteSpace(MessageTextBox.Text) || string.IsNullOrWhiteSpace(_currentRoomId))
            {
                return;
            }

            var text = MessageTextBox.Text.Trim();
            // The box is cleared before the send, so it is already empty for the next message
            // while the request runs.
            MessageTextBox.Clear();
            if (await TryExecuteSlashCommandAsync(text))
            {
                return;
            }

            try
            {
                // With polling the message goes out over HTTP and a failure reply only sets the
                // status. With the socket, SendChatAsync is used and exceptions reach the catch
                // below.
                if (string.Equals(_currentTransport, "polling", StringComparison.OrdinalIgnoreCase))
                {
                    var response = await _apiClient.SendPollingMessageAsync(_sessionToken, _currentRoomId, text);
                    if (response == null || !response.success)
                    {
                        SetStatus(SimplifyStatusMessage(response?.message, "No se pudo enviar el mensaje."));
                    }
                    return;
                }

                await _webSocketClient.SendChatAsync(text);
            }
            catch (Exception ex)
            {
                SetStatus("No se pudo enviar el mensaje: " + DescribeClientError(ex));
            }
        }

        /// <summary>
        /// Handles one decoded socket frame on the UI thread. "connected" replaces the message list
        /// with the history it carries, "presence" replaces the online user list, and "chat" or
        /// "system" appends a single line. Frames of any other type are ignored.
        /// </summary>
        private void OnSocketMessageReceived(Dictionary<string, object> payload)
        {
            // Invoke blocks the socket's calling thread until the UI work is done, so frames are
            // applied one at a time and in arrival order.
            Dispatcher.Invoke(new Action(delegate
            {
                var type = ReadString(payload, "type");
                if (string.Equals(type, "connected", StringComparison.OrdinalIgnoreCase))
                {
                    _messages.Clear();
                    object historyValue;
                    if (TryGetValueInsensitive(payload, "history", out historyValue))
                    {
                        var history = historyValue as System.Collections.IEnumerable;
                        if (history != null)
                        {
                            foreach (var item in history.OfType<Dictionary<string, object>>())
                            {
                                AddChatLine(item);
                            }
                        }
                    }
                    ScrollMessagesToEnd();
                }
                else if (string.Equals(type, "presence", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike ApplyOnlineUsers, this presence path adds entries whose character
                    // name is blank.
                    _onlineUsers.Clear();
                    object onlineUsersValue;
                    if (TryGetValueInsensitive(payload, "onlineUsers", out onlineUsersValue))
                    {
                        var onlineUsers = onlineUsersValue as System.Collections.IEnumerable;
                        if (onlineUsers != null)
                        {
                            foreach (var user in onlineUsers.OfType<Dictionary<string, object>>())
                            {
                                _onlineUsers.Add(new OnlineUserItem
                                {
                                    CharacterName = ReadString(user, "characterName"),
                                    IsAdmin = ReadBool(user, "isAdmin"),
                                    IsOwner = ReadBool(user, "isOwner")
                                });
                            }
                        }
                    }
                }
                else if (string.Equals(type, "chat", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "system", StringComparison.OrdinalIgnoreCase))
                {
                    AddChatLine(payload);
                    ScrollMessagesToEnd();
                }
            }));
        }

        /// <summary>
        /// A socket that closes while it is the active transport in a room triggers a fallback to
        /// polling. In any other state, for example after logout has cleared the room, only the
        /// status text changes.
        /// </summary>
        private void OnSocketConnectionClosed(string reason)
        {
            Dispatcher.Invoke(new Action(delegate
            {
                if (string.Equals(_currentTransport, "websocket", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(_currentRoomId))
                {
                    TryFallbackToPollingAsync(reason);
                    return;
                }

                SetStatus("Se perdio la conexion con la sala.");
            }));
        }

        /// <summary>
        /// Reopens the current room by polling with the stored room fields. If that throws, the
        /// reconnect timer is scheduled with the error text.
        /// </summary>
        private async Task TryFallbackToPollingAsync(string reason)
        {
            try
            {
                await ConnectToRoomByPollingAsync(_currentRoomId, _currentRoomName, _currentRoomPassword ?? string.Empty);
            }
            catch (Exception ex)
            {
                ScheduleReconnect("Conexion perdida. Reintentando... " + DescribeClientError(ex));
                // When the socket gave a close reason, the longer message from ScheduleReconnect
                // is replaced with a short one.
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    SetStatus("Conexion perdida. Reintentando...");
                }
            }
        }

        /// <summary>
        /// Turns one message dictionary into a ChatLine. Keys are read case-insensitively. A
        /// missing timestamp becomes the current time, and "system" messages are shown with the
        /// sender "SYSTEM". A blank sender shows as "?".
        /// </summary>
        private void AddChatLine(Dictionary<string, object> payload)
        {
            var type = ReadString(payload, "type");
            var sender = ReadString(payload, "senderCharacter");
            var text = ReadString(payload, "message");
            var timestamp = ReadTimestamp(payload, "sentAtUtc");
            var messageId = 0L;

            object messageIdValue;
            // A message whose id parses and is already in the set is skipped, but it still raises
            // _lastMessageId. If the id is missing or does not parse, messageId ends as 0 and the
            // line is always added. For example, ids 10, 11 and then 11 again show two lines and
            // leave _lastMessageId at 11.
            if (TryGetValueInsensitive(payload, "messageId", out messageIdValue) && messageIdValue != null &&
                long.TryParse(Convert.ToString(messageIdValue), out messageId) &&
                !_displayedMessageIds.Add(messageId))
            {
                _lastMessageId = Math.Max(_lastMessageId, messageId);
                return;
            }

            if (string.Equals(type, "system", StringComparison.OrdinalIgnoreCase))
            {
                sender = "SYSTEM";
            }

            _messages.Add(new ChatLine
            {
                Type = type,
                SenderCharacter = string.IsNullOrWhiteSpace(sender) ? "?" : sender,
                IsAdmin = ReadBool(payload, "isAdmin"),
                IsOwner = ReadBool(payload, "isOwner"),
                Message = text,
                SentAtText = timestamp.ToString("HH:mm")
            });

            // Only a positive id advances the poll cursor, so messages without ids never move it.
            if (messageId > 0)
            {
                _lastMessageId = Math.Max(_lastMessageId, messageId);
            }
        }

        /// <summary>
        /// Starts a background loop that polls for messages every 1.5 seconds. A successful reply
        /// adds messages and users on the UI thread. A failure reply hands off to session expiry or
        /// room access loss and ends the loop. An exception schedules a reconnect and ends the
        /// loop. Any restart goes through ConnectToRoomAsync, which tries WebSocket first.
        /// </summary>
        private void StartPollingLoop(string password)
        {
            StopPolling();
            _pollingCancellationTokenSource = new CancellationTokenSource();
            var token = _pollingCancellationTokenSource.Token;

            // The token is captured locally, so each UI callback checks the cancellation of its
            // own loop even after StopPolling has replaced or cleared the field.
            Task.Run(async delegate
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // The room id and cursor are read from the fields on each pass, so the
                        // request uses whatever the UI thread last stored there.
                        var response = await _apiClient.GetPollingMessagesAsync(_sessionToken, _currentRoomId, _lastMessageId);
                        if (response != null && response.success)
                        {
                            await Dispatcher.InvokeAsync(new Action(delegate
                            {
                                // A reply that arrives after StopPolling belongs to the room that
                                // was left, so it is dropped.
                                if (token.IsCancellationRequested)
                                {
                                    return;
                                }

                                foreach (var message in response.messages ?? new List<Dictionary<string, object>>())
                                {
                                    AddChatLine(message);
                                }

                                ApplyOnlineUsers(response.onlineUsers);
                                ScrollMessagesToEnd();
                            }));
                        }
                        else if (response != null && !response.success)
                        {
                            await Dispatcher.InvokeAsync(new Action(delegate
                            {
                                if (token.IsCancellationRequested)
                                {
                                    return;
                                }

                                if (IsSessionInvalidMessage(response.message))
                                {
                                    HandleSessionExpiredAsync(response.message);
                                    return;
                                }

                                HandleRoomAccessLostAsync(response.message ?? "Ya no tienes acceso a esta sala.");
                            }));
                            // The loop ends after a failure reply. Session expiry or the rejoin of
                            // the default room then sets up the next transport.
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Network errors do not retry inside the loop. They hand over to the
                        // reconnect timer, which rejoins the room through the API every 5 seconds.
                        await Dispatcher.InvokeAsync(new Action(delegate
                        {
                            if (token.IsCancellationRequested)
                            {
                                return;
                            }

                            ScheduleReconnect("Servidor no disponible. Reintentando... " + DescribeClientError(ex));
                        }));
                        break;
                    }

                    // If polling is stopped during this wait, Task.Delay throws a cancellation
                    // exception outside the try, and that ends the task.
                    await Task.Delay(1500, token);
                }
            }, token);
        }

        /// <summary>
        /// Cancels and disposes the current loop's token source and clears the field. When no loop
        /// is running it does nothing, so every room change can call it first.
        /// </summary>
        private void StopPolling()
        {
            if (_pollingCancellationTokenSource == null)
            {
                return;
            }

            try
            {
                _pollingCancellationTokenSource.Cancel();
            }
            catch
            {
            }
            finally
            {
                _pollingCancellationTokenSource.Dispose();
                _pollingCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Only the polling transport is told to disconnect on the server, and errors from that
        /// call are ignored. The socket is not touched here. The room fields are cleared in every
        /// case, so later reconnect attempts find no room.
        /// </summary>
        private async Task LeaveCurrentRoomAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentRoomId))
            {
                return;
            }

            if (string.Equals(_currentTransport, "polling", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await _apiClient.DisconnectPollingAsync(_sessionToken, _currentRoomId);
                }
                catch
                {
                }
            }

            _currentRoomId = null;
            _currentRoomName = null;
            _currentRoomPassword = null;
        }

        /// <summary>
        /// Does nothing without a joined voice room or a session token, which is why every caller
        /// leaves voice before it clears the token. Server errors are ignored, and the finally
        /// block stops audio and resets the voice state in every case.
        /// </summary>
        private async Task LeaveCurrentVoiceRoomAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentVoiceRoomId) || string.IsNullOrWhiteSpace(_sessionToken))
            {
                return;
            }

            try
            {
                try
                {
                    await _apiClient.LeaveVoiceRoomAsync(_sessionToken, _currentVoiceRoomId);
                }
                catch
                {
                }
            }
            finally
            {
                if (_voiceAudioClient != null)
                {
                    await _voiceAudioClient.StopAsync();
                }

                _currentVoiceRoomId = null;
                _currentVoiceRoomName = null;
                VoiceChannelTextBlock.Text = "Sin canal de voz";
                _voiceParticipants.Clear();
                UpdateVoiceControls();
            }
        }

        /// <summary>
        /// Replaces the online list with the given users, skipping entries with a blank character
        /// name. Null input leaves the list empty.
        /// </summary>
        private void ApplyOnlineUsers(IEnumerable<Dictionary<string, object>> users)
        {
            _onlineUsers.Clear();
            foreach (var user in users ?? Enumerable.Empty<Dictionary<string, object>>())
            {
                var name = ReadString(user, "characterName");
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _onlineUsers.Add(new OnlineUserItem
                    {
                        CharacterName = name,
                        IsAdmin = ReadBool(user, "isAdmin"),
                        IsOwner = ReadBool(user, "isOwner")
                    });
                }
            }
        }

        /// <summary>
        /// Fills the participant list for the selected room, or for the current room when nothing
        /// is selected. It then labels the joined voice channel and shows the voice panels only
        /// when the selected room has voice enabled.
        /// </summary>
        private void ApplyVoicePanelForCurrentSelection()
        {
            var selectedRoom = RoomsListBox.SelectedItem as RoomItem;
            var targetRoomId = selectedRoom?.RoomId ?? _currentRoomId;
            var matchingVoiceRoom = _voiceRoomsCache.FirstOrDefault(item => string.Equals(item.linkedTextRoomId, targetRoomId, StringComparison.OrdinalIgnoreCase));
            var voiceVisible = selectedRoom != null && selectedRoom.VoiceEnabled;

            _voiceParticipants.Clear();
            foreach (var participant in matchingVoiceRoom?.voiceParticipants ?? new List<VoiceParticipantItem>())
            {
                if (!string.IsNullOrWhiteSpace(participant.characterName))
                {
                    // Participants marked as speaking get a "> " prefix, so a speaking "Nova"
                    // shows as "> Nova".
                    _voiceParticipants.Add((participant.isSpeaking ? "> " : string.Empty) + participant.characterName);
                }
            }

            // The label follows the joined voice room, not the selection. If voice is joined in
            // room 5 while room 7 is selected, the list shows room 7's participants and the label
            // shows room 5 with its online count.
            var matchingVoiceForCurrentRoom = _voiceRoomsCache.FirstOrDefault(item => string.Equals(item.linkedTextRoomId, _currentVoiceRoomId, StringComparison.OrdinalIgnoreCase));
            VoiceChannelTextBlock.Text = matchingVoiceForCurrentRoom == null
                ? "Sin canal de voz"
                : "En voz: " + matchingVoiceForCurrentRoom.name + " (" + matchingVoiceForCurrentRoom.voiceOnlineCount + ")";

            VoiceInfoPanel.Visibility = voiceVisible ? Visibility.Visible : Visibility.Collapsed;
            VoiceControlsPanel.Visibility = voiceVisible ? Visibility.Visible : Visibility.Collapsed;
            UpdateVoiceControls();
        }

        /// <summary>
        /// Sets button labels and enabled states from the selected room and the audio client. Join
        /// is available only for rooms with voice enabled, and mute and volume also need audio to
        /// be running. The join label follows IsRunning, not _currentVoiceRoomId.
        /// </summary>
        private void UpdateVoiceControls()
        {
            var selectedRoom = RoomsListBox.SelectedItem as RoomItem;
            var selectedVoiceEnabled = selectedRoom != null && selectedRoom.VoiceEnabled;
            var voiceRunning = _voiceAudioClient != null && _voiceAudioClient.IsRunning;
            var muted = _voiceAudioClient != null && _voiceAudioClient.IsMuted;

            ToggleMuteVoiceButton.Content = muted ? "UNMUTE" : "MUTE";
            ToggleVoiceJoinButton.Content = voiceRunning ? "SALIR VOZ" : "UNIR VOZ";
            ToggleVoiceJoinButton.IsEnabled = selectedVoiceEnabled;
            ActiveVoiceControlsPanel.Visibility = selectedVoiceEnabled && voiceRunning ? Visibility.Visible : Visibility.Collapsed;
            ToggleMuteVoiceButton.IsEnabled = selectedVoiceEnabled && voiceRunning;
            VoiceVolumeSlider.IsEnabled = selectedVoiceEnabled && voiceRunning;
        }

        /// <summary>
        /// Shows exactly one of the three views, and shows the logout button only in the chat view.
        /// The header title is reset here, and UpdateHeaderForChat later replaces it with the room
        /// name.
        /// </summary>
        private void SetView(ClientView view)
        {
            LoginView.Visibility = view == ClientView.Login ? Visibility.Visible : Visibility.Collapsed;
            CharacterView.Visibility = view == ClientView.Character ? Visibility.Visible : Visibility.Collapsed;
            ChatView.Visibility = view == ClientView.Chat ? Visibility.Visible : Visibility.Collapsed;
            LogoutButton.Visibility = view == ClientView.Chat ? Visibility.Visible : Visibility.Collapsed;
            HeaderTitleTextBlock.Text = "CHAT GLOBAL";
        }

        /// <summary>
        /// The general room shows the room list and its actions, with the connected users panel in
        /// grid row 3. Any other room hides them, shows the leave button, and lets the users panel
        /// start at row 0 and span four rows.
        /// </summary>
        private void UpdateHeaderForChat()
        {
            HeaderTitleTextBlock.Text = string.IsNullOrWhiteSpace(_currentRoomName) ? "CHAT GLOBAL" : _currentRoomName.ToUpperInvariant();
            HeaderCharacterTextBlock.Text = "• " + _selectedCharacter;
            HeaderCharacterTextBlock.Visibility = string.IsNullOrWhiteSpace(_selectedCharacter) ? Visibility.Collapsed : Visibility.Visible;
            var isGeneralRoom = IsGeneralRoom();
            LeaveRoomButton.Visibility = isGeneralRoom ? Visibility.Collapsed : Visibility.Visible;
            RoomsHeaderTextBlock.Visibility = isGeneralRoom ? Visibility.Visible : Visibility.Collapsed;
            RoomsListBox.Visibility = isGeneralRoom ? Visibility.Visible : Visibility.Collapsed;
            RoomsActionsPanel.Visibility = isGeneralRoom ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetRow(ConnectedUsersBorder, isGeneralRoom ? 3 : 0);
            Grid.SetRowSpan(ConnectedUsersBorder, isGeneralRoom ? 1 : 4);
        }

        /// <summary>
        /// A room counts as general when there is no room at all, when its id equals the configured
        /// default, or when its name is "General" in any letter case.
        /// </summary>
        private bool IsGeneralRoom()
        {
            if (string.IsNullOrWhiteSpace(_currentRoomId) && string.IsNullOrWhiteSpace(_currentRoomName))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(_settings?.DefaultRoomId) &&
                string.Equals(_currentRoomId, _settings.DefaultRoomId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(_currentRoomName, "General", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Room actions need both a session token and a chosen character. The first missing one is
        /// reported in the status and the method returns false.
        /// </summary>
        private bool EnsureAuthenticatedCharacter()
        {
            if (string.IsNullOrWhiteSpace(_sessionToken))
            {
                SetStatus("Primero debes iniciar sesion.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(_selectedCharacter))
            {
                SetStatus("Primero debes seleccionar un personaje.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Disables or enables the five main action buttons together. A null or blank message
        /// leaves the status text as it is. Nested callers re-enable the buttons when the inner
        /// call's finally block runs.
        /// </summary>
        private void SetBusyState(bool isBusy, string message)
        {
            LoginButton.IsEnabled = !isBusy;
            SelectCharacterButton.IsEnabled = !isBusy;
            JoinRoomButton.IsEnabled = !isBusy;
            CreateRoomButton.IsEnabled = !isBusy;
            SendMessageButton.IsEnabled = !isBusy;

            if (!string.IsNullOrWhiteSpace(message))
            {
                SetStatus(message);
            }
        }

        /// <summary>
        /// Places the window 16 pixels inside the bottom-right corner of the work area. With a work
        /// area right edge of 1920 and a width of 400, Left becomes 1504.
        /// </summary>
        private void PositionWindowBottomRight()
        {
            Rect workArea = SystemParameters.WorkArea;
            Left = workArea.Right - Width - 16;
            Top = workArea.Bottom - Height - 16;
        }

        /// <summary>
        /// Applies the optional design file on top of the XAML look. Any color that is missing or
        /// fails to parse leaves the existing value. Font sizes apply only when they are greater
        /// than 0, and a null window section makes the lifted comparison false.
        /// </summary>
        private void ApplyDesignSettings()
        {
            if (_designSettings == null)
            {
                return;
            }

            ApplyNamedPalette();

            if (TryParseColor(_designSettings.window?.title_font_color, out var titleColor))
            {
                HeaderTitleTextBlock.Foreground = new SolidColorBrush(titleColor);
            }

            if (TryParseColor(_designSettings.window?.subtitle_font_color, out var subtitleColor))
            {
                HeaderCharacterTextBlock.Foreground = new SolidColorBrush(subtitleColor);
            }

            if (TryParseColor(_designSettings.window?.status_font_color, out var statusColor))
            {
                StatusTextBlock.Foreground = new SolidColorBrush(statusColor);
            }

            if (_designSettings.window?.title_font_size > 0)
            {
                HeaderTitleTextBlock.FontSize = _designSettings.window.title_font_size;
            }

            if (_designSettings.window?.subtitle_font_size > 0)
            {
                HeaderCharacterTextBlock.FontSize = _designSettings.window.subtitle_font_size;
            }

            if (_designSettings.window?.status_font_size > 0)
            {
                StatusTextBlock.FontSize = _designSettings.window.status_font_size;
            }
        }

        /// <summary>
        /// Maps design sections onto named elements and window resources. Fallbacks with ?? only
        /// apply when the specific value is null. An empty or invalid specific value does not fall
        /// back; it fails to parse and leaves the XAML default.
        /// </summary>
        private void ApplyNamedPalette()
        {
            ApplyBorderPalette(RootCardBorder, _designSettings.palette?.back_color, _designSettings.palette?.border_dark_color);
            ApplyBorderPalette(MessagesPanelBorder, _designSettings.palette?.panel_alt_color, _designSettings.palette?.border_dark_color);
            ApplyBorderPalette(SidePanelBorder, _designSettings.palette?.panel_color, _designSettings.palette?.border_color);
            ApplyBorderPalette(ConnectedUsersBorder, _designSettings.palette?.panel_color, _designSettings.palette?.border_color);
            ApplyListPalette(RoomsListBox, _designSettings.palette?.panel_alt_color, _designSettings.lists?.room_text_color, _designSettings.palette?.border_color);
            ApplyListPalette(OnlineUsersListBox, _designSettings.palette?.panel_alt_color, _designSettings.lists?.online_text_color, _designSettings.palette?.border_color);
            ApplyListPalette(MessagesListBox, _designSettings.palette?.panel_alt_color, _designSettings.chat?.message_text_color, _designSettings.palette?.border_dark_color);
            ApplyListPalette(VoiceParticipantsListBox, _designSettings.palette?.panel_alt_color, _designSettings.voice?.participants_text_color, _designSettings.palette?.border_color);
            ApplyTextColor(HeaderBulletTextBlock, _designSettings.palette?.accent_color);
            ApplyTextColor(LoginDescriptionTextBlock, _designSettings.window?.subtitle_font_color ?? _designSettings.palette?.muted_text_color);
            ApplyTextColor(CharacterDescriptionTextBlock, _designSettings.window?.subtitle_font_color ?? _designSettings.palette?.muted_text_color);
            ApplyTextColor(VoiceChannelTextBlock, _designSettings.voice?.participants_text_color ?? _designSettings.palette?.muted_text_color);
            ApplyTextColor(RoomsHeaderTextBlock, _designSettings.palette?.text_color);
            ApplyTextColor(VoiceVolumeLabelTextBlock, _designSettings.voice?.volume_text_color ?? _designSettings.palette?.muted_text_color);
            ApplyBorderBackground(VoiceSeparatorBorder, _designSettings.voice?.separator_color ?? _designSettings.palette?.border_color);

            ApplyControlPalette(UsernameTextBox, _designSettings.inputs?.back_color, _designSettings.inputs?.border_color, _designSettings.inputs?.text_color);
            ApplyControlPalette(PasswordTextBox, _designSettings.inputs?.back_color, _designSettings.inputs?.border_color, _designSettings.inputs?.text_color);
            ApplyControlPalette(MessageTextBox, _designSettings.inputs?.back_color, _designSettings.inputs?.border_color, _designSettings.inputs?.text_color);

            ApplyButtonPalette(LoginButton, _designSettings.buttons?.primary_back_color, _designSettings.buttons?.primary_border_color, _designSettings.buttons?.primary_text_color);
            ApplyButtonPalette(SelectCharacterButton, _designSettings.buttons?.primary_back_color, _designSettings.buttons?.primary_border_color, _designSettings.buttons?.primary_text_color);
            ApplyButtonPalette(SendMessageButton, _designSettings.buttons?.primary_back_color, _designSettings.buttons?.primary_border_color, _designSettings.buttons?.primary_text_color);
            ApplyButtonPalette(CreateRoomButton, _designSettings.buttons?.ghost_back_color, _designSettings.buttons?.ghost_border_color, _designSettings.buttons?.ghost_text_color);
            ApplyButtonPalette(JoinRoomButton, _designSettings.buttons?.ghost_back_color, _designSettings.buttons?.ghost_border_color, _designSettings.buttons?.ghost_text_color);
            ApplyButtonPalette(LeaveRoomButton, _designSettings.buttons?.ghost_back_color, _designSettings.buttons?.ghost_border_color, _designSettings.buttons?.ghost_text_color);
            ApplyButtonPalette(LogoutButton, _designSettings.buttons?.ghost_back_color, _designSettings.buttons?.ghost_border_color, _designSettings.buttons?.ghost_text_color);
            ApplyButtonPalette(ToggleVoiceJoinButton, _designSettings.buttons?.ghost_back_color, _designSettings.buttons?.ghost_border_color, _designSettings.buttons?.ghost_text_color);
            ApplyButtonPalette(ToggleMuteVoiceButton, _designSettings.buttons?.ghost_back_color, _designSettings.buttons?.ghost_border_color, _designSettings.buttons?.ghost_text_color);
            ApplyButtonPalette(CloseWindowButton, _designSettings.close_button?.back_color ?? _designSettings.buttons?.ghost_back_color, _designSettings.close_button?.border_color ?? _designSettings.buttons?.ghost_border_color, _designSettings.close_button?.text_color ?? _designSettings.buttons?.ghost_text_color);

            // Brushes are stored under these keys in the window's Resources, replacing any
            // existing entry. Colors that do not parse leave the entry unchanged.
            ApplyBrushResource("MutedBrush", _designSettings.palette?.muted_text_color);
            ApplyBrushResource("HotBrush", _designSettings.palette?.hot_color);
            ApplyBrushResource("CharacterPrimaryTextBrush", _designSettings.character_cards?.text_color);
            ApplyBrushResource("CharacterDescriptionBrush", _designSettings.character_cards?.description_color);
            ApplyBrushResource("ScrollBarTrackBrush", _designSettings.lists?.scrollbar_track_color);
            ApplyBrushResource("ScrollBarThumbBrush", _designSettings.lists?.scrollbar_thumb_color);
            ApplyBrushResource("ScrollBarThumbHoverBrush", _designSettings.lists?.scrollbar_thumb_hover_color);
            // The scrollbar width is stored as a double only when it is positive.
            if (_designSettings.lists?.scrollbar_width > 0)
            {
                Resources["ScrollBarWidthValue"] = (double)_designSettings.lists.scrollbar_width;
            }

            ApplyCharacterItemStyle();
        }

        private void ApplyBorderPalette(Border border, string backgroundColor, string borderColor)
        {
            if (border == null)
            {
                return;
            }

            if (TryParseColor(backgroundColor, out var background))
            {
                border.Background = new SolidColorBrush(background);
            }

            if (TryParseColor(borderColor, out var borderBrushColor))
            {
                border.BorderBrush = new SolidColorBrush(borderBrushColor);
            }
        }

        /// <summary>
        /// Handles Control elements; the TextBlock overload below is needed because TextBlock is
        /// not a Control.
        /// </summary>
        private void ApplyTextColor(Control control, string textColor)
        {
            if (control == null)
            {
                return;
            }

            if (TryParseColor(textColor, out var color))
            {
                control.Foreground = new SolidColorBrush(color);
            }
        }

        private void ApplyTextColor(System.Windows.Controls.TextBlock textBlock, string textColor)
        {
            if (textBlock == null)
            {
                return;
            }

            if (TryParseColor(textColor, out var color))
            {
                textBlock.Foreground = new SolidColorBrush(color);
            }
        }

        private void ApplyControlPalette(Control control, string backgroundColor, string borderColor, string textColor)
        {
            if (control == null)
            {
                return;
            }

            if (TryParseColor(backgroundColor, out var background))
            {
                control.Background = new SolidColorBrush(background);
            }

            if (TryParseColor(borderColor, out var borderBrushColor))
            {
                control.BorderBrush = new SolidColorBrush(borderBrushColor);
            }

            if (TryParseColor(textColor, out var foreground))
            {
                control.Foreground = new SolidColorBrush(foreground);
            }
        }

        /// <summary>
        /// Buttons are plain Controls to ApplyControlPalette, so this only forwards its arguments
        /// in the same order.
        /// </summary>
        private void ApplyButtonPalette(Button button, string backgroundColor, string borderColor, string textColor)
        {
            ApplyControlPalette(button, backgroundColor, borderColor, textColor);
        }

        /// <summary>
        /// Builds a ListBoxItem template in code: a rounded Border named "Root" around a
        /// ContentPresenter. A trigger swaps Root's background and border while the item is
        /// selected. Colors come from the design file, or from fixed fallback values when they are
        /// missing or invalid. The template replaces the default selection look of the character
        /// list.
        /// </summary>
        private void ApplyCharacterItemStyle()
        {
            var background = CreateBrush(_designSettings.character_cards?.back_color, "#220714");
            var border = CreateBrush(_designSettings.character_cards?.border_color, "#7A1E2E");
            var selectedBackground = CreateBrush(_designSettings.character_cards?.selected_back_color, "#34100F");
            var selectedBorder = CreateBrush(_designSettings.character_cards?.selected_border_color, "#FF5B57");

            var style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(MarginProperty, new Thickness(0, 0, 0, 6)));

            var template = new ControlTemplate(typeof(ListBoxItem));
            var root = new FrameworkElementFactory(typeof(Border));
            root.Name = "Root";
            root.SetValue(Border.PaddingProperty, new Thickness(9));
            root.SetValue(Border.BackgroundProperty, background);
            root.SetValue(Border.BorderBrushProperty, border);
            root.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            root.AppendChild(content);

            template.VisualTree = root;

            // The setters target "Root" by name, so the name given to the border factory above
            // must match.
            var selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, selectedBackground, "Root"));
            selectedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, selectedBorder, "Root"));
            template.Triggers.Add(selectedTrigger);

            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            CharacterListBox.ItemContainerStyle = style;
        }

        /// <summary>
        /// Takes the text color before the border color, unlike ApplyControlPalette, and reorders
        /// the arguments when it forwards them.
        /// </summary>
        private void ApplyListPalette(Control control, string backgroundColor, string textColor, string borderColor)
        {
            ApplyControlPalette(control, backgroundColor, borderColor, textColor);
        }

        private void ApplyBorderBackground(Border border, string backgroundColor)
        {
            if (border == null)
            {
                return;
            }

            if (TryParseColor(backgroundColor, out var background))
            {
                border.Background = new SolidColorBrush(background);
            }
        }

        /// <summary>
        /// Parses any string that WPF's ColorConverter accepts, such as named colors or hex forms.
        /// Blank input or any conversion exception returns false with a default Color.
        /// </summary>
        private static bool TryParseColor(string colorValue, out Color color)
        {
            color = default(Color);
            if (string.IsNullOrWhiteSpace(colorValue))
            {
                return false;
            }

            try
            {
                color = (Color)ColorConverter.ConvertFromString(colorValue);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the configured color, then the fallback, and returns a transparent brush only when
        /// neither parses.
        /// </summary>
        private static SolidColorBrush CreateBrush(string colorValue, string fallbackColorValue)
        {
            Color color;
            if (TryParseColor(colorValue, out color))
            {
                return new SolidColorBrush(color);
            }

            Color fallbackColor;
            if (TryParseColor(fallbackColorValue, out fallbackColor))
            {
                return new SolidColorBrush(fallbackColor);
            }

            return new SolidColorBrush(Colors.Transparent);
        }

        private void ApplyBrushResource(string key, string colorValue)
        {
            Color color;
            if (!TryParseColor(colorValue, out color))
            {
                return;
            }

            Resources[key] = new SolidColorBrush(color);
        }

        private void SetStatus(string text)
        {
            StatusTextBlock.Text = text;
        }

        private void ScrollMessagesToEnd()
        {
            if (_messages.Count > 0)
            {
                MessagesListBox.ScrollIntoView(_messages[_messages.Count - 1]);
            }
        }

        /// <summary>
        /// Checks the WebSocket URL from the server and rewrites it when the server advertised a
        /// local or wildcard host. In that case the host and port come from BaseHttpUrl and the
        /// scheme becomes wss for https or ws otherwise, while path and query are kept. For
        /// example, ws on localhost port 5000 with path /chat and an https base on its default port
        /// becomes wss on the base host, port 443, path /chat.
        /// </summary>
        private string NormalizeWebSocketUrl(string webSocketUrl)
        {
            if (string.IsNullOrWhiteSpace(webSocketUrl))
            {
                throw new InvalidOperationException("El servidor no devolvio una URL WebSocket.");
            }

            Uri resolvedWebSocketUri;
            if (!Uri.TryCreate(webSocketUrl, UriKind.Absolute, out resolvedWebSocketUri))
            {
                throw new InvalidOperationException("La URL WebSocket recibida no es valida: " + webSocketUrl);
            }

            Uri baseHttpUri;
            if (!Uri.TryCreate(_settings.BaseHttpUrl, UriKind.Absolute, out baseHttpUri))
            {
                return webSocketUrl;
            }

            // A URL with a real remote host, or a base URL that does not parse, is returned
            // exactly as received.
            if (!ShouldReplaceSocketHost(resolvedWebSocketUri.Host))
            {
                return webSocketUrl;
            }

            var builder = new UriBuilder(resolvedWebSocketUri);
            builder.Scheme = baseHttpUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
            builder.Host = baseHttpUri.Host;
            builder.Port = baseHttpUri.Port;
            return builder.Uri.ToString();
        }

        private static bool ShouldReplaceSocketHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return true;
            }

            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("0.0.0.0", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("+", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("*", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            IPAddress ipAddress;
            return IPAddress.TryParse(host, out ipAddress) && IPAddress.IsLoopback(ipAddress);
        }

        /// <summary>
        /// Returns null when the payload is null, the key is missing or the value is null. Any
        /// other value is turned into text with Convert.ToString.
        /// </summary>
        private static string ReadString(Dictionary<string, object> payload, string key)
        {
            object value;
            if (payload == null || !TryGetValueInsensitive(payload, key, out value) || value == null)
            {
                return null;
            }

            return Convert.ToString(value);
        }

        /// <summary>
        /// Tries an exact key lookup first and only then scans for a case-insensitive match, taking
        /// the first one found.
        /// </summary>
        private static bool TryGetValueInsensitive(Dictionary<string, object> payload, string key, out object value)
        {
            if (payload.TryGetValue(key, out value))
            {
                return true;
            }

            // When nothing matches, FirstOrDefault returns a default pair whose Key is null, and
            // the blank check below turns that into "not found".
            var matchingKey = payload.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(matchingKey.Key))
            {
                value = matchingKey.Value;
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Returns a local time for display. A missing value or one that cannot be read becomes the
        /// current local time.
        /// </summary>
        private static DateTime ReadTimestamp(Dictionary<string, object> payload, string key)
        {
            var raw = ReadString(payload, key);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return DateTime.Now;
            }

            DateTime parsed;
            // Parsing uses the current culture. A result without zone information has Kind
            // Unspecified, which ToLocalTime treats as UTC.
            if (DateTime.TryParse(raw, out parsed))
            {
                return parsed.ToLocalTime();
            }

            // Handles the "/Date(ms)/" form, with or without an offset. For
            // "/Date(1700000000000+0100)/" the wrapper is stripped, the part after '+' is cut, and
            // 1700000000000 ms are added to the Unix epoch; the offset is ignored.
            if (raw.StartsWith("/Date(", StringComparison.OrdinalIgnoreCase) && raw.EndsWith(")/", StringComparison.OrdinalIgnoreCase))
            {
                var inner = raw.Substring(6, raw.Length - 8);
                // The '-' search starts at index 1, so a leading minus stays with the number for
                // dates before 1970.
                var signIndex = inner.IndexOf('+');
                if (signIndex < 0)
                {
                    signIndex = inner.IndexOf('-', 1);
                }
                if (signIndex > 0)
                {
                    inner = inner.Substring(0, signIndex);
                }

                long milliseconds;
                if (long.TryParse(inner, NumberStyles.Integer, CultureInfo.InvariantCulture, out milliseconds))
                {
                    var unixEpoch = new DateTime(1970, 1, 1);
                    var utcDate = unixEpoch.AddMilliseconds(milliseconds);
                    return utcDate.ToLocalTime();
                }
            }

            return DateTime.Now;
        }

        /// <summary>
        /// True only when the value's text parses as a boolean true, so "True" and "true" count but
        /// "1" does not.
        /// </summary>
        private static bool ReadBool(Dictionary<string, object> payload, string key)
        {
            object value;
            if (payload == null || !TryGetValueInsensitive(payload, key, out value) || value == null)
            {
                return false;
            }

            bool parsed;
            return bool.TryParse(Convert.ToString(value), out parsed) && parsed;
        }

        /// <summary>
        /// Joins the double-clicked room by its numeric id. A protected room asks for its password
        /// first, and cancelling the dialog does nothing.
        /// </summary>
        private async void OnRoomsListBoxMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var room = RoomsListBox.SelectedItem as RoomItem;
            if (room == null)
            {
                return;
            }

            if (room.HasPassword)
            {
                var dialog = new JoinRoomWindow { Owner = this };
                dialog.SetRoomId(room.NumericRoomId.ToString(CultureInfo.InvariantCulture));
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                await JoinRoomByIdAsync(dialog.RoomId, dialog.RoomPassword);
                return;
            }

            await JoinRoomByIdAsync(room.NumericRoomId.ToString(CultureInfo.InvariantCulture), string.Empty);
        }

        private void OnRoomsListBoxSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ApplyVoicePanelForCurrentSelection();
        }

        /// <summary>
        /// Refreshes the room and voice lists every 4 seconds, but only while the chat view is
        /// visible.
        /// </summary>
        private async void OnRoomsRefreshTimerTick(object sender, EventArgs e)
        {
            if (ChatView.Visibility != Visibility.Visible)
            {
                return;
            }

            await RefreshRoomsSafeAsync();
            await RefreshVoiceRoomsSafeAsync();
        }

        private async void OnReconnectTimerTick(object sender, EventArgs e)
        {
            await TryReconnectCurrentRoomAsync();
        }

        /// <summary>
        /// Selects and scrolls to the current room. It matches either RoomId or the numeric id as
        /// text, because after a reconnect _currentRoomId holds the numeric form.
        /// </summary>
        private void FocusCurrentRoomInList()
        {
            if (_rooms.Count == 0)
            {
                return;
            }

            var room = _rooms.FirstOrDefault(item => string.Equals(item.RoomId, _currentRoomId, StringComparison.OrdinalIgnoreCase) ||
                                                     string.Equals(item.NumericRoomId.ToString(CultureInfo.InvariantCulture), _currentRoomId, StringComparison.OrdinalIgnoreCase));
            if (room != null)
            {
                RoomsListBox.SelectedItem = room;
                RoomsListBox.ScrollIntoView(room);
            }

            ApplyVoicePanelForCurrentSelection();
        }

        /// <summary>
        /// Reports the server's message and moves the user back to the default room, unless the
        /// user is already there or has no session or character.
        /// </summary>
        private async Task HandleRoomAccessLostAsync(string message)
        {
            if (_isHandlingRoomAccessLoss)
            {
                return;
            }

            _isHandlingRoomAccessLoss = true;
            try
            {
                SetStatus(message);

                if (!string.IsNullOrWhiteSpace(_sessionToken) &&
                    !string.IsNullOrWhiteSpace(_selectedCharacter) &&
                    !string.Equals(_currentRoomId, _settings.DefaultRoomId, StringComparison.OrdinalIgnoreCase))
                {
                    await JoinRoomByIdAsync(_settings.DefaultRoomId, string.Empty);
                }
            }
            finally
            {
                _isHandlingRoomAccessLoss = false;
            }
        }

        /// <summary>
        /// Starts the 5-second reconnect timer only when a session, a character and a room exist
        /// and teardown is not in progress. A timer that is already running is left as it is, so
        /// repeated failures do not reset its interval.
        /// </summary>
        private void ScheduleReconnect(string message)
        {
            if (_suppressReconnect || string.IsNullOrWhiteSpace(_sessionToken) || string.IsNullOrWhiteSpace(_selectedCharacter) || string.IsNullOrWhiteSpace(_currentRoomId))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(message))
            {
                SetStatus(message);
            }

            if (!_reconnectTimer.IsEnabled)
            {
                _reconnectTimer.Start();
            }
        }

        /// <summary>
        /// Runs on each reconnect tick. It asks the server to rejoin the current room with the
        /// stored password, and on success reconnects through ConnectToRoomAsync, which stops the
        /// timer once a transport is up. Unclassified failures and exceptions only set the status,
        /// so the next tick tries again.
        /// </summary>
        private async Task TryReconnectCurrentRoomAsync()
        {
            if (_isReconnectInProgress || _suppressReconnect || string.IsNullOrWhiteSpace(_currentRoomId))
            {
                return;
            }

            _isReconnectInProgress = true;
            try
            {
                var response = await _apiClient.JoinRoomAsync(_sessionToken, _currentRoomId, _currentRoomPassword ?? string.Empty);
                if (response == null || !response.success || response.room == null)
                {
                    // A reply whose message contains "Sesion" ends the session locally, and the
                    // timer stops.
                    if (IsSessionInvalidMessage(response?.message))
                    {
                        _reconnectTimer.Stop();
                        await HandleSessionExpiredAsync(response?.message ?? "La sesion del chat expiro.");
                        return;
                    }

                    // When the room no longer exists, the client falls back to the default room.
                    // The default room itself is not handled here, so a missing default room keeps
                    // retrying.
                    if (IsRoomMissingMessage(response?.message) && !string.Equals(_currentRoomId, _settings.DefaultRoomId, StringComparison.OrdinalIgnoreCase))
                    {
                        _reconnectTimer.Stop();
                        await JoinRoomByIdAsync(_settings.DefaultRoomId, string.Empty);
                        SetStatus("La sala anterior ya no existe. Se restauro la conexion en General.");
                        return;
                    }

                    SetStatus("Reconectando al chat...");
                    return;
                }

                // The room is reconnected under its numeric id, which becomes the new
                // _currentRoomId.
                await ConnectToRoomAsync(response.room.NumericRoomId.ToString(CultureInfo.InvariantCulture), response.room.Name, response.webSocketUrl, _currentRoomPassword ?? string.Empty);
                SetStatus("Volviste a conectarte a la sala " + _currentRoomName + ".");
            }
            catch (Exception)
            {
                SetStatus("Intentando reconectar al chat...");
                // keep retrying
            }
            finally
            {
                _isReconnectInProgress = false;
            }
        }

        /// <summary>
        /// Clears the session locally like logout, but sends no logout request and keeps the
        /// username box. The status asks the user to log in again, and reconnect suppression is
        /// lifted at the end.
        /// </summary>
        private async Task HandleSessionExpiredAsync(string message)
        {
            _reconnectTimer.Stop();
            _suppressReconnect = true;
            StopPolling();
            await LeaveCurrentVoiceRoomAsync().ConfigureAwait(true);
            await LeaveCurrentRoomAsync().ConfigureAwait(true);

            _messages.Clear();
            _onlineUsers.Clear();
            _voiceParticipants.Clear();
            _rooms.Clear();
            _characters.Clear();
            _displayedMessageIds.Clear();
            _sessionToken = null;
            _username = null;
            _selectedCharacter = null;
            _currentTransport = null;
            _currentVoiceRoomId = null;
            _currentVoiceRoomName = null;
            _lastMessageId = 0;
            _roomsRefreshTimer.Stop();

            if (_webSocketClient != null)
            {
                await _webSocketClient.DisconnectAsync().ConfigureAwait(true);
            }

            HeaderCharacterTextBlock.Visibility = Visibility.Collapsed;
            HeaderCharacterTextBlock.Text = string.Empty;
            VoiceChannelTextBlock.Text = "Sin canal de voz";
            PasswordTextBox.Clear();
            SetView(ClientView.Login);
            SetStatus("Tu sesion del chat termino. Inicia sesion de nuevo.");
            _suppressReconnect = false;
        }

        /// <summary>
        /// Returns true whenever the text starts with a slash, even for unknown commands, so
        /// command text is never sent as chat. Words are split on spaces with empty entries
        /// dropped. Only the command word is lowercased; the arguments keep their case.
        /// </summary>
        private async Task<bool> TryExecuteSlashCommandAsync(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || !text.StartsWith("/", StringComparison.Ordinal))
            {
                return false;
            }

            var parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return true;
            }

            var command = parts[0].ToLowerInvariant();
            switch (command)
            {
                case "/kick":
                    if (parts.Length < 2)
                    {
                        SetStatus("Uso: /kick PERSONAJE [SALA]");
                        return true;
                    }
                    await ExecuteKickCommandAsync(parts[1], parts.Length >= 3 ? parts[2] : null).ConfigureAwait(true);
                    return true;
                case "/mute":
                    if (parts.Length < 2)
                    {
                        SetStatus("Uso: /mute PERSONAJE [MINUTOS] [SALA]");
                        return true;
                    }
                    // Minutes default to 5. If the third word is an integer it sets the minutes
                    // and a fourth word names the room; otherwise the third word is the room. So
                    // "/mute Target 30 12" mutes for 30 minutes in room 12, while "/mute Target
                    // 12" mutes for 12 minutes in the current room.
                    int minutes = 5;
                    string muteRoomId = null;
                    if (parts.Length >= 3)
                    {
                        int parsedMinutes;
                        if (int.TryParse(parts[2], out parsedMinutes))
                        {
                            minutes = parsedMinutes;
                            if (parts.Length >= 4)
                            {
                                muteRoomId = parts[3];
                            }
                        }
                        else
                        {
                            muteRoomId = parts[2];
                        }
                    }
                    await ExecuteMuteCommandAsync(parts[1], minutes, muteRoomId).ConfigureAwait(true);
                    return true;
                case "/close":
                case "/cerrar":
                    await ExecuteCloseRoomCommandAsync(parts.Length >= 2 ? parts[1] : null).ConfigureAwait(true);
                    return true;
                case "/help":
                    SetStatus("Comandos: /kick PERSONAJE [SALA], /mute PERSONAJE [MINUTOS] [SALA], /close [SALA]. Los admins pueden indicar otra sala por ID.");
                    return true;
                default:
                    SetStatus("Comando no reconocido. Usa /help.");
                    return true;
            }
        }

        /// <summary>
        /// Kicks in the given room, or in the current room when none is given. The server's message
        /// is shown whether or not the kick succeeded, and the room list is refreshed afterwards.
        /// </summary>
        private async Task ExecuteKickCommandAsync(string targetCharacter, string roomId)
        {
            try
            {
                SetBusyState(true, "Expulsando usuario...");
                var effectiveRoomId = string.IsNullOrWhiteSpace(roomId) ? _currentRoomId : roomId.Trim();
                var response = await _apiClient.KickUserAsync(_sessionToken, effectiveRoomId, targetCharacter).ConfigureAwait(true);
                SetStatus(SimplifyStatusMessage(response?.message, "No se pudo expulsar al usuario."));
                await RefreshRoomsSafeAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                SetStatus("Error al expulsar: " + DescribeClientError(ex));
            }
            finally
            {
                SetBusyState(false, null);
            }
        }

        private async Task ExecuteMuteCommandAsync(string targetCharacter, int minutes, string roomId)
        {
            // Clamps the duration to between 1 and 1440 minutes, so 0 becomes 1 and 5000 becomes
            // 1440.
            minutes = Math.Max(1, Math.Min(1440, minutes));
            try
            {
                SetBusyState(true, "Silenciando usuario...");
                var effectiveRoomId = string.IsNullOrWhiteSpace(roomId) ? _currentRoomId : roomId.Trim();
                var response = await _apiClient.MuteUserAsync(_sessionToken, effectiveRoomId, targetCharacter, minutes).ConfigureAwait(true);
                SetStatus(SimplifyStatusMessage(response?.message, "No se pudo silenciar al usuario."));
            }
            catch (Exception ex)
            {
                SetStatus("Error al silenciar: " + DescribeClientError(ex));
            }
            finally
            {
                SetBusyState(false, null);
            }
        }

        /// <summary>
        /// Closes the given room, or the current one. After a successful close it refreshes the
        /// list, and if the closed room was the current one, it rejoins the default room before
        /// reporting success.
        /// </summary>
        private async Task ExecuteCloseRoomCommandAsync(string roomId)
        {
            try
            {
                SetBusyState(true, "Cerrando sala...");
                var effectiveRoomId = string.IsNullOrWhiteSpace(roomId) ? _currentRoomId : roomId.Trim();
                // Whether the current room is being closed is decided before the request, by
                // comparing the two ids as text ignoring case.
                var closingCurrentRoom = string.Equals(effectiveRoomId, _currentRoomId, StringComparison.OrdinalIgnoreCase);
                var response = await _apiClient.CloseRoomAsync(_sessionToken, effectiveRoomId).ConfigureAwait(true);
                if (response == null || !response.success)
                {
                    SetStatus(SimplifyStatusMessage(response?.message, "No se pudo cerrar la sala."));
                    return;
                }

                await RefreshRoomsSafeAsync().ConfigureAwait(true);
                if (closingCurrentRoom)
                {
                    await JoinRoomByIdAsync(_settings.DefaultRoomId, string.Empty).ConfigureAwait(true);
                }
                SetStatus("La sala se cerro correctamente.");
            }
            catch (Exception ex)
            {
                SetStatus("Error al cerrar la sala: " + DescribeClientError(ex));
            }
            finally
            {
                SetBusyState(false, null);
            }
        }
        /// <summary>
        /// Turns network exceptions into short messages. HttpRequestException and most WebException
        /// statuses give a generic message, while timeouts and connect or name lookup failures get
        /// their own. Any other exception shows its own Message.
        /// </summary>
        private static string DescribeClientError(Exception ex)
        {
            if (ex is HttpRequestException)
            {
                return "No fue posible comunicarse con el servidor.";
            }

            var webEx = ex as WebException;
            if (webEx != null)
            {
                if (webEx.Status == WebExceptionStatus.Timeout)
                {
                    return "El servidor tardo demasiado en responder.";
                }
                if (webEx.Status == WebExceptionStatus.ConnectFailure || webEx.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    return "El servidor no esta disponible en este momento.";
                }
                return "No fue posible comunicarse con el servidor.";
            }

            return ex.Message;
        }

        /// <summary>
        /// A FileNotFoundException naming an NAudio file gets a message saying the audio libraries
        /// must sit next to the executable. Every other error goes through DescribeClientError.
        /// </summary>
        private static string DescribeVoiceError(Exception ex)
        {
            var fileNotFound = ex as FileNotFoundException;
            if (fileNotFound != null && !string.IsNullOrWhiteSpace(fileNotFound.FileName) && fileNotFound.FileName.IndexOf("NAudio", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Faltan librerias de audio del cliente. Debes copiar el exe junto con sus DLL NAudio.";
            }

            return DescribeClientError(ex);
        }

        /// <summary>
        /// Hides server messages that mention transport details (UDP, polling, websocket, http or
        /// transport, in any case) behind the caller's fallback. "http" also matches "https", and a
        /// blank message gives the fallback too.
        /// </summary>
        private static string SimplifyStatusMessage(string serverMessage, string fallback)
        {
            if (string.IsNullOrWhiteSpace(serverMessage))
            {
                return fallback;
            }

            if (serverMessage.IndexOf("UDP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                serverMessage.IndexOf("polling", StringComparison.OrdinalIgnoreCase) >= 0 ||
                serverMessage.IndexOf("websocket", StringComparison.OrdinalIgnoreCase) >= 0 ||
                serverMessage.IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0 ||
                serverMessage.IndexOf("transport", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return fallback;
            }

            return serverMessage;
        }

        /// <summary>
        /// Treats any server message containing "Sesion", in any letter case, as an invalid
        /// session.
        /// </summary>
        private static bool IsSessionInvalidMessage(string message)
        {
            return !string.IsNullOrWhiteSpace(message) && message.IndexOf("Sesion", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsRoomMissingMessage(string message)
        {
            return !string.IsNullOrWhiteSpace(message) && message.IndexOf("Sala no encontrada", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The three screens that SetView switches between.
        /// </summary>
        private enum ClientView
        {
            Login,
            Character,
            Chat
        }
    }
}
