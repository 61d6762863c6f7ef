/*
 * Controls how player pins move on the minimap and makes player positions arrive more often. A
 * Harmony transpiler points the Vector3.MoveTowards call in Minimap.UpdatePlayerPins at PinStep,
 * which jumps or glides using the static config entries. Separately, Update runs a timer that
 * invokes the game's ZNet senders through reflection, and these calls come on top of the game's
 * own sending. Awake must run first, because it binds the config, looks up the senders and applies
 * the patch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PlayerPinSnap
{
    /// <summary>
    /// Player pins on the minimap. A pin jumps to its new position at once when that position is
    /// further away than SnapDistance. Otherwise it glides at GlideSpeed m/s. The game's movement
    /// step for player pins is replaced by PlayerPinSnapPlugin.PinStep. The server sends the list
    /// of player positions (ZNet.SendPlayerList) every SendInterval seconds. A client sends its own
    /// position (ZNet.SendServerSyncPlayerData) at the same interval.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class PlayerPinSnapPlugin : BaseUnityPlugin
    {
        public const string Guid = "velvalor.playerpinsnap";
        public const string Name = "PlayerPinSnap";
        public const string Version = "0.1.0";

        private const float VanillaGlideSpeed = 200f;
        private const float VanillaSendInterval = 2f;

        /// <summary>
        /// These are static so that PinStep and the transpiler, which run without a plugin
        /// instance, can read them; they are set in Awake.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _snapDistance;
        private static ConfigEntry<float> _glideSpeed;
        private static ConfigEntry<float> _sendInterval;
        private static ManualLogSource _log;

        private float _sendTimer;
        /// <summary>
        /// Once a send fails this is never cleared, so extra sending stays off for the rest of this
        /// instance's life.
        /// </summary>
        private bool _sendFailed;
        private Harmony _harmony;

        private void Awake()
        {
            _log = Logger;
            _enabled = Config.Bind("01 General", "Enabled", true,
                "Off: pins glide and positions are sent as in the game.");
            _snapDistance = Config.Bind("02 Map", "SnapDistance", 100f,
                new ConfigDescription("A player's pin further than this from their new position (meters) jumps there at once " +
                    "(a teleport, a portal). Closer, it glides. 0: pins always jump.",
                    new AcceptableValueRange<float>(0f, 10000f)));
            _glideSpeed = Config.Bind("02 Map", "GlideSpeed", VanillaGlideSpeed,
                new ConfigDescription("Speed of a gliding pin, meters per second. In the game: 200.",
                    new AcceptableValueRange<float>(10f, 10000f)));
            // The range ends at 2, the game's interval; at that value Update sends nothing extra.
            _sendInterval = Config.Bind("03 Network", "SendInterval", 0.5f,
                new ConfigDescription("How often player positions are sent, seconds: on the server the list of everyone's positions, " +
                    "on a client its own position. In the game: every 2 seconds; 2 here leaves it as in the game.",
                    new AcceptableValueRange<float>(0.1f, VanillaSendInterval)));

            _sendPlayerList = AccessTools.Method(typeof(ZNet), "SendPlayerList");
            _sendServerSyncData = AccessTools.Method(typeof(ZNet), "SendServerSyncPlayerData", new[] { typeof(ZNetPeer) });
            // Update checks each lookup for null before invoking it, so a missing method only
            // turns off that side of the sending.
            if (_sendPlayerList == null || _sendServerSyncData == null)
            {
                Logger.LogWarning("ZNet.SendPlayerList or ZNet.SendServerSyncPlayerData not found: positions are sent as in the game.");
            }

            _harmony = new Harmony(Guid);
            foreach (var patchType in new[] { typeof(Minimap_UpdatePlayerPins_Patch) })
            {
                // Each patch is tried on its own, so a failure is logged and the plugin still
                // loads; pins then move as in the game.
                try { _harmony.CreateClassProcessor(patchType).Patch(); }
                catch (Exception e) { Logger.LogError("Patch " + patchType.Name + " failed: " + e); }
            }
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        private void OnDestroy()
        {
            if (_harmony != null) { _harmony.UnpatchSelf(); }
        }

        private void Update()
        {
            var instance = ZNet.instance;
            var interval = _sendInterval.Value;
            // Resetting the timer here means that turning the option back on waits a full interval
            // before the first extra send.
            if (instance == null || !_enabled.Value || _sendFailed || interval >= VanillaSendInterval)
            {
                _sendTimer = 0f;
                return;
            }
            // Unscaled time keeps the interval in real seconds whatever the time scale. At 0.5 and
            // 60 frames per second, the timer passes 0.5 after about 30 frames, then restarts at
            // zero.
            _sendTimer += Time.unscaledDeltaTime;
            if (_sendTimer < interval) { return; }
            _sendTimer = 0f;

            try
            {
                if (instance.IsServer())
                {
                    if (_sendPlayerList != null && instance.GetPeers().Count > 0)
                    {
                        _sendPlayerList.Invoke(instance, null);
                    }
                }
                else
                {
                    var peer = instance.GetServerPeer();
                    // A client sends only once its connection to the server is ready.
                    if (peer != null && peer.IsReady() && _sendServerSyncData != null)
                    {
                        _sendServerSyncData.Invoke(instance, new object[] { peer });
                    }
                }
            }
            catch (Exception e)
            {
                _sendFailed = true;
                Logger.LogError("Sending positions failed, positions are sent as in the game from now on: " + e);
            }
        }

        private static MethodInfo _sendPlayerList;
        private static MethodInfo _sendServerSyncData;

        /// <summary>
        /// Replaces the game's Vector3.MoveTowards call in the player pin loop.
        /// With the option off, this returns exactly the value of the vanilla call.
        /// </summary>
        public static Vector3 PinStep(Vector3 current, Vector3 target, float maxDelta)
        {
            if (_enabled.Value)
            {
                var snap = _snapDistance.Value;
                // Comparing squared lengths avoids a square root. With SnapDistance 100, a pin 150
                // m away gives 22500 > 10000 and jumps; at 0 any nonzero gap jumps.
                if ((target - current).sqrMagnitude > snap * snap)
                {
                    return target;
                }
                // Scales the game's step by GlideSpeed over 200, so 400 doubles each step and 200
                // leaves it unchanged.
                maxDelta *= _glideSpeed.Value / VanillaGlideSpeed;
            }
            return Vector3.MoveTowards(current, target, maxDelta);
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePlayerPins")]
        private static class Minimap_UpdatePlayerPins_Patch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var moveTowards = AccessTools.Method(typeof(Vector3), "MoveTowards");
                var pinStep = AccessTools.Method(typeof(PlayerPinSnapPlugin), nameof(PinStep));
                var replaced = 0;
                foreach (var instruction in instructions)
                {
                    // PinStep is static and takes and returns the same types as MoveTowards, so
                    // changing only the call target leaves the stack as the game's code expects.
                    if (instruction.Calls(moveTowards))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = pinStep;
                        replaced++;
                    }
                    yield return instruction;
                }
                // This runs after the last instruction has been yielded. The rewritten method is
                // kept even when the count is off, and a count of zero leaves pins moving as in
                // the game.
                if (replaced != 1)
                {
                    _log.LogWarning("Minimap.UpdatePlayerPins: expected one Vector3.MoveTowards, replaced " + replaced + ".");
                }
            }
        }
    }
}
