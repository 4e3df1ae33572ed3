/*
 * Launches copies of an external client executable, finds each copy's top-level window, strips its
 * frame, and keeps the active one placed over a WinForms panel hosted in this WPF window, so the
 * clients look embedded while staying separate top-level windows. Keyboard and text input that
 * reaches the launcher is forwarded to the active docked client as posted window messages. A 900
 * ms timer reads each client's memory for a name, level and render resolution, which feed the
 * session list and the launcher's size. Shared flags (_pendingLaunches, _isDraggingWindow, the two
 * temporary-hide flags, _returnPromptVisible and _isClosing) gate RealignDockedSessions, the
 * routine most event handlers defer to when showing, hiding and positioning docked windows. A
 * separate chat client is started with command-line options, and later clicks bring its window to
 * the front while it runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using BrileVan.PriveRel.Models;
using BrileVan.PriveRel.Native;
using BrileVan.PriveRel.Services;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Forms.Panel;
using Visibility = System.Windows.Visibility;

namespace BrileVan.PriveRel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Absolute addresses in the client process, read by TryReadCharacterInfo. The first holds
        /// a 4-byte pointer to the character structure, and the next two are read directly as
        /// 32-bit resolution values.
        /// </summary>
        private const int MainCharacterStructAddress = 0x08128AC8;
        private const int MainResolutionXAddress = 0x00E61E58;
        private const int MainResolutionYAddress = 0x00E61E5C;
        private const int CharacterNameOffset = 0x00;
        /// <summary>
        /// The name is read as this many ASCII bytes from the start of the character structure,
        /// then cut at the first NUL.
        /// </summary>
        private const int CharacterNameLength = 11;
        /// <summary>
        /// The level is a 16-bit value at this offset from the pointer read at
        /// MainCharacterStructAddress.
        /// </summary>
        private const int CharacterLevelOffset = 0x0E;

        /// <summary>
        /// Sessions in launch order, bound to SessionListBox. Each Index is its 1-based position,
        /// which ReindexSessions rewrites after a removal.
        /// </summary>
        private readonly ObservableCollection<MainSession> _sessions;
        /// <summary>
        /// The game windows are never made children of this panel. They stay top-level popups, and
        /// PositionDockedWindow moves them over the panel's screen rectangle.
        /// </summary>
        private readonly Panel _hostPanel;
        private readonly LanguageService _language;

        /// <summary>
        /// Nullable; most handlers return early, and the UI shows generic text, when no settings
        /// are present.
        /// </summary>
        private PriveRelSettings? _settings;
        private bool _isClosing;
        private bool _isDraggingWindow;
        /// <summary>
        /// Number of launches in progress. While it is above zero, UpdateUiState shows only the
        /// loading overlay and RealignDockedSessions does nothing.
        /// </summary>
        private int _pendingLaunches;
        /// <summary>
        /// Set by HideDockedWindowsForUi and cleared by RestoreDockedWindowsAfterUi. While it is
        /// true, RealignDockedSessions keeps docked windows hidden.
        /// </summary>
        private bool _uiTemporarilyHidDockedWindows;
        /// <summary>
        /// Kept separate from the UI hide flag, so that ending a launch restores only what the
        /// loading state hid.
        /// </summary>
        private bool _loadingTemporarilyHidDockedWindows;
        /// <summary>
        /// While true, RealignDockedSessions hides docked windows, and activation and mouse-down
        /// handlers skip realignment.
        /// </summary>
        private bool _returnPromptVisible;
        private readonly DispatcherTimer _cursorMonitorTimer;
        private readonly DispatcherTimer _characterNameTimer;
        /// <summary>
        /// Last chat process started. The Exited handler resets it to null, so the next click
        /// starts a new one.
        /// </summary>
        private Process? _chatProcess;

        /// <summary>
        /// A docked window is placed this many pixels beyond each edge of the host panel. For a
        /// panel of 1000x700 at screen point (100,50), the window goes to (98,46) with size
        /// 1005x708.
        /// </summary>
        private const int DockCropLeft = 2;
        private const int DockCropTop = 4;
        private const int DockCropRight = 3;
        private const int DockCropBottom = 4;
        /// <summary>
        /// Subtracted from the launcher size that AdjustWindowToSession computes, after the fixed
        /// allowances are added.
        /// </summary>
        private const int AutoSizeWidthTrim = 6;
        private const int AutoSizeHeightTrim = 6;

        /// <summary>
        /// Raw window-style bits used beside the Win32 constants: minimize, maximize, the
        /// overlapped-window set, and the ShowWindow restore command.
        /// </summary>
        private const int WsMinimize = 0x20000000;
        private const int WsMaximize = 0x01000000;
        private const int WsOverlappedWindow = 0x00CF0000;
        private const int SwRestore = 9;

        /// <summary>
        /// This is constant false, so OnToggleDockSessionClicked marks the click handled and
        /// returns before ToggleDockState.
        /// </summary>
        public bool IsUndockFeatureEnabled => false;

        /// <summary>
        /// The timers are created here but only started in OnLoaded. The panel is attached to
        /// GameWindowsHost before any session can be positioned against it.
        /// </summary>
        public MainWindow(PriveRelSettings settings)
        {
            InitializeComponent();

            _settings = settings;
            _language = LanguageService.Current;
            _sessions = new ObservableCollection<MainSession>();
            _hostPanel = new Panel
            {
                BackColor = Color.FromArgb(9, 4, 14),
                TabStop = true
            };

            _cursorMonitorTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(60)
            };
            _cursorMonitorTimer.Tick += OnCursorMonitorTick;
            _characterNameTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(900)
            };
            _characterNameTimer.Tick += OnCharacterNameTimerTick;

            GameWindowsHost.Child = _hostPanel;
            SessionListBox.ItemsSource = _sessions;
            ApplyLocalizedText();
        }

        /// <summary>
        /// ApplyWindowChromeFix needs a native handle, which exists by the time Loaded fires.
        /// Centering is queued at Loaded priority so that it runs after this handler, using the
        /// size produced by layout.
        /// </summary>
        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            ApplyWindowChromeFix();
            UpdateUiState();
            _cursorMonitorTimer.Start();
            _characterNameTimer.Start();
            Dispatcher.BeginInvoke(new Action(CenterWindowOnCurrentScreen), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Checks the instance limit and the executable path, shows the loading state, launches and
        /// docks a client, then activates it. The finally block always undoes the loading state,
        /// even when the launch throws.
        /// </summary>
        private async void OnAddMainClicked(object? sender, RoutedEventArgs e)
        {
            if (_settings is null)
            {
                return;
            }

            // Read before the launch adds anything, so only the first session resizes the launcher
            // to the client's render size.
            var alreadyHasSession = _sessions.Count > 0;
            if (_sessions.Count >= _settings.MaxInstances)
            {
                MessageBox.Show(Lf("priverel_txt_18", _settings.MaxInstances),
                    L("priverel_txt_19"),
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            var executablePath = _settings.MainExecutablePath;
            if (!File.Exists(executablePath))
            {
                MessageBox.Show(Lf("priverel_txt_20", _settings.MainExecutableName, executablePath),
                    L("priverel_txt_21"),
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // SetLoadingState also disables the button and raises _pendingLaunches. The finally
            // block calls the matching decrement.
            AddMainButton.IsEnabled = false;
            SetLoadingState(true, L("priverel_txt_9"), L("priverel_txt_10"));
            // Awaiting an empty operation at Render priority lets the overlay paint before the
            // launch blocks on Process.Start and the long waits.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

            try
            {
                // LaunchSessionAsync throws InvalidOperationException when the process does not
                // start or no window is found. The catch below shows ex.Message.
                var session = await LaunchSessionAsync(executablePath, adjustWindowBeforeDock: !alreadyHasSession);
                _sessions.Add(session);
                ActivateSession(session);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lf("priverel_txt_22", ex.Message),
                    L("priverel_txt_23"),
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                SetLoadingState(false, string.Empty, string.Empty);
                // Cleared here so that UpdateUiState and later realigns are not held back by an
                // earlier UI hide.
                _uiTemporarilyHidDockedWindows = false;
                UpdateUiState();
            }
        }

        /// <summary>
        /// Starts the chat client with server, room and title options, or brings an existing
        /// running instance to the front instead of starting a second one.
        /// </summary>
        private void OnOpenChatClicked(object? sender, RoutedEventArgs e)
        {
            if (_settings is null)
            {
                return;
            }

            var chatExecutablePath = _settings.ChatClientExecutablePath;
            // An empty or whitespace path is rejected before File.Exists, and the same warning is
            // shown for both cases.
            if (string.IsNullOrWhiteSpace(chatExecutablePath) || !File.Exists(chatExecutablePath))
            {
                MessageBox.Show(Lf("priverel_txt_24", _settings.ChatClientExecutableName, chatExecutablePath),
                    L("priverel_txt_25"),
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                // While the chat process runs, the click only refocuses it. If its main window
                // handle is still zero, the click does nothing.
                if (_chatProcess is not null && !_chatProcess.HasExited)
                {
                    _chatProcess.Refresh();
                    if (_chatProcess.MainWindowHandle != IntPtr.Zero)
                    {
                        FocusWindow(_chatProcess.MainWindowHandle);
                    }

                    return;
                }

                // Host and title go through EscapeArgument because each value is wrapped in double
                // quotes on the command line.
                var arguments =
                    $"--server-host \"{EscapeArgument(_settings.ChatServerHost)}\" " +
                    $"--server-port \"{_settings.ChatServerPort}\" " +
                    $"--default-room \"general\" " +
                    $"--window-title \"{EscapeArgument(_settings.ChatWindowTitle)}\" " +
                    $"--auto-connect-general \"true\"";

                // EnableRaisingEvents must be set for the Exited handler below to fire.
                _chatProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = chatExecutablePath,
                        Arguments = arguments,
                        WorkingDirectory = Path.GetDirectoryName(chatExecutablePath) ?? _settings.BaseDirectory,
                        UseShellExecute = true
                    },
                    EnableRaisingEvents = true
                };

                // Exited clears the field, so the next click starts a new process. A late event from an
                // older process leaves a newer one in place.
                _chatProcess.Exited += (exitedProcess, _) =>
                {
                    if (ReferenceEquals(_chatProcess, exitedProcess))
                    {
                        _chatProcess = null;
                    }
                };

                _chatProcess.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Lf("priverel_txt_26", ex.Message),
                    L("priverel_txt_27"),
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Makes a value safe to wrap in double quotes on a Windows command line. Backslashes
        /// before a quote are doubled and the quote is escaped, so a\"b becomes a\\\"b. Trailing
        /// backslashes are doubled, so C:\dir\ becomes C:\dir\\ and does not escape the closing
        /// quote. Null becomes an empty string.
        /// </summary>
        private static string EscapeArgument(string? value)
        {
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        /// <summary>
        /// Starts one client and waits for its top-level window, its input child and, for the first
        /// session only, its render size. It then hides the window, restyles it for docking and
        /// starts the handle monitor. On any failure it throws, and the caller shows the message.
        /// </summary>
        private async Task<MainSession> LaunchSessionAsync(string executablePath, bool adjustWindowBeforeDock)
        {
            // A new client starts minimized when some session is already docked, so it does not
            // appear over the active client while it loads.
            var startMinimized = _sessions.Any(item => item.IsDocked);
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath) ?? AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = true,
                    WindowStyle = startMinimized ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal
                },
                EnableRaisingEvents = true
            };

            if (!process.Start())
            {
                throw new InvalidOperationException(L("priverel_txt_28"));
            }

            // A zero handle means no window appeared within the polling window. The process is
            // then ended before the exception, so no headless client is left running.
            var windowHandle = await WaitForMainWindowAsync(process);
            if (windowHandle == IntPtr.Zero)
            {
                TryTerminateProcess(process);
                throw new InvalidOperationException(L("priverel_txt_29"));
            }

            // The index is Count + 1 because the caller adds the session only after this method
            // returns.
            var session = new MainSession(process, windowHandle, _sessions.Count + 1);
            // Exited fires off the UI thread, so HandleProcessExited is queued on the dispatcher,
            // because it changes the bound collection and the UI.
            process.Exited += (_, _) =>
            {
                Dispatcher.BeginInvoke(new Action(() => HandleProcessExited(session)));
            };

            // The outer window size becomes the preferred size, with a floor of 800x600. A 640x480
            // window gives 800x600.
            if (Win32.GetWindowRect(windowHandle, out var windowRect))
            {
                session.PreferredWidth = Math.Max(800, windowRect.Right - windowRect.Left);
                session.PreferredHeight = Math.Max(600, windowRect.Bottom - windowRect.Top);
            }

            session.InputHandle = await WaitForStableInputHandleAsync(session);

            // Read again after the input-handle wait, because the window can change size while the
            // client finishes starting.
            if (Win32.GetWindowRect(windowHandle, out var inputWindowRect))
            {
                session.PreferredWidth = Math.Max(800, inputWindowRect.Right - inputWindowRect.Left);
                session.PreferredHeight = Math.Max(600, inputWindowRect.Bottom - inputWindowRect.Top);
            }

            // Only for the first session: a render resolution of at least 640x480 read from memory
            // replaces the window-rect size. HasAppliedRenderSizing then stops
            // RefreshSessionMetadata from resizing the launcher a second time.
            if (adjustWindowBeforeDock)
            {
                var renderSize = await WaitForRenderSizeAsync(process.Id);
                if (renderSize.width >= 640 && renderSize.height >= 480)
                {
                    session.PreferredWidth = renderSize.width;
                    session.PreferredHeight = renderSize.height;
                    session.HasAppliedRenderSizing = true;
                }

                // The launcher is resized at Background priority, then an empty Render operation
                // lets the new layout settle before the panel's position is used for docking.
                await Dispatcher.InvokeAsync(() => AdjustWindowToSession(session), DispatcherPriority.Background);
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            }

            try
            {
                // Hidden before restyling so the frame change is not seen. Any failure here is
                // ignored.
                Win32.ShowWindow(windowHandle, Win32.SwHide);
            }
            catch
            {
            }

            // A fixed pause before the style change is applied to the client window.
            await Task.Delay(700);
            PrepareEmbeddedWindow(session.WindowHandle);
            // Not awaited. The monitor runs on its own and tracks handle changes for about 15
            // seconds.
            _ = MonitorEmbeddedWindowAsync(session);

            return session;
        }

        /// <summary>
        /// Polls ResolveInputHandle up to 60 times, 300 ms apart (about 18 s). It returns early
        /// once the same non-zero child, different from the top-level window, is seen on 5 polls in
        /// a row: the results A,A,A,A,A count 1 to 5 and return A on the fifth poll, while A,A,B
        /// restarts the count at 1 for B. A client with no child never returns early. After the
        /// loop, the last handle is returned, or the top-level window if that is zero.
        /// </summary>
        private static async Task<IntPtr> WaitForStableInputHandleAsync(MainSession session)
        {
            var stableHandle = IntPtr.Zero;
            var stableCount = 0;

            for (var attempt = 0; attempt < 60; attempt++)
            {
                if (session.Process.HasExited)
                {
                    break;
                }

                var resolvedHandle = ResolveInputHandle(session.WindowHandle);
                if (resolvedHandle != IntPtr.Zero && resolvedHandle == stableHandle)
                {
                    stableCount++;
                }
                else
                {
                    stableHandle = resolvedHandle;
                    stableCount = resolvedHandle == IntPtr.Zero ? 0 : 1;
                }

                if (stableHandle != IntPtr.Zero && stableHandle != session.WindowHandle && stableCount >= 5)
                {
                    return stableHandle;
                }

                await Task.Delay(300);
            }

            return stableHandle != IntPtr.Zero ? stableHandle : session.WindowHandle;
        }

        /// <summary>
        /// Polls memory up to 20 times, 250 ms apart. On timeout it returns (0,0), which the
        /// caller's 640x480 check rejects.
        /// </summary>
        private static async Task<(int width, int height)> WaitForRenderSizeAsync(int processId)
        {
            // TryReadCharacterInfo yields resolution values only once the character pointer is
            // non-zero, so this keeps waiting until that structure exists.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                var info = TryReadCharacterInfo(processId);
                if (info.resolutionX >= 640 && info.resolutionY >= 480)
                {
                    return (info.resolutionX, info.resolutionY);
                }

                await Task.Delay(250);
            }

            return default;
        }

        /// <summary>
        /// Waits up to 4 s for input idle and then 1.2 s, then polls up to 40 times, 350 ms apart.
        /// A window found by FindBestWindowForProcess overrides Process.MainWindowHandle, and the
        /// last non-zero handle is kept even if later polls find none.
        /// </summary>
        private static async Task<IntPtr> WaitForMainWindowAsync(Process process)
        {
            try
            {
                // WaitForInputIdle throws for a process with no message loop. That case is
                // ignored, and the method falls through to plain polling.
                process.WaitForInputIdle(4000);
            }
            catch
            {
            }

            await Task.Delay(1200);

            var bestHandle = IntPtr.Zero;
            for (var attempt = 0; attempt < 40; attempt++)
            {
                if (process.HasExited)
                {
                    break;
                }

                process.Refresh();
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    bestHandle = process.MainWindowHandle;
                }

                var detectedHandle = Win32.FindBestWindowForProcess(process.Id);
                if (detectedHandle != IntPtr.Zero)
                {
                    bestHandle = detectedHandle;
                }

                // A handle is returned only from the fourth poll on, so one found on an early poll
                // can still be replaced by a later one.
                if (bestHandle != IntPtr.Zero && attempt >= 3)
                {
                    return bestHandle;
                }

                await Task.Delay(350);
            }

            return bestHandle;
        }

        /// <summary>
        /// Turns a client window into a frameless, non-child popup. It clears the child, minimize,
        /// maximize, caption, system-menu and sizing-frame bits and adds popup and visible. The
        /// tool-window extended style replaces app-window, which keeps the window off the taskbar.
        /// The window is then made top-level, positioned over the panel and shown. A zero or dead
        /// handle is ignored.
        /// </summary>
        private void PrepareEmbeddedWindow(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero || !Win32.IsWindow(windowHandle))
            {
                return;
            }

            var style = Win32.GetWindowLong(windowHandle, Win32.GwlStyle);
            style &= ~(Win32.WsChild | WsMinimize | WsMaximize | Win32.WsCaption | Win32.WsSysMenu | Win32.WsThickFrame);
            style |= Win32.WsPopup | Win32.WsVisible;

            var exStyle = Win32.GetWindowLong(windowHandle, Win32.GwlExStyle);
            exStyle &= ~Win32.WsExAppWindow;
            exStyle |= Win32.WsExToolWindow;

            Win32.SetWindowLong(windowHandle, Win32.GwlStyle, style);
            Win32.SetWindowLong(windowHandle, Win32.GwlExStyle, exStyle);
            // A null parent keeps the window top-level. Docking relies on positioning rather than
            // reparenting.
            Win32.SetParent(windowHandle, IntPtr.Zero);
            PositionDockedWindow(windowHandle);
            Win32.ShowWindow(windowHandle, Win32.SwShow);
        }

        /// <summary>
        /// Makes one session the only visible and focused one. Other docked windows are hidden, and
        /// the chosen docked window is restyled, shown, focused and repositioned. Setting
        /// SelectedItem to a different item raises OnSessionSelectionChanged, which calls this
        /// method once more for the same session.
        /// </summary>
        private void ActivateSession(MainSession session)
        {
            foreach (var other in _sessions.Where(other => !ReferenceEquals(other, session)))
            {
                other.IsActive = false;
                if (other.IsDocked && other.WindowHandle != IntPtr.Zero)
                {
                    Win32.ShowWindow(other.WindowHandle, Win32.SwHide);
                }
            }

            session.IsActive = true;
            SessionListBox.SelectedItem = session;

            if (session.IsDocked)
            {
                // Resolved again on every activation, because the client's largest child window
                // can change after start-up.
                session.InputHandle = ResolveInputHandle(session.WindowHandle);
                PrepareEmbeddedWindow(session.WindowHandle);
                Win32.ShowWindow(session.WindowHandle, Win32.SwShow);
                FocusWindow(session.InputHandle);
                // Keyboard focus is pulled back to the launcher so that the preview key handlers
                // receive keys and forward them to the client.
                CaptureKeyboardForEmbeddedSession();
                EmptyStateBorder.Visibility = Visibility.Collapsed;
                // Positioning is repeated at Background priority, after pending layout, so the
                // window matches the panel's final location.
                Dispatcher.BeginInvoke(new Action(() => PositionDockedWindow(session.WindowHandle)), DispatcherPriority.Background);
            }
            else
            {
                EmptyStateBorder.Visibility = Visibility.Visible;
                FocusWindow(session.InputHandle);
            }

            // UpdateUiState runs last, so the empty-state visibility set above is finally decided
            // by the session count there.
            UpdateUiState();
        }

        /// <summary>
        /// A guard around PositionDockedWindow that ignores zero or destroyed handles.
        /// </summary>
        private void ResizeEmbeddedWindow(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero || !Win32.IsWindow(windowHandle))
            {
                return;
            }

            PositionDockedWindow(windowHandle);
        }

        private void OnSessionSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Sessions whose process has exited are not activated. HandleProcessExited removes
            // them once its queued call runs.
            if (SessionListBox.SelectedItem is MainSession session && !session.Process.HasExited)
            {
                ActivateSession(session);
            }
        }

        private void OnToggleDockSessionClicked(object? sender, RoutedEventArgs e)
        {
            // Marks the routed click handled before any check, so it does not bubble further, even
            // while undocking is off.
            e.Handled = true;

            if (!IsUndockFeatureEnabled)
            {
                return;
            }

            if (sender is System.Windows.FrameworkElement element && element.Tag is MainSession session)
            {
                ToggleDockState(session);
                RestoreDockedWindowsAfterUi();
            }
        }

        /// <summary>
        /// Only asks the process to end. The session is removed later, when its Exited event
        /// reaches HandleProcessExited.
        /// </summary>
        private void OnCloseSessionClicked(object? sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement element && element.Tag is MainSession session)
            {
                CloseSession(session);
                RestoreDockedWindowsAfterUi();
            }
        }

        /// <summary>
        /// TryTerminateProcess can block the UI thread for up to about 3 s while it waits for the
        /// exit.
        /// </summary>
        private void CloseSession(MainSession session)
        {
            session.IsClosing = true;
            TryTerminateProcess(session.Process);
        }

        /// <summary>
        /// Switches between the docked and standalone forms of a session, then refreshes the
        /// buttons and overlays.
        /// </summary>
        private void ToggleDockState(MainSession session)
        {
            if (session.IsDocked)
            {
                UndockSession(session);
            }
            else
            {
                DockSession(session);
            }

            UpdateUiState();
        }

        private void DockSession(MainSession session)
        {
            session.IsDocked = true;
            PrepareEmbeddedWindow(session.WindowHandle);
            session.InputHandle = ResolveInputHandle(session.WindowHandle);
            ActivateSession(session);
            // The launcher is resized to the client only when it hosts a single session.
            if (_sessions.Count == 1)
            {
                AdjustWindowToSession(session);
            }
        }

        /// <summary>
        /// Gives the window back its normal frame and taskbar entry. If it was the active session,
        /// the first other docked session is activated, or the empty state is shown when there is
        /// none.
        /// </summary>
        private void UndockSession(MainSession session)
        {
            RestoreStandaloneWindow(session.WindowHandle);
            session.IsDocked = false;
            FocusWindow(session.WindowHandle);

            if (session.IsActive)
            {
                var nextDocked = _sessions.FirstOrDefault(item => !ReferenceEquals(item, session) && item.IsDocked);
                if (nextDocked is not null)
                {
                    ActivateSession(nextDocked);
                }
                else
                {
                    EmptyStateBorder.Visibility = Visibility.Visible;
                }
            }
        }

        private void HandleProcessExited(MainSession session)
        {
            // Ignores a session that is already gone, which covers a second exit notification for
            // the same process.
            if (!_sessions.Contains(session))
            {
                return;
            }

            // During shutdown only the removal and reindexing happen. No other session is
            // activated or shown while all of them are being ended.
            if (_isClosing)
            {
                _sessions.Remove(session);
                session.Process.Dispose();
                ReindexSessions();
                return;
            }

            _uiTemporarilyHidDockedWindows = false;
            var wasActive = session.IsActive;
            _sessions.Remove(session);
            session.Process.Dispose();

            if (wasActive)
            {
                // The next session is the first docked one, or else the first of any kind.
                var nextSession = _sessions.FirstOrDefault(item => item.IsDocked) ?? _sessions.FirstOrDefault();
                if (nextSession is not null)
                {
                    ActivateSession(nextSession);
                }
                else
                {
                    EmptyStateBorder.Visibility = Visibility.Visible;
                }
            }

            ReindexSessions();
            UpdateUiState();
            RealignDockedSessions();
        }

        /// <summary>
        /// Rewrites the 1-based positions after a removal: sessions indexed 1, 2, 3 become 1, 2
        /// when the second one is removed.
        /// </summary>
        private void ReindexSessions()
        {
            for (var i = 0; i < _sessions.Count; i++)
            {
                _sessions[i].Index = i + 1;
            }
        }

        /// <summary>
        /// Recomputes texts, button states and overlay visibility from the session list, the
        /// settings and _pendingLaunches. While a launch is pending, only the loading overlay is
        /// visible. Otherwise the game host is visible only with at least one docked session, and
        /// the empty state only with no sessions at all.
        /// </summary>
        private void UpdateUiState()
        {
            var hasDockedSessions = _sessions.Any(session => session.IsDocked);

            SessionSummaryTextBlock.Text = _settings is null
                ? L("priverel_txt_5")
                : Lf("priverel_txt_6", _sessions.Count, _settings.MaxInstances);
            SubtitleTextBlock.Text = _settings is null
                ? L("priverel_txt_2")
                : Lf("priverel_txt_3", _settings.MainExecutableName, _settings.MaxInstances);
            // The add button stays disabled once the count reaches MaxInstances, matching the
            // check in OnAddMainClicked.
            AddMainButton.IsEnabled = _settings is not null && _sessions.Count < _settings.MaxInstances;
            OpenChatButton.IsEnabled = _settings is not null;

            if (_pendingLaunches > 0)
            {
                LoadingOverlayBorder.Visibility = Visibility.Visible;
                ReturnToGameOverlayBorder.Visibility = Visibility.Collapsed;
                GameWindowsHost.Visibility = Visibility.Collapsed;
                EmptyStateBorder.Visibility = Visibility.Collapsed;
                return;
            }

            LoadingOverlayBorder.Visibility = Visibility.Collapsed;
            ReturnToGameOverlayBorder.Visibility = Visibility.Collapsed;
            GameWindowsHost.Visibility = hasDockedSessions ? Visibility.Visible : Visibility.Collapsed;

            EmptyStateBorder.Visibility = _sessions.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (_settings is not null)
            {
                EmptyStateDescriptionTextBlock.Text = Lf("priverel_txt_14", _settings.MaxInstances, _settings.MainExecutableName);
            }
        }

        /// <summary>
        /// During DragMove these events are skipped. OnDragWindow realigns once when the drag ends.
        /// </summary>
        private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (_isDraggingWindow)
            {
                return;
            }

            RealignDockedSessions();
        }

        private void OnWindowLocationChanged(object? sender, EventArgs e)
        {
            if (_isDraggingWindow)
            {
                return;
            }

            RealignDockedSessions();
        }

        /// <summary>
        /// Realignment is queued at Background priority so it runs after activation finishes. It is
        /// skipped while docked windows are meant to stay hidden.
        /// </summary>
        private void OnWindowActivated(object? sender, EventArgs e)
        {
            if (_isDraggingWindow || _uiTemporarilyHidDockedWindows || _returnPromptVisible)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(RealignDockedSessions), DispatcherPriority.Background);
        }

        /// <summary>
        /// A click anywhere in the launcher re-places the docked window, since the launcher may
        /// have been raised over it.
        /// </summary>
        private void OnLauncherPreviewMouseDown(object? sender, MouseButtonEventArgs e)
        {
            if (_isDraggingWindow || _uiTemporarilyHidDockedWindows || _returnPromptVisible)
            {
                return;
            }

            if (_sessions.Any(item => item.IsDocked))
            {
                Dispatcher.BeginInvoke(new Action(RealignDockedSessions), DispatcherPriority.Background);
            }
        }

        private void OnLauncherPreviewMouseMove(object? sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Brings the launcher forward and focuses it when the mouse enters its chrome.
        /// </summary>
        private void OnUiChromeMouseEnter(object? sender, MouseEventArgs e)
        {
            Activate();
            Focus();
        }

        private void OnLauncherButtonMouseEnter(object? sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Gives the launcher keyboard focus before the button processes the click.
        /// </summary>
        private void OnLauncherButtonPreviewMouseDown(object? sender, MouseButtonEventArgs e)
        {
            Activate();
            Focus();
            Keyboard.Focus(this);
        }

        private void OnLauncherButtonMouseLeave(object? sender, MouseEventArgs e)
        {
        }

        private void OnUiChromePreviewMouseDown(object? sender, MouseButtonEventArgs e)
        {
            Activate();
            Focus();
        }

        /// <summary>
        /// Moving over the game area ends any return prompt or UI hide, and puts the active client
        /// back over the panel.
        /// </summary>
        private void OnGameAreaMouseMove(object? sender, MouseEventArgs e)
        {
            if (_isDraggingWindow)
            {
                return;
            }

            HideReturnToGamePrompt();
            RestoreDockedWindowsAfterUi();
            Dispatcher.BeginInvoke(new Action(RealignDockedSessions), DispatcherPriority.Background);
        }

        private void OnGameAreaMouseEnter(object? sender, MouseEventArgs e)
        {
            if (_isDraggingWindow)
            {
                return;
            }

            HideReturnToGamePrompt();
            RestoreDockedWindowsAfterUi();
            Dispatcher.BeginInvoke(new Action(RealignDockedSessions), DispatcherPriority.Background);
        }

        private void OnGameAreaMouseLeave(object? sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Docked clients are top-level windows of other processes, so minimizing the launcher does
        /// not hide them. They are hidden here instead, and realigned when the launcher is
        /// restored.
        /// </summary>
        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                foreach (var session in _sessions.Where(item => item.IsDocked))
                {
                    Win32.ShowWindow(session.WindowHandle, Win32.SwHide);
                }
                return;
            }

            Dispatcher.BeginInvoke(new Action(RealignDockedSessions), DispatcherPriority.Background);
        }

        private void OnMinimizeClicked(object? sender, RoutedEventArgs e)
        {
            RestoreDockedWindowsAfterUi();
            // The UI-hide flag is cleared before minimizing. The state-change handler then hides
            // the docked windows for the minimized state.
            WindowState = WindowState.Minimized;
        }

        private void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            RestoreDockedWindowsAfterUi();
            Close();
        }

        /// <summary>
        /// DragMove returns only when the mouse button is released. Until then the flag blocks
        /// realignment, and docked windows are pushed to the bottom of the z-order so they do not
        /// sit over the moving launcher.
        /// </summary>
        private void OnDragWindow(object? sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    _isDraggingWindow = true;
                    PushDockedWindowsBehindLauncher();
                    DragMove();
                }
                finally
                {
                    _isDraggingWindow = false;
                    Dispatcher.BeginInvoke(new Action(RealignDockedSessions), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Runs once. _isClosing makes HandleProcessExited only remove sessions, the timers stop
        /// polling memory, and each client is asked to close or is killed. Each termination can
        /// block for up to about 3 s.
        /// </summary>
        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;
            _cursorMonitorTimer.Stop();
            _characterNameTimer.Stop();

            foreach (var session in _sessions.ToList())
            {
                TryTerminateProcess(session.Process);
            }
        }

        /// <summary>
        /// Clears the caption bit on the launcher's own native window. SWP_FRAMECHANGED with no
        /// move, size, z-order or activation change makes Windows recompute the frame. Nothing
        /// happens while no handle exists.
        /// </summary>
        private void ApplyWindowChromeFix()
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var style = Win32.GetWindowLong(handle, Win32.GwlStyle);
            style &= ~Win32.WsCaption;
            Win32.SetWindowLong(handle, Win32.GwlStyle, style);

            Win32.SetWindowPos(
                handle,
                IntPtr.Zero,
                0,
                0,
                0,
                0,
                Win32.SwpNoSize | Win32.SwpNoMove | Win32.SwpNoZOrder |
                Win32.SwpFrameChanged | Win32.SwpNoActivate);
        }

        /// <summary>
        /// For up to 30 rounds of 500 ms, it finds the client's current best window again. If the
        /// top-level or input handle changed, the session is updated through the dispatcher, and a
        /// docked window is restyled and refocused when active. The loop ends early on shutdown, on
        /// process exit, or when the lookup throws.
        /// </summary>
        private async Task MonitorEmbeddedWindowAsync(MainSession session)
        {
            for (var attempt = 0; attempt < 30; attempt++)
            {
                if (_isClosing || session.Process.HasExited)
                {
                    return;
                }

                await Task.Delay(500);

                IntPtr latestHandle;
                try
                {
                    session.Process.Refresh();
                    latestHandle = Win32.FindBestWindowForProcess(session.Process.Id);
                }
                catch
                {
                    break;
                }

                Dispatcher.Invoke(() =>
                {
                    // Only a non-zero handle that differs from the stored one replaces it. A zero
                    // result keeps the previous window.
                    var handleChanged = latestHandle != IntPtr.Zero && latestHandle != session.WindowHandle;
                    if (handleChanged)
                    {
                        session.WindowHandle = latestHandle;
                    }

                    var detectedInputHandle = ResolveInputHandle(session.WindowHandle);
                    var inputChanged = detectedInputHandle != IntPtr.Zero && detectedInputHandle != session.InputHandle;
                    if (detectedInputHandle != IntPtr.Zero)
                    {
                        session.InputHandle = detectedInputHandle;
                    }

                    // Nothing is restyled when neither handle changed, so a stable window is not
                    // touched every round.
                    if (!handleChanged && !inputChanged)
                    {
                        return;
                    }

                    if (session.IsDocked)
                    {
                        PrepareEmbeddedWindow(session.WindowHandle);
                        if (session.IsActive)
                        {
                            FocusWindow(session.InputHandle);
                            CaptureKeyboardForEmbeddedSession();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Sizes the launcher so the panel fits the client's render area. Preferred 1024x768 minus
        /// the crop margins gives 1019x760 (floors 640x480). Adding 250 and 26 and subtracting the
        /// trims gives 1263x780, which is then capped to the working area minus 40 and raised to
        /// MinWidth and MinHeight. The window is then re-centered.
        /// </summary>
        private void AdjustWindowToSession(MainSession session)
        {
            var resolvedWidth = session.PreferredWidth > 0 ? session.PreferredWidth : 1024;
            var resolvedHeight = session.PreferredHeight > 0 ? session.PreferredHeight : 768;

            var gameWidth = Math.Max(640, resolvedWidth - DockCropLeft - DockCropRight);
            var gameHeight = Math.Max(480, resolvedHeight - DockCropTop - DockCropBottom);

            var desiredWidth = gameWidth + 250 - AutoSizeWidthTrim;
            var desiredHeight = gameHeight + 26 - AutoSizeHeightTrim;
            var helper = new WindowInteropHelper(this);
            // Before a native handle exists, the primary screen stands in for the screen the
            // window is on.
            var workingArea = helper.Handle != IntPtr.Zero
                ? System.Windows.Forms.Screen.FromHandle(helper.Handle).WorkingArea
                : System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;

            // The size is clamped to the screen's working area minus 40 first. The Max with
            // MinWidth/MinHeight then wins, even on a screen smaller than 960x600. The working area
            // is in pixels, and the window's size in device-independent units.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            desiredWidth = Math.Min(desiredWidth, (int)(workingArea.Width / dpi.DpiScaleX) - 40);
            desiredHeight = Math.Min(desiredHeight, (int)(workingArea.Height / dpi.DpiScaleY) - 40);

            Width = Math.Max(MinWidth, desiredWidth);
            Height = Math.Max(MinHeight, desiredHeight);
            CenterWindowOnCurrentScreen();
        }

        private void CenterWindowOnCurrentScreen()
        {
            var helper = new WindowInteropHelper(this);
            // The screen that holds the launcher's handle is used, or the primary screen when no
            // handle exists yet.
            var screen = helper.Handle != IntPtr.Zero
                ? System.Windows.Forms.Screen.FromHandle(helper.Handle)
                : System.Windows.Forms.Screen.PrimaryScreen!;
            var workArea = screen.WorkingArea;

            // Example: a working area of 1920x1040 and a window of 1263x780 give Left 328.5 and
            // Top 130, at 100% scaling. The pixels of the working area become device-independent
            // units first.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            Left = (workArea.Left / dpi.DpiScaleX) + (((workArea.Width / dpi.DpiScaleX) - Width) / 2d);
            Top = (workArea.Top / dpi.DpiScaleY) + (((workArea.Height / dpi.DpiScaleY) - Height) / 2d);
        }

        /// <summary>
        /// Reverses PrepareEmbeddedWindow. It clears the child bit, restores the overlapped-window
        /// frame and the app-window style, and drops the tool-window style. The window is moved to
        /// (120,120) at its session's preferred size, with a floor of 800x600 and 1024x768 when no
        /// session owns the handle, and then restored.
        /// </summary>
        private void RestoreStandaloneWindow(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero || !Win32.IsWindow(windowHandle))
            {
                return;
            }

            var style = Win32.GetWindowLong(windowHandle, Win32.GwlStyle);
            style &= ~Win32.WsChild;
            style |= Win32.WsVisible | WsOverlappedWindow;

            var exStyle = Win32.GetWindowLong(windowHandle, Win32.GwlExStyle);
            exStyle &= ~Win32.WsExToolWindow;
            exStyle |= Win32.WsExAppWindow;

            Win32.SetParent(windowHandle, IntPtr.Zero);
            Win32.SetWindowLong(windowHandle, Win32.GwlStyle, style);
            Win32.SetWindowLong(windowHandle, Win32.GwlExStyle, exStyle);

            var width = Math.Max(800, _sessions.FirstOrDefault(s => s.WindowHandle == windowHandle)?.PreferredWidth ?? 1024);
            var height = Math.Max(600, _sessions.FirstOrDefault(s => s.WindowHandle == windowHandle)?.PreferredHeight ?? 768);
            Win32.SetWindowPos(windowHandle, IntPtr.Zero, 120, 120, width, height, Win32.SwpShowWindow | Win32.SwpFrameChanged | Win32.SwpNoZOrder);
            Win32.ShowWindow(windowHandle, SwRestore);
        }

        /// <summary>
        /// Re-resolves and focuses the input window of the active docked session. Nothing happens
        /// without one.
        /// </summary>
        private void FocusActiveEmbeddedSession()
        {
            var session = _sessions.FirstOrDefault(item => item.IsActive && item.IsDocked);
            if (session is null)
            {
                return;
            }

            session.InputHandle = ResolveInputHandle(session.WindowHandle);
            FocusWindow(session.InputHandle);
        }

        /// <summary>
        /// Activates the WPF window and gives it keyboard focus, then queues a focus on the
        /// WinForms panel through the panel's own BeginInvoke, so it runs after the current
        /// handler.
        /// </summary>
        private void CaptureKeyboardForEmbeddedSession()
        {
            Activate();
            Focus();
            Keyboard.Focus(this);
            _hostPanel.BeginInvoke(new MethodInvoker(() => _hostPanel.Focus()));
        }

        /// <summary>
        /// Places a docked window over the host panel. The panel's client origin is mapped to
        /// screen pixels, then the window is grown by the crop margins. It is skipped during a
        /// drag, for a dead handle, for a zero-sized panel, or when the mapping fails.
        /// </summary>
        private void PositionDockedWindow(IntPtr windowHandle)
        {
            if (_isDraggingWindow || windowHandle == IntPtr.Zero || !Win32.IsWindow(windowHandle))
            {
                return;
            }

            if (_hostPanel.Width <= 0 || _hostPanel.Height <= 0)
            {
                return;
            }

            var origin = new Win32.Point { X = 0, Y = 0 };
            if (!Win32.ClientToScreen(_hostPanel.Handle, ref origin))
            {
                return;
            }

            var x = origin.X - DockCropLeft;
            var y = origin.Y - DockCropTop;
            var width = _hostPanel.Width + DockCropLeft + DockCropRight;
            var height = _hostPanel.Height + DockCropTop + DockCropBottom;

            // Setting topmost and then clearing it brings the window to the top of the normal
            // z-order, above the launcher, without leaving it topmost over other applications.
            Win32.SetWindowPos(windowHandle, Win32.HwndTopMost, x, y, width, height, Win32.SwpNoOwnerZOrder | Win32.SwpNoActivate | Win32.SwpShowWindow | Win32.SwpFrameChanged);
            Win32.SetWindowPos(windowHandle, Win32.HwndNoTopMost, x, y, width, height, Win32.SwpNoOwnerZOrder | Win32.SwpNoActivate | Win32.SwpShowWindow | Win32.SwpFrameChanged);
        }

        /// <summary>
        /// Each docked window is hidden when the launcher is minimized, when the UI or the return
        /// prompt has hidden docked windows, or when the session is not active. The active docked
        /// window is otherwise placed over the panel and shown. Nothing happens during a drag or a
        /// pending launch.
        /// </summary>
        private void RealignDockedSessions()
        {
            if (_isDraggingWindow || _pendingLaunches > 0)
            {
                return;
            }

            foreach (var session in _sessions.Where(item => item.IsDocked))
            {
                if (WindowState == WindowState.Minimized)
                {
                    Win32.ShowWindow(session.WindowHandle, Win32.SwHide);
                    continue;
                }

                if (_uiTemporarilyHidDockedWindows || _returnPromptVisible)
                {
                    Win32.ShowWindow(session.WindowHandle, Win32.SwHide);
                    continue;
                }

                if (!session.IsActive)
                {
                    Win32.ShowWindow(session.WindowHandle, Win32.SwHide);
                    continue;
                }

                PositionDockedWindow(session.WindowHandle);
                Win32.ShowWindow(session.WindowHandle, Win32.SwShow);
            }
        }

        /// <summary>
        /// HWND_BOTTOM with no move, size or activation only changes each docked window's place in
        /// the z-order.
        /// </summary>
        private void PushDockedWindowsBehindLauncher()
        {
            foreach (var session in _sessions.Where(item => item.IsDocked))
            {
                if (!Win32.IsWindow(session.WindowHandle))
                {
                    continue;
                }

                Win32.SetWindowPos(session.WindowHandle, Win32.HwndBottom, 0, 0, 0, 0,
                    Win32.SwpNoMove | Win32.SwpNoSize | Win32.SwpNoActivate | Win32.SwpNoOwnerZOrder);
            }
        }

        /// <summary>
        /// Hides every live docked window once. The flag makes repeat calls do nothing until
        /// RestoreDockedWindowsAfterUi clears it.
        /// </summary>
        private void HideDockedWindowsForUi()
        {
            if (_uiTemporarilyHidDockedWindows)
            {
                return;
            }

            foreach (var session in _sessions.Where(item => item.IsDocked))
            {
                if (!Win32.IsWindow(session.WindowHandle))
                {
                    continue;
                }

                Win32.ShowWindow(session.WindowHandle, Win32.SwHide);
            }

            _uiTemporarilyHidDockedWindows = true;
        }

        private void RestoreDockedWindowsAfterUi()
        {
            if (!_uiTemporarilyHidDockedWindows)
            {
                return;
            }

            _uiTemporarilyHidDockedWindows = false;
            // Windows are not shown directly. The queued realign decides which one is visible and
            // where.
            Dispatcher.BeginInvoke(new Action(RealignDockedSessions), DispatcherPriority.Background);
        }

        /// <summary>
        /// A client's input target is its largest child window, or the top-level window when it has
        /// no child.
        /// </summary>
        private static IntPtr ResolveInputHandle(IntPtr windowHandle)
        {
            var childHandle = Win32.FindLargestChildWindow(windowHandle);
            return childHandle != IntPtr.Zero ? childHandle : windowHandle;
        }

        /// <summary>
        /// Forwards a key press from the launcher to the active docked client, with no effect when
        /// no docked session is active. Alt combinations arrive as Key.System, so SystemKey holds
        /// the real key and WM_SYSKEYDOWN is posted.
        /// </summary>
        private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            var session = _sessions.FirstOrDefault(item => item.IsActive && item.IsDocked);
            if (session is null)
            {
                return;
            }

            session.InputHandle = ResolveInputHandle(session.WindowHandle);
            var target = session.InputHandle;
            if (target == IntPtr.Zero)
            {
                return;
            }

            var virtualKey = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            FocusWindow(target);
            // The message goes to both the input child and the top-level window, because it is not
            // known which one reads it. A client with no child gets it once.
            Win32.PostMessage(target, Win32.WmSetFocus, IntPtr.Zero, IntPtr.Zero);
            var message = e.Key == Key.System ? Win32.WmSysKeyDown : Win32.WmKeyDown;
            var lParam = BuildKeyLParam(virtualKey, isKeyUp: false);
            // When the input child differs from the top-level window, the key is posted to both. A
            // client with no child gets it once.
            Win32.PostMessage(target, message, new IntPtr(virtualKey), lParam);
            if (target != session.WindowHandle)
            {
                Win32.PostMessage(session.WindowHandle, message, new IntPtr(virtualKey), lParam);
            }

            // Enter, Backspace and Tab also get a WM_CHAR with codes 13, 8 and 9 and a repeat
            // count of 1, posted only to the input window.
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                Win32.PostMessage(target, Win32.WmChar, new IntPtr(13), new IntPtr(1));
            }
            else if (e.Key == Key.Back)
            {
                Win32.PostMessage(target, Win32.WmChar, new IntPtr(8), new IntPtr(1));
            }
            else if (e.Key == Key.Tab)
            {
                Win32.PostMessage(target, Win32.WmChar, new IntPtr(9), new IntPtr(1));
            }

            // Handling the key stops WPF from acting on it in the launcher.
            e.Handled = true;
        }

        /// <summary>
        /// Key releases use the input handle stored by the last key press or activation, rather
        /// than resolving it again.
        /// </summary>
        private void OnPreviewKeyUp(object? sender, KeyEventArgs e)
        {
            var session = _sessions.FirstOrDefault(item => item.IsActive && item.IsDocked);
            if (session is null)
            {
                return;
            }

            var target = session.InputHandle;
            if (target == IntPtr.Zero)
            {
                return;
            }

            var isSysKey = e.Key == Key.System;
            var virtualKey = KeyInterop.VirtualKeyFromKey(isSysKey ? e.SystemKey : e.Key);
            var message = isSysKey ? Win32.WmSysKeyUp : Win32.WmKeyUp;
            var lParam = BuildKeyLParam(virtualKey, isKeyUp: true);
            Win32.PostMessage(target, message, new IntPtr(virtualKey), lParam);
            if (target != session.WindowHandle)
            {
                Win32.PostMessage(session.WindowHandle, message, new IntPtr(virtualKey), lParam);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Each UTF-16 unit of the typed text is posted as its own WM_CHAR with repeat count 1, so
        /// a surrogate pair arrives as two messages.
        /// </summary>
        private void OnTextInput(object? sender, TextCompositionEventArgs e)
        {
            var session = _sessions.FirstOrDefault(item => item.IsActive && item.IsDocked);
            if (session is null || string.IsNullOrEmpty(e.Text))
            {
                return;
            }

            var target = session.InputHandle;
            if (target == IntPtr.Zero)
            {
                return;
            }

            foreach (var c in e.Text)
            {
                Win32.PostMessage(target, Win32.WmChar, new IntPtr(c), new IntPtr(1));
                if (target != session.WindowHandle)
                {
                    Win32.PostMessage(session.WindowHandle, Win32.WmChar, new IntPtr(c), new IntPtr(1));
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Builds the WM_KEYDOWN/WM_KEYUP lParam: repeat count 1 in bits 0 to 15 and the scan code
        /// from MapVirtualKey in bits 16 to 23. Key-up also sets bits 30 and 31. With a US layout,
        /// virtual key 0x41 maps to scan code 0x1E and gives 0x001E0001 down and 0xC01E0001 up.
        /// </summary>
        private static IntPtr BuildKeyLParam(int virtualKey, bool isKeyUp)
        {
            var scanCode = (int)Win32.MapVirtualKey((uint)virtualKey, 0);
            var lParam = 1 | (scanCode << 16);

            if (isKeyUp)
            {
                lParam |= unchecked((int)0xC0000000);
            }

            return new IntPtr(lParam);
        }

        /// <summary>
        /// Raises, activates, foregrounds and focuses the window, in that order. Zero or destroyed
        /// handles are ignored.
        /// </summary>
        private static void FocusWindow(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero || !Win32.IsWindow(windowHandle))
            {
                return;
            }

            Win32.BringWindowToTop(windowHandle);
            Win32.SetActiveWindow(windowHandle);
            Win32.SetForegroundWindow(windowHandle);
            Win32.SetFocus(windowHandle);
        }

        /// <summary>
        /// Asks the main window to close, waits 1.5 s, then kills the process and waits up to 1.5 s
        /// more. All exceptions are ignored, and null or exited processes return at once.
        /// </summary>
        private static void TryTerminateProcess(Process? process)
        {
            if (process is null || process.HasExited)
            {
                return;
            }

            try
            {
                process.CloseMainWindow();
            }
            catch
            {
            }

            try
            {
                if (!process.WaitForExit(1500))
                {
                    process.Kill();
                    process.WaitForExit(1500);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loading is counted, not flagged. Each start increments _pendingLaunches, hides docked
        /// windows once and shows the overlay. Each end decrements it, never below zero, and docked
        /// windows come back only when the count reaches zero. Two overlapping launches keep the
        /// overlay up until both end.
        /// </summary>
        private void SetLoadingState(bool isLoading, string title, string description)
        {
            if (isLoading)
            {
                _pendingLaunches++;
                LoadingTitleTextBlock.Text = title;
                LoadingDescriptionTextBlock.Text = description;
                GameWindowsHost.Visibility = Visibility.Collapsed;
                LoadingOverlayBorder.Visibility = Visibility.Visible;
                EmptyStateBorder.Visibility = Visibility.Collapsed;
                AddMainButton.IsEnabled = false;
                HideDockedWindowsForLoading();
                Activate();
                Focus();
                return;
            }

            _pendingLaunches = Math.Max(0, _pendingLaunches - 1);
            if (_pendingLaunches == 0)
            {
                RestoreDockedWindowsAfterLoading();
            }

            UpdateUiState();
        }

        /// <summary>
        /// Shown only when some session is docked and no launch is pending. RealignDockedSessions
        /// then keeps docked windows hidden.
        /// </summary>
        private void ShowReturnToGamePrompt()
        {
            if (!_sessions.Any(item => item.IsDocked) || _pendingLaunches > 0)
            {
                return;
            }

            _returnPromptVisible = true;
            UpdateUiState();
        }

        /// <summary>
        /// Returns without an update when no prompt is showing, so frequent mouse moves over the
        /// game area cost little.
        /// </summary>
        private void HideReturnToGamePrompt()
        {
            if (!_returnPromptVisible)
            {
                return;
            }

            _returnPromptVisible = false;
            UpdateUiState();
        }

        /// <summary>
        /// The loading counterpart of HideDockedWindowsForUi, with its own flag. Ending the loading
        /// state does not undo a UI hide.
        /// </summary>
        private void HideDockedWindowsForLoading()
        {
            if (_loadingTemporarilyHidDockedWindows)
            {
                return;
            }

            foreach (var session in _sessions.Where(item => item.IsDocked))
            {
                if (!Win32.IsWindow(session.WindowHandle))
                {
                    continue;
                }

                Win32.ShowWindow(session.WindowHandle, Win32.SwHide);
            }

            _loadingTemporarilyHidDockedWindows = true;
        }

        private void RestoreDockedWindowsAfterLoading()
        {
            if (!_loadingTemporarilyHidDockedWindows)
            {
                return;
            }

            _loadingTemporarilyHidDockedWindows = false;
            Dispatcher.BeginInvoke(new Action(RealignDockedSessions), DispatcherPriority.Background);
        }

        private void OnCursorMonitorTick(object? sender, EventArgs e)
        {
        }

        /// <summary>
        /// Every 900 ms, each session's name, level and resolution are read again from its process
        /// memory.
        /// </summary>
        private void OnCharacterNameTimerTick(object? sender, EventArgs e)
        {
            foreach (var session in _sessions)
            {
                RefreshSessionMetadata(session);
            }
        }

        /// <summary>
        /// A reading replaces a stored value only when it looks valid: a non-blank name, a positive
        /// level, or a resolution of at least 640x480. Earlier good values survive failed reads.
        /// The first valid resolution of a lone session also resizes the launcher once.
        /// </summary>
        private void RefreshSessionMetadata(MainSession session)
        {
            if (session.Process is null || session.Process.HasExited)
            {
                return;
            }

            var info = TryReadCharacterInfo(session.Process.Id);
            if (!string.IsNullOrWhiteSpace(info.characterName))
            {
                session.CharacterName = info.characterName;
            }

            if (info.characterLevel > 0)
            {
                session.CharacterLevel = info.characterLevel;
            }

            if (info.resolutionX >= 640 && info.resolutionY >= 480)
            {
                session.PreferredWidth = info.resolutionX;
                session.PreferredHeight = info.resolutionY;

                if (!session.HasAppliedRenderSizing && _sessions.Count == 1)
                {
                    session.HasAppliedRenderSizing = true;
                    Dispatcher.BeginInvoke(new Action(() => AdjustWindowToSession(session)), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Sets every fixed text from the language service and refreshes each session's localized
        /// properties. The empty-state text includes the limit and the executable name when
        /// settings exist.
        /// </summary>
        private void ApplyLocalizedText()
        {
            Title = L("priverel_txt_1");
            LauncherNameTextBlock.Text = L("priverel_txt_30");
            SubtitleTextBlock.Text = L("priverel_txt_2");
            InstancesTitleTextBlock.Text = L("priverel_txt_4");
            SessionSummaryTextBlock.Text = L("priverel_txt_5");
            AddMainButton.Content = L("priverel_txt_7");
            OpenChatButton.Content = L("priverel_txt_8");
            LoadingTitleTextBlock.Text = L("priverel_txt_9");
            LoadingDescriptionTextBlock.Text = L("priverel_txt_10");
            ReturnPromptTitleTextBlock.Text = L("priverel_txt_11");
            ReturnPromptDescriptionTextBlock.Text = L("priverel_txt_12");
            EmptyStateTitleTextBlock.Text = L("priverel_txt_13");
            EmptyStateDescriptionTextBlock.Text = _settings is null
                ? L("priverel_txt_14")
                : Lf("priverel_txt_14", _settings.MaxInstances, _settings.MainExecutableName);

            foreach (var session in _sessions)
            {
                session.RefreshLocalizedProperties();
            }
        }

        /// <summary>
        /// L returns the text for a key, and Lf formats it with arguments, both through
        /// LanguageService.Current.
        /// </summary>
        private string L(string key)
        {
            return _language.Get(key);
        }

        private string Lf(string key, params object[] args)
        {
            return _language.Format(key, args);
        }

        /// <summary>
        /// Opens the process for query and memory read, follows the 4-byte pointer at
        /// MainCharacterStructAddress, and reads the name, level and resolution. Any failure to
        /// open, to read the pointer, or to read the name, and a zero pointer, give (null, 0, 0,
        /// 0). The handle is closed in finally on every path after a successful open.
        /// </summary>
        private static (string? characterName, int characterLevel, int resolutionX, int resolutionY) TryReadCharacterInfo(int processId)
        {
            const uint processQueryInformation = 0x0400;
            const uint processVmRead = 0x0010;
            var processHandle = Win32.OpenProcess(processQueryInformation | processVmRead, false, processId);
            if (processHandle == IntPtr.Zero)
            {
                return default;
            }

            try
            {
                if (!TryReadInt32(processHandle, new IntPtr(MainCharacterStructAddress), out var characterStructAddress) || characterStructAddress == 0)
                {
                    return default;
                }

                var buffer = new byte[CharacterNameLength];
                // A partial read of at least one byte is accepted. Unread bytes stay zero, so the
                // NUL cut below ends the name there.
                if (!Win32.ReadProcessMemory(processHandle, new IntPtr(characterStructAddress), buffer, buffer.Length, out var bytesRead) || bytesRead.ToInt32() <= 0)
                {
                    return default;
                }

                var rawText = System.Text.Encoding.ASCII.GetString(buffer);
                var terminatorIndex = rawText.IndexOf('\0');
                if (terminatorIndex >= 0)
                {
                    rawText = rawText.Substring(0, terminatorIndex);
                }

                // Control characters are removed and the name trimmed, and an empty result becomes
                // null so callers keep the previous name.
                var characterName = new string(rawText.Where(ch => !char.IsControl(ch)).ToArray()).Trim();
                // The results of these reads are ignored. A failed read leaves the value at 0,
                // which callers treat as missing.
                TryReadInt16(processHandle, new IntPtr(characterStructAddress + CharacterLevelOffset), out var level);
                TryReadInt32(processHandle, new IntPtr(MainResolutionXAddress), out var resolutionX);
                TryReadInt32(processHandle, new IntPtr(MainResolutionYAddress), out var resolutionY);
                return (characterName.Length == 0 ? null : characterName, level, resolutionX, resolutionY);
            }
            finally
            {
                Win32.CloseHandle(processHandle);
            }
        }

        /// <summary>
        /// Succeeds only when exactly 4 bytes are read. On failure the value stays 0. BitConverter
        /// uses the machine's byte order.
        /// </summary>
        private static bool TryReadInt32(IntPtr processHandle, IntPtr address, out int value)
        {
            value = 0;
            var buffer = new byte[4];
            if (!Win32.ReadProcessMemory(processHandle, address, buffer, buffer.Length, out var bytesRead) || bytesRead.ToInt32() != 4)
            {
                return false;
            }

            value = BitConverter.ToInt32(buffer, 0);
            return true;
        }

        /// <summary>
        /// The 2-byte counterpart of TryReadInt32, with the same zero-on-failure rule.
        /// </summary>
        private static bool TryReadInt16(IntPtr processHandle, IntPtr address, out short value)
        {
            value = 0;
            var buffer = new byte[2];
            if (!Win32.ReadProcessMemory(processHandle, address, buffer, buffer.Length, out var bytesRead) || bytesRead.ToInt32() != 2)
            {
                return false;
            }

            value = BitConverter.ToInt16(buffer, 0);
            return true;
        }

        /// <summary>
        /// Maps GameAreaGrid's top-left corner into window coordinates and tests whether the point
        /// lies inside its rectangle. It returns false before load, at zero size, or when the
        /// translation throws.
        /// </summary>
        private bool IsPointOverGameArea(System.Windows.Point point)
        {
            if (!IsLoaded || GameAreaGrid.ActualWidth <= 0 || GameAreaGrid.ActualHeight <= 0)
            {
                return false;
            }

            try
            {
                var topLeft = GameAreaGrid.TranslatePoint(new System.Windows.Point(0, 0), this);
                var area = new System.Windows.Rect(topLeft.X, topLeft.Y, GameAreaGrid.ActualWidth, GameAreaGrid.ActualHeight);
                return area.Contains(point);
            }
            catch
            {
                return false;
            }
        }
    }
}
