namespace PlayerMapLayers;

/// <summary>
/// Who is behind a network sender: the server trusts its own view of each peer over what a
/// package claims. The server's own uid is the local player of a hosting client.
/// </summary>
internal static class AccountIdentity
{
    internal static string LocalCharacterName() =>
        Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "";

    internal static string ResolveCharacterName(long sender, string submitted)
    {
        string name = sender == ZNet.GetUID() ? LocalCharacterName() : ZNet.instance?.GetPeer(sender)?.m_playerName;
        return string.IsNullOrWhiteSpace(name) ? submitted : name;
    }

    /// <summary>
    /// The socket's host name is the platform id or address of the peer's account, stable across
    /// its characters; a peer without one falls back to its uid.
    /// </summary>
    internal static string ResolveAccountKey(long sender)
    {
        if (sender == ZNet.GetUID()) return "local:" + LocalCharacterName();
        string host = ZNet.instance?.GetPeer(sender)?.m_socket?.GetHostName();
        return string.IsNullOrEmpty(host) ? "uid:" + sender : host;
    }
}
