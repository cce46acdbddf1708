// Stand-in for Photon, the game's network layer: only whether this client hosts the session.
public static class PhotonNetwork
{
    /// <summary>The example's client hosts the session.</summary>
    public static bool isMasterClient = true;
}
