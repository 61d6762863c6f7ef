/*
 * Tests drive PlayerPinSnapPlugin as BepInEx and the game would, calling its private Awake, Update
 * and OnDestroy by reflection. Each test gets a new plugin and console capture, and disposal calls
 * OnDestroy and clears ZNet.instance, so no patch or game carries into the next test. Settings
 * change through Set, pins move through the Minimap stub, and sends are counted on one peer.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using PlayerPinSnap;
using UnityEngine;
using Xunit;

// The plug-in's state is static and its patch global: one class, whose tests xunit runs one at a time.
public class PlayerPinSnapTests : IDisposable
{
    private readonly StringWriter _console = new StringWriter();
    private readonly PlayerPinSnapPlugin _plugin = new PlayerPinSnapPlugin();
    private readonly ZNetPeer _peer = new ZNetPeer { m_ready = true };

    public PlayerPinSnapTests()
    {
        Console.SetOut(_console);
        Call("Awake");
    }

    public void Dispose()
    {
        Call("OnDestroy");
        ZNet.instance = null;
    }

    [Fact]
    public void PinFurtherThanSnapDistanceJumpsAndNearerGlidesAtGlideSpeed()
    {
        Set("02 Map", "SnapDistance", 50f);
        Set("02 Map", "GlideSpeed", 100f);
        var minimap = PinsAt(60f, 40f);
        minimap.UpdatePlayerPins(0.25f);
        // The 60 m pin is over the 50 m snap distance and jumps to 60; the 40 m pin glides 100 m/s
        // × 0.25 s = 25.
        Assert.Equal(new[] { 60f, 25f }, Array.ConvertAll(minimap.m_playerPins, pin => pin.x));
    }

    [Fact]
    public void PinsGlideAsInTheGameWhenDisabledAndAfterUnload()
    {
        Assert.Contains("PlayerPinSnap 0.1.0 loaded.", _console.ToString());
        Set("01 General", "Enabled", false);
        var minimap = PinsAt(500f);
        minimap.UpdatePlayerPins(0.25f);
        // Disabled, the game's 200 m/s applies: 200 × 0.25 = 50.
        Assert.Equal(50f, minimap.m_playerPins[0].x);

        Set("01 General", "Enabled", true);
        Call("OnDestroy");
        minimap.UpdatePlayerPins(0.25f);
        // From 50 another 50 m gives 100: after OnDestroy the game's speed holds even with Enabled
        // true.
        Assert.Equal(100f, minimap.m_playerPins[0].x);
    }

    [Fact]
    public void ServerSendsPlayerListEverySendIntervalAndNothingExtraAtTheGamesIntervalOrDisabled()
    {
        Frames(true, 4);
        // Four 0.25 s frames are 1 s, two default 0.5 s intervals, so two lists.
        Assert.Equal(2, _peer.m_playerListsReceived);

        Set("03 Network", "SendInterval", 2f);
        Frames(true, 8);
        Set("03 Network", "SendInterval", 0.5f);
        Set("01 General", "Enabled", false);
        Frames(true, 8);
        // Eight frames span a full 2 s interval, and then eight disabled frames follow, yet the
        // count must stay at 2.
        Assert.Equal(2, _peer.m_playerListsReceived);
    }

    [Fact]
    public void ClientSendsOwnPositionEverySendIntervalOnlyToAReadyServerPeer()
    {
        Frames(false, 4);
        // As a client, the stub's server peer is this peer, so two intervals give two positions.
        Assert.Equal(2, _peer.m_positionsReceived);

        _peer.m_ready = false;
        Frames(false, 4);
        Assert.Equal(2, _peer.m_positionsReceived);
    }

    [Fact]
    public void SendThatThrowsIsLoggedAndNoSendFollows()
    {
        var harmony = new Harmony("tests.throwingsend");
        // The prefix throws, so calling SendPlayerList throws.
        harmony.Patch(AccessTools.Method(typeof(ZNet), "SendPlayerList"), new HarmonyMethod(typeof(PlayerPinSnapTests), nameof(Throw)));
        Frames(true, 2);
        harmony.UnpatchSelf();
        Assert.Contains("[Error: PlayerPinSnap] Sending positions failed", _console.ToString());

        Frames(true, 4);
        // Four frames would otherwise send two lists; none arrive after the failure.
        Assert.Equal(0, _peer.m_playerListsReceived);
    }

    private static bool Throw() { throw new InvalidOperationException(); }

    private void Call(string method)
    {
        typeof(PlayerPinSnapPlugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_plugin, null);
    }

    /// <summary>
    /// Binding the plug-in's own section and key returns its existing entry, so the value passed as
    /// default is ignored and must be set through Value.
    /// </summary>
    private void Set<T>(string section, string key, T value) { _plugin.Config.Bind(section, key, value, "").Value = value; }

    private static Minimap PinsAt(params float[] xs)
    {
        return new Minimap { m_playerPositions = Array.ConvertAll(xs, x => new Vector3(x, 0f, 0f)), m_playerPins = new Vector3[xs.Length] };
    }

    // A game with this test's peer, then frames of 0.25 s (the default SendInterval, 0.5 s, is two).
    private void Frames(bool server, int count)
    {
        // The game is built once per test and kept across Frames calls; only the server flag
        // changes.
        ZNet.instance ??= new ZNet { m_peers = { _peer } };
        ZNet.instance.m_isServer = server;
        for (var i = 0; i < count; i++)
        {
            Time.unscaledDeltaTime = 0.25f;
            Call("Update");
        }
    }
}
