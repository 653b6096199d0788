namespace DeadGround.Content;

/// <summary>
/// Bad content or a bad replay, with a message that names the file and the entry, so the person
/// editing the data knows where to look.
/// </summary>
public sealed class ContentException(string message) : Exception(message);
