/// <summary>
/// Handler taking a CommandKind and an object payload, returning nothing.
/// </summary>
public delegate void SessionHandler(CommandKind kind, object data);
