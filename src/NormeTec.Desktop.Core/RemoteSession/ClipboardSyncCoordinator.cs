namespace NormeTec.Desktop.Core.RemoteSession;

/// <summary>
/// Prevents feedback loops when clipboard runs in both directions: first applying
/// remote text suppresses the next local send of the same text; first local send
/// suppresses re-applying the same text. Does not poll the OS clipboard (control-plane only).
/// </summary>
public sealed class ClipboardSyncCoordinator
{
    private readonly object _gate = new();
    /// <summary>
    /// Shared by both directions: text just received blocks echoing it back, and text just sent
    /// blocks re-applying it.
    /// </summary>
    private string? _lastKnownText;
    private bool _active;

    public bool IsActive
    {
        get
        {
            lock (_gate)
            {
                return _active;
            }
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            _active = true;
            // Cleared on start and stop so a new session never suppresses its first clipboard
            // text.
            _lastKnownText = null;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _active = false;
            _lastKnownText = null;
        }
    }

    /// <summary>
    /// Use when writing <paramref name="text"/> to the OS clipboard after receiving <c>clipboard.sync</c>.
    /// </summary>
    public bool TryAcceptRemoteText(string text, out string accepted)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The out value is set before the checks, so it holds the input even when false is
        // returned.
        accepted = text;
        lock (_gate)
        {
            if (!_active)
            {
                return false;
            }

            // Ordinal match only; a null stored text never matches, so the first text after start
            // passes.
            if (string.Equals(text, _lastKnownText, StringComparison.Ordinal))
            {
                return false;
            }

            _lastKnownText = text;
            return true;
        }
    }

    /// <summary>
    /// Use before sending <c>clipboard.sync</c> with <paramref name="text"/> read from local clipboard.
    /// </summary>
    public bool TryPrepareLocalSend(string text, out string toSend)
    {
        ArgumentNullException.ThrowIfNull(text);
        toSend = text;
        lock (_gate)
        {
            if (!_active)
            {
                return false;
            }

            if (string.Equals(text, _lastKnownText, StringComparison.Ordinal))
            {
                return false;
            }

            _lastKnownText = text;
            return true;
        }
    }
}
