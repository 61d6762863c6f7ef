// Stand-in for the game Valheim (not rebuilt here): what PlayerPinSnap calls and a host needs to drive it.
using System.Collections.Generic;
using UnityEngine;

public class ZNetPeer
{
    public bool m_ready;
    public int m_playerListsReceived;
    public int m_positionsReceived;

    public bool IsReady() { return m_ready; }
}

public class ZNet
{
    /// <summary>The running game's ZNet; null in the main menu.</summary>
    public static ZNet instance;

    public bool m_isServer;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public bool IsServer() { return m_isServer; }

    public List<ZNetPeer> GetPeers() { return m_peers; }

    /// <summary>On a client, the peer that is the server; on the server, null.</summary>
    public ZNetPeer GetServerPeer() { return m_isServer || m_peers.Count == 0 ? null : m_peers[0]; }

    private void SendPlayerList()
    {
        foreach (var peer in m_peers)
        {
            if (peer.IsReady()) { peer.m_playerListsReceived++; }
        }
    }

    private void SendServerSyncPlayerData(ZNetPeer peer) { peer.m_positionsReceived++; }
}

public class Minimap
{
    public Vector3[] m_playerPositions;
    public Vector3[] m_playerPins;

    /// <summary>As in the game, each pin glides toward its player at 200 m/s.</summary>
    public void UpdatePlayerPins(float dt)
    {
        for (var i = 0; i < m_playerPins.Length; i++)
        {
            m_playerPins[i] = Vector3.MoveTowards(m_playerPins[i], m_playerPositions[i], 200f * dt);
        }
    }
}
