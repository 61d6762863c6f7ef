// The start: plays the host's part, BepInEx's and the game's frame loop, on the stand-ins of stubs/.
using System;
using System.Reflection;
using PlayerPinSnap;
using UnityEngine;

// A server with one ready peer; players 60 m and 500 m (a teleport) from their pins.
var peer = new ZNetPeer { m_ready = true };
ZNet.instance = new ZNet { m_isServer = true, m_peers = { peer } };
// Pins start at the origin: 60 m and 500 m from their players.
var minimap = new Minimap { m_playerPositions = new[] { new Vector3(60f, 0f, 0f), new Vector3(500f, 0f, 0f) }, m_playerPins = new Vector3[2] };

var plugin = new PlayerPinSnapPlugin();
Call("Awake");
for (var frame = 1; frame <= 20; frame++)
{
    Time.unscaledDeltaTime = 0.1f;
    Call("Update");
    // The game's glide alone moves a pin at most 200 × 0.1 = 20 m per frame.
    minimap.UpdatePlayerPins(Time.unscaledDeltaTime);
    Console.WriteLine("t=" + (frame * 0.1f).ToString("0.0") + "s near pin x=" + minimap.m_playerPins[0].x +
        ", far pin x=" + minimap.m_playerPins[1].x + " player lists sent=" + peer.m_playerListsReceived);
}
Call("OnDestroy");

void Call(string method)
{
    typeof(PlayerPinSnapPlugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
}
