/*
 * Runs one of two flows chosen by the runtime role. The host loads or registers its credentials,
 * shows them, and starts a host RemoteSessionRuntime whose end, or a password rotation, starts a
 * fresh wait. The technician turns a typed partner id into a session id and starts a technician
 * runtime. Its WebRTC session draws decoded frames through Render, and mouse and key input is
 * mapped to frame pixels and sent back over that session. Only one runtime lives in _runtime at a
 * time, because CreateRuntime disposes the previous one. Runtime callbacks arrive off the UI
 * thread and are marshalled through the Dispatcher.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NormeTec.Desktop.Core.RemoteSession;
using NormeTec.Desktop.Core.WebRtc;
using NormeTec.Desktop.UI.Configuration;

namespace NormeTec.Desktop.UI;

/// <summary>
/// The window the app opens: the host waits for a technician with its partner id and password;
/// the technician connects to a partner id and sees and controls the remote screen.
/// </summary>
public partial class MainWindow : Window, IDecodedVideoFrameSurface
{
    /// <summary>
    /// SetThreadExecutionState flags: ES_CONTINUOUS makes the request last until changed, and
    /// ES_SYSTEM_REQUIRED keeps the system from sleeping.
    /// </summary>
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;

    /// <summary>
    /// Resolved once per window and used for registration, password rotation and every runtime it
    /// creates.
    /// </summary>
    private readonly string _endpoint = ConfigurationProvider.GetSignalingOptions().Endpoint;
    /// <summary>
    /// Read once, so changing the environment variable after launch does not switch the window's
    /// flow.
    /// </summary>
    private readonly RemoteSessionRole _role = RuntimeRoleProvider.GetRole();
    /// <summary>
    /// The current runtime, replaced by CreateRuntime and disposed in OnClosed; null before the
    /// first start, so input, clipboard and black-screen handlers do nothing or report an error.
    /// </summary>
    private RemoteSessionRuntime? _runtime;
    /// <summary>
    /// Set only by ShowCredentials; WaitForTechnicianAsync dereferences it with !, so credentials
    /// must be shown before any wait starts.
    /// </summary>
    private HostCredentials? _credentials;
    /// <summary>
    /// Created on the UI thread by Render; its pixel size is the frame size SendPointer maps into,
    /// and while it is null that size is 0x0, so no pointer input is sent.
    /// </summary>
    private WriteableBitmap? _bitmap;

    public MainWindow()
    {
        InitializeComponent();
        // Shows the registration as it actually is, not a saved preference.
        StartWithWindowsCheckBox.IsChecked = StartupRegistration.IsEnabled();
        KeepAwakeCheckBox.IsChecked = UiSettingsStore.PreventSleep;
        // Applies the stored sleep preference as soon as the window exists, before any session
        // starts.
        ApplyKeepAwake();

        if (_role == RemoteSessionRole.Host)
        {
            HostPanel.Visibility = Visibility.Visible;
            // Not awaited; StartHostAsync reports its own failures in the status text.
            _ = StartHostAsync();
        }
        else
        {
            TechnicianPanel.Visibility = Visibility.Visible;
            RecentList.Visibility = Visibility.Visible;
            RemoteScreenHost.Visibility = Visibility.Visible;
            // Only the technician sees recent partners; the host never loads the list.
            RecentList.ItemsSource = RecentConnectionsStore.Load();
        }
    }

    public void Render(DecodedVideoFrame frame)
    {
        // Called on the native thread with a buffer the decoder reuses, so the pixels are copied
        // here, red and blue swapped for Bgra32.
        var rgba = frame.Rgba;
        // Each pixel's bytes go from R,G,B,A to B,G,R,A, so 10,20,30,255 becomes 30,20,10,255. The
        // array length stays the same; a 2x3 frame stays 24 bytes.
        var bgra = new byte[rgba.Length];
        for (var i = 0; i < rgba.Length; i += 4)
        {
            bgra[i] = rgba[i + 2];
            bgra[i + 1] = rgba[i + 1];
            bgra[i + 2] = rgba[i];
            bgra[i + 3] = rgba[i + 3];
        }

        var width = (int)frame.Width;
        var height = (int)frame.Height;
        // The bitmap may only be touched on the UI thread; the queued lambda holds the copied
        // array, which stays valid after the decoder reuses its buffer.
        Dispatcher.InvokeAsync(() =>
        {
            // A new bitmap is made only on the first frame or when the remote resolution changes,
            // and the Image is pointed at it each time.
            if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
            {
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                RemoteImage.Source = _bitmap;
            }

            // Stride is four bytes per Bgra32 pixel, so a 1920-pixel-wide frame has rows of 7680
            // bytes.
            _bitmap.WritePixels(new Int32Rect(0, 0, width, height), bgra, width * 4, 0);
        });
    }

    /// <summary>
    /// Stored credentials are used as they are; the server is asked for new ones only when no
    /// partner id is stored.
    /// </summary>
    private async Task StartHostAsync()
    {
        try
        {
            var credentials = HostCredentialsProvider.LoadOrCreateHostCredentials();
            if (string.IsNullOrWhiteSpace(credentials.PartnerId))
            {
                credentials = await HostCredentialsProvider.RegisterHostAsync(_endpoint);
            }

            // Must come before the wait, because ShowCredentials sets the _credentials field that
            // WaitForTechnicianAsync reads.
            ShowCredentials(credentials);
            await WaitForTechnicianAsync();
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message);
        }
    }

    /// <summary>
    /// Starts a new host runtime. The session id is the normalized partner id, which matches what a
    /// technician gets after normalizing the typed id. The password is the join token. The host
    /// never sets a video surface.
    /// </summary>
    private async Task WaitForTechnicianAsync()
    {
        var credentials = _credentials!;
        var sessionId = RecentConnectionsStore.NormalizePartnerId(credentials.PartnerId);
        var runtime = CreateRuntime();
        ShowStatus("waiting for a technician");
        // The bool result is ignored here; failures surface through runtime events or the caller's
        // catch.
        await runtime.StartAsync(CreateOptions(sessionId, credentials.DeviceUid, RemoteSessionRole.Host, credentials.Password));
    }

    /// <summary>
    /// The new credentials are shown first, so the wait that follows reads the rotated password.
    /// </summary>
    private async void OnNewPasswordClick(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowCredentials(await HostCredentialsProvider.RotatePasswordAsync(_endpoint));
            // The waiting session joined with the old password; it waits again with the new one.
            await WaitForTechnicianAsync();
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message);
        }
    }

    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        var typedId = PartnerIdBox.Text;
        // Normalization may leave nothing, for example when only spaces or dashes were typed, and
        // an empty session id is refused before any runtime is made.
        var sessionId = RecentConnectionsStore.NormalizePartnerId(typedId);
        if (sessionId.Length == 0)
        {
            ShowStatus("Enter the partner ID of the computer to connect to.");
            return;
        }

        try
        {
            var runtime = CreateRuntime();
            // Without a WebRTC session there is no frame surface and no mute, but signaling still
            // starts.
            if (runtime.WebRtcSession is { } webRtc)
            {
                webRtc.VideoFrameSurface = this;
                webRtc.IsAudioMuted = MuteAudioCheckBox.IsChecked == true;
            }

            // The technician joins as this device's uid and uses the typed password as the token.
            var options = CreateOptions(sessionId, HostCredentialsProvider.GetDeviceUid(), RemoteSessionRole.Technician, TechnicianPasswordBox.Password);
            if (await runtime.StartAsync(options))
            {
                // The id is recorded as it was typed, and only after a successful start; the list
                // is then reloaded so the newest entry shows first.
                RecentConnectionsStore.Record(typedId);
                RecentList.ItemsSource = RecentConnectionsStore.Load();
            }
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message);
        }
    }

    private async void OnDisconnectClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_runtime is not null)
            {
                // The reason string is passed through to the runtime as given.
                await _runtime.DisconnectAsync("technician_disconnect");
            }
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message);
        }
    }

    private void OnRecentSelected(object sender, SelectionChangedEventArgs e)
    {
        // Selecting an entry only fills the box; connecting still needs the Connect button.
        if (RecentList.SelectedItem is RecentConnection recent)
        {
            PartnerIdBox.Text = recent.PartnerId;
        }
    }

    private async void OnBlackScreenClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_runtime is null)
            {
                // Thrown so that the missing runtime goes through the same revert-and-report path
                // as a failed request.
                throw new InvalidOperationException("Connect to a partner first.");
            }

            // The click has already toggled the check box, so its new value is the state being
            // requested.
            await _runtime.RequestBlackScreenAsync(BlackScreenCheckBox.IsChecked == true);
        }
        catch (Exception ex)
        {
            // Undoes the click's toggle so the box shows the state before the failed request.
            BlackScreenCheckBox.IsChecked = !BlackScreenCheckBox.IsChecked;
            ShowStatus(ex.Message);
        }
    }

    private void OnMuteAudioClick(object sender, RoutedEventArgs e)
    {
        // Applies the mute at once to a live session; OnConnectClick applies the box's value to
        // each new session.
        if (_runtime?.WebRtcSession is { } webRtc)
        {
            webRtc.IsAudioMuted = MuteAudioCheckBox.IsChecked == true;
        }
    }

    private void OnStartWithWindowsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            StartupRegistration.SetEnabled(StartWithWindowsCheckBox.IsChecked == true);
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message);
        }

        // Re-read after the attempt, so the box shows the real registration even when SetEnabled
        // threw.
        StartWithWindowsCheckBox.IsChecked = StartupRegistration.IsEnabled();
    }

    private void OnKeepAwakeClick(object sender, RoutedEventArgs e)
    {
        UiSettingsStore.PreventSleep = KeepAwakeCheckBox.IsChecked == true;
        // Stored first, because ApplyKeepAwake reads the preference from the store, not from the
        // check box.
        ApplyKeepAwake();
    }

    private async void OnActivated(object? sender, EventArgs e)
    {
        // Text copied in another app goes to the peer when the window comes back; the
        // coordinator drops what was just received from the peer.
        if (_runtime?.State != RemoteSessionState.Connected)
        {
            return;
        }

        // Reading the clipboard or sending can throw; the error goes to the status text instead of
        // escaping this async void handler.
        try
        {
            if (Clipboard.ContainsText())
            {
                await _runtime.SendClipboardTextAsync(Clipboard.GetText());
            }
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Ends any session when the window closes; clearing the field makes later handlers see no
        // runtime.
        _runtime?.Dispose();
        _runtime = null;
    }

    private void OnRemoteMouseMove(object sender, MouseEventArgs e)
    {
        SendPointer(e, (webRtc, x, y) => webRtc.SendMouseMove(x, y));
    }

    private void OnRemoteMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focusing the remote screen lets the key handlers below receive keystrokes after a click.
        RemoteScreenHost.Focus();
        SendPointer(e, (webRtc, x, y) => webRtc.SendMouseDown(ButtonName(e.ChangedButton), x, y));
    }

    private void OnRemoteMouseUp(object sender, MouseButtonEventArgs e)
    {
        SendPointer(e, (webRtc, x, y) => webRtc.SendMouseUp(ButtonName(e.ChangedButton), x, y));
    }

    private void OnRemoteMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Sends horizontal 0 and the WPF wheel delta as the vertical amount, which is usually 120
        // per notch.
        SendPointer(e, (webRtc, x, y) => webRtc.SendMouseWheel(0, e.Delta, x, y));
    }

    private void OnRemoteKeyDown(object sender, KeyEventArgs e)
    {
        // Marked handled so WPF does not also act on the key locally, for example by moving focus
        // on Tab.
        e.Handled = true;
        SendInput(webRtc => webRtc.SendKeyDown(VirtualKey(e)));
    }

    private void OnRemoteKeyUp(object sender, KeyEventArgs e)
    {
        e.Handled = true;
        SendInput(webRtc => webRtc.SendKeyUp(VirtualKey(e)));
    }

    /// <summary>
    /// The position is taken relative to the remote screen host and mapped into frame pixels, with
    /// the letterbox removed. In a 200x100 host showing a 100x100 frame, (100,25) maps to (50,25).
    /// Points in the bars, or any point before the first frame or layout, map to null and send
    /// nothing.
    /// </summary>
    private void SendPointer(MouseEventArgs e, Func<WebRtcSession, int, int, int> send)
    {
        var position = e.GetPosition(RemoteScreenHost);
        var mapped = RemoteInputCoordinateMapper.MapToFramePixels(
            position.X,
            position.Y,
            RemoteScreenHost.ActualWidth,
            RemoteScreenHost.ActualHeight,
            (uint)(_bitmap?.PixelWidth ?? 0),
            (uint)(_bitmap?.PixelHeight ?? 0));
        if (mapped is { } pixel)
        {
            SendInput(webRtc => send(webRtc, pixel.X, pixel.Y));
        }
    }

    private void SendInput(Func<WebRtcSession, int> send)
    {
        // Input goes out only while the runtime is Connected and has a WebRTC session; otherwise
        // it is silently dropped.
        if (_runtime?.State != RemoteSessionState.Connected || _runtime.WebRtcSession is not { } webRtc)
        {
            return;
        }

        try
        {
            send(webRtc);
        }
        catch (Exception ex)
        {
            // A send without the native bridge throws InvalidOperationException, which ends up in
            // the status text instead of breaking the input handlers.
            ShowStatus(ex.Message);
        }
    }

    /// <summary>
    /// The extra buttons get the short names "x1" and "x2"; the rest use the enum name, such as
    /// "Left", "Right" or "Middle".
    /// </summary>
    private static string ButtonName(MouseButton button) => button switch
    {
        MouseButton.XButton1 => "x1",
        MouseButton.XButton2 => "x2",
        _ => button.ToString()
    };

    /// <summary>
    /// Keys pressed with Alt arrive as Key.System with the real key in SystemKey, so Alt+F4 sends
    /// F4's virtual key and not the placeholder.
    /// </summary>
    private static ushort VirtualKey(KeyEventArgs e) =>
        (ushort)KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);

    /// <summary>
    /// The old runtime is disposed before the new one is built, and both handlers are attached
    /// before StartAsync so the first events are seen. OnRuntimeEvent compares the sender with this
    /// field, so only the current runtime drives the host's re-wait.
    /// </summary>
    private RemoteSessionRuntime CreateRuntime()
    {
        _runtime?.Dispose();
        _runtime = null;
        var runtime = new RemoteSessionRuntime(_endpoint);
        runtime.EventRaised += OnRuntimeEvent;
        runtime.ClipboardTextReceived += OnClipboardTextReceived;
        _runtime = runtime;
        return runtime;
    }

    private RemoteSessionOptions CreateOptions(string sessionId, string actorId, RemoteSessionRole role, string token)
    {
        // Both sides pass the session id as the tenant, so the clipboard check accepts the text.
        return new RemoteSessionOptions(sessionId, sessionId, actorId, role, token, _endpoint, RequirePrivacy: false);
    }

    private void OnRuntimeEvent(object? sender, RemoteSessionEvent e)
    {
        // The status shows the raw event name, for example "disconnected".
        Dispatcher.InvokeAsync(async () =>
        {
            ShowStatus(e.Name);
            // A host whose session ended waits for the next technician with a new runtime.
            if (_role == RemoteSessionRole.Host && ReferenceEquals(sender, _runtime) && e.Name is "disconnected" or "terminated")
            {
                try
                {
                    await WaitForTechnicianAsync();
                }
                catch (Exception ex)
                {
                    ShowStatus(ex.Message);
                }
            }
        });
    }

    private void OnClipboardTextReceived(object? sender, string text)
    {
        // The clipboard can only be set on the UI thread, and setting it can throw while another
        // process holds it.
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message);
            }
        });
    }

    private void ShowCredentials(HostCredentials credentials)
    {
        _credentials = credentials;
        // The id is normalized and then formatted for display, so "123456789" shows as "123 456
        // 789".
        PartnerIdText.Text = RecentConnectionsStore.FormatPartnerId(RecentConnectionsStore.NormalizePartnerId(credentials.PartnerId));
        PasswordText.Text = credentials.Password;
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
    }

    private static void ApplyKeepAwake()
    {
        // Holds for the UI thread, which lives as long as the app.
        SetThreadExecutionState(UiSettingsStore.PreventSleep ? EsContinuous | EsSystemRequired : EsContinuous);
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);
}
