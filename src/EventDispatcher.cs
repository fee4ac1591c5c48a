/// <summary>
/// Forwards status messages and command events to the delegate assigned for each, calling it
/// synchronously on the caller's thread. Each Raise method does nothing when its delegate is null
/// or its enabled flag is false, so callers need no checks of their own.
/// </summary>
public sealed class EventDispatcher
{
    public MessageHandler StatusHandler;
    public string Label = string.Empty;
    public bool StatusEnabled = true;
    public bool IsAttached;
    public bool EventsEnabled = true;
    public SessionHandler EventSink;

    public EventDispatcher()
    {
    }

    public void RaiseStatus(string message, bool important)
    {
        if (this.StatusHandler == null)
        {
            return;
        }
        if (!this.StatusEnabled)
        {
            return;
        }
        this.StatusHandler(message, important);
    }

    public void RaiseEvent(CommandKind kind, object obj)
    {
        if (this.EventSink == null)
        {
            return;
        }
        if (!this.EventsEnabled)
        {
            return;
        }
        this.EventSink(kind, obj);
    }
}
