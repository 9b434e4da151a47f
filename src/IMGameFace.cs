/// <summary>
/// The game's face to its server.
/// </summary>
public static class IMGameFace
{
    // The game server's base URL, ending in "/"; the start sets it.
    public static string m_gameServerURL;
}
