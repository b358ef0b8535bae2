/*
 * Relays messages between each client and the server for the player-mimic feature. Clients send
 * their voice-consent choice and audio chunks through server RPCs. The server hands these to
 * HostServices and answers with a status client RPC that fills the static Host* fields.
 * Server-side helpers such as SetupMimic, SyncState and MimicGrab wrap client RPCs that name a
 * masked enemy by NetworkObjectReference. Each receiving client resolves that reference and
 * applies the change to its local MimicDisguise, MimicInventory or MimicVoice, returning quietly
 * when the object or component is missing.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace PlayerMimics
{
    /// <summary>
    /// Server relay between players and the host's AI services, plus world->client mutations to
    /// the spawned mimic.
    /// </summary>
    internal sealed class ModNetwork : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnNetworkSpawn and cleared in OnNetworkDespawn, so callers must expect null
        /// outside a live session.
        /// </summary>
        public static ModNetwork Instance { get; private set; }

        // Client-side view of the host's session state.
        internal static bool HostStatusKnown;
        /// <summary>
        /// These keep their defaults until HostStatusClientRpc runs; HostStatusKnown tells readers
        /// whether they have been filled since the last spawn or despawn.
        /// </summary>
        internal static bool HostAiOnline;
        internal static bool HostWantsVoice;
        internal static bool HostSavesAudio, HostCollectsText;
        /// <summary>
        /// Used until the first status arrives; received values are clamped to 0–20.
        /// </summary>
        internal static float HostNameTagRange = 5f;      // host's setting

        public override void OnNetworkSpawn()
        {
            Instance = this;
            // Cleared so this session does not trust status received in an earlier one.
            HostStatusKnown = false;
            base.OnNetworkSpawn();
            // On the host, the session starts before its own consent call below reaches
            // SetConsent.
            if (IsServer) HostServices.Instance?.OnSessionStart();
            // Every peer, the host included, reports consent on spawn; the broadcast that follows
            // also gives it the host status.
            SendConsent();
        }
        public override void OnNetworkDespawn()
        {
            Instance = null;
            HostStatusKnown = false;
            base.OnNetworkDespawn();
        }

        // ---------------- Consent ----------------
        // Each client announces its own voice-consent decision.

        internal void SendConsent() => ConsentServerRpc(Cfg.VoiceConsent.Value == ConsentChoice.Allow);

        [ServerRpc(RequireOwnership = false)]
        private void ConsentServerRpc(bool allowed, ServerRpcParams rpc = default)
        {
            // The sender id comes from the RPC parameters rather than an argument, so each call
            // sets only the caller's own consent. The broadcast then lets every client see the
            // updated WantsVoice.
            HostServices.Instance?.SetConsent(rpc.Receive.SenderClientId, allowed);
            BroadcastHostStatus();
        }

        // ---------------- Host AI / session status ----------------

        /// <summary>Push the host's session capabilities to all clients.</summary>
        internal void BroadcastHostStatus()
        {
            // Does nothing on clients or before HostServices exists.
            if (!IsServer || HostServices.Instance == null) return;
            // Text collection is reported only when the AI is online and the config allows it. For
            // example, with the AI offline and the config on, collectsText is false.
            HostStatusClientRpc(HostServices.Instance.AiOnline, HostServices.Instance.WantsVoice,
                Cfg.SaveAudioToDisk.Value,
                HostServices.Instance.AiOnline && Cfg.CollectTrainingData.Value, Cfg.NameTagRange.Value);
        }

        [ClientRpc]
        private void HostStatusClientRpc(bool aiOnline, bool wantsVoice, bool savesAudio, bool collectsText, float nameTagRange)
        {
            HostStatusKnown = true;
            HostAiOnline = aiOnline;
            HostWantsVoice = wantsVoice;
            HostSavesAudio = savesAudio; HostCollectsText = collectsText;
            // Clamps out-of-range values: 35 becomes 20 and -1 becomes 0.
            HostNameTagRange = Mathf.Clamp(nameTagRange, 0f, 20f);
        }

        /// <summary>One chunk of one utterance, handed to the host's services with its sender.</summary>
        [ServerRpc(RequireOwnership = false)]
        internal void VoiceChunkServerRpc(int utterance, int index, int count, int sampleRate, byte[] data,
            ServerRpcParams rpc = default)
        {
            // Chunks are forwarded one by one with the sender's id; nothing is assembled here.
            HostServices.Instance?.ReceiveVoiceChunk(rpc.Receive.SenderClientId, utterance, index,
                count, sampleRate, data);
        }

        // ---------------- World -> clients ----------------

        internal void SetupMimic(MaskedPlayerEnemy masked, PlayerControllerB player, bool revived, string name)
        {
            // The player is sent as an index into allPlayerScripts, which receivers bounds-check.
            SetupMimicClientRpc(masked.NetworkObject, (int)player.playerClientId, revived, name);
        }

        [ClientRpc]
        private void SetupMimicClientRpc(NetworkObjectReference masked, int playerId, bool revived, string name)
        {
            if (!masked.TryGet(out var netObj)) return;
            var mimic = netObj.GetComponent<MaskedPlayerEnemy>();
            // Drops the call if the mimic component is missing or the index is outside the player
            // array.
            if (mimic == null || playerId < 0 || playerId >= StartOfRound.Instance.allPlayerScripts.Length) return;
            var player = StartOfRound.Instance.allPlayerScripts[playerId];
            // Reuses an existing disguise, so a repeated setup call does not stack components.
            var disguise = mimic.GetComponent<MimicDisguise>() ?? mimic.gameObject.AddComponent<MimicDisguise>();
            disguise.Apply(player, revived, name);
            // Only the server gets a MimicBrain, and only once; clients receive the disguise
            // alone.
            if (IsServer && mimic.GetComponent<MimicBrain>() == null)
                mimic.gameObject.AddComponent<MimicBrain>().Init(mimic, disguise);
        }

        internal void SyncState(MaskedPlayerEnemy masked, MimicVisualState s)
        {
            // A null sign text is sent as an empty string.
            SyncStateClientRpc(masked.NetworkObject, s.Hostile, s.Sprinting, s.Crouching, s.Emote, s.SignText ?? "");
        }

        [ClientRpc]
        private void SyncStateClientRpc(NetworkObjectReference masked, bool hostile, bool sprinting,
            bool crouching, int emote, string signText)
        {
            // Quietly ignores a mimic that is not spawned on this client.
            if (!masked.TryGet(out var netObj)) return;
            var disguise = netObj.GetComponent<MimicDisguise>();
            if (disguise == null) return;
            disguise.SetState(new MimicVisualState
            {
                Hostile = hostile, Sprinting = sprinting, Crouching = crouching, Emote = emote, SignText = signText,
            });
        }

        [ClientRpc]
        internal void WebClientRpc(NetworkObjectReference spider, int trapID, bool broke)
        {
            if (!spider.TryGet(out var netObj)) return;
            var ai = netObj.GetComponent<SandSpiderAI>();
            // trapID indexes webTraps, so it is range-checked and slots that hold null are
            // skipped.
            if (ai == null || trapID < 0 || trapID >= ai.webTraps.Count || ai.webTraps[trapID] == null) return;
            var trap = ai.webTraps[trapID];
            // When the web breaks, the break sound plays at the web's center and the web is
            // removed. Otherwise only the hit sound plays, and it is also sent through
            // walkie-talkies.
            if (broke)
            {
                AudioSource.PlayClipAtPoint(ai.breakWebSFX, trap.centerOfWeb.position);
                ai.RemoveWeb(trapID);
            }
            else
            {
                trap.webAudio.PlayOneShot(ai.hitWebSFX);
                WalkieTalkie.TransmitOneShotAudio(trap.webAudio, ai.hitWebSFX);
            }
        }

        [ClientRpc]
        internal void HideDeadBodyClientRpc(int playerId)
        {
            // Ignores player ids outside allPlayerScripts.
            if (playerId < 0 || playerId >= StartOfRound.Instance.allPlayerScripts.Length) return;
            var player = StartOfRound.Instance.allPlayerScripts[playerId];
            if (player.deadBody != null) player.deadBody.DeactivateBody(false);
        }

        // ---------------- Voice + mimic mutations ----------------

        /// <summary>Stream a voice reply to every client for the speaking mimic's network object.</summary>
        [ClientRpc]
        internal void VoiceStreamClientRpc(NetworkObjectReference masked, int line, int seq, int sampleRate,
            byte[] data, bool start, bool final)
        {
            if (!masked.TryGet(out var netObj)) return;
            // The voice component is added on the first stream packet for this mimic.
            var mimic = netObj.GetComponent<MimicVoice>() ?? netObj.gameObject.AddComponent<MimicVoice>();
            mimic.ReceiveStream(line, seq, sampleRate, data, start, final);
        }

        internal void MimicGrab(MaskedPlayerEnemy masked, GrabbableObject item, int slot)
            => MimicGrabClientRpc(masked.NetworkObject, item.NetworkObject, slot);

        [ClientRpc]
        private void MimicGrabClientRpc(NetworkObjectReference masked, NetworkObjectReference item, int slot)
        {
            // The update is skipped if either the mimic's inventory or the item cannot be
            // resolved.
            var inv = InventoryOf(masked);
            if (inv == null || !item.TryGet(out var itemObj)) return;
            var itemComp = itemObj.GetComponent<GrabbableObject>();
            if (itemComp != null) inv.Grab(itemComp, slot);
        }

        internal void MimicSwitch(MaskedPlayerEnemy masked, int slot)
            => MimicSwitchClientRpc(masked.NetworkObject, slot);

        [ClientRpc]
        private void MimicSwitchClientRpc(NetworkObjectReference masked, int slot)
        {
            // Ignored when the mimic has no inventory on this client.
            InventoryOf(masked)?.Switch(slot);
        }

        internal void MimicDrop(MaskedPlayerEnemy masked, GrabbableObject item, Vector3 target,
            bool inElevator, bool inShipRoom, int floorYRot)
            => MimicDropClientRpc(masked.NetworkObject, item.NetworkObject, target, inElevator, inShipRoom, floorYRot);

        [ClientRpc]
        private void MimicDropClientRpc(NetworkObjectReference masked, NetworkObjectReference item,
            Vector3 target, bool inElevator, bool inShipRoom, int floorYRot)
        {
            // Same resolution as grab; the drop position and floor rotation are passed through
            // unchanged.
            var inv = InventoryOf(masked);
            if (inv == null || !item.TryGet(out var itemObj)) return;
            var itemComp = itemObj.GetComponent<GrabbableObject>();
            if (itemComp != null) inv.Drop(itemComp, target, inElevator, inShipRoom, floorYRot);
        }

        internal void MimicEntrance(MaskedPlayerEnemy masked, EntranceTeleport door, Vector3 pos, float yaw)
            => MimicEntranceClientRpc(masked.NetworkObject, door.entranceId, door.isEntranceToBuilding, pos, yaw);

        [ClientRpc]
        private void MimicEntranceClientRpc(NetworkObjectReference masked, int entranceId, bool fromOutside,
            Vector3 pos, float yaw)
        {
            if (!masked.TryGet(out var netObj)) return;
            var disguise = netObj.GetComponent<MimicDisguise>();
            if (disguise == null) return;
            EntranceTeleport door = null;
            // Scans every EntranceTeleport for a matching id and side; the last match wins, and
            // door stays null when none match. The final argument is the inverse of fromOutside.
            foreach (var e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
                if (e.entranceId == entranceId && e.isEntranceToBuilding == fromOutside) door = e;
            disguise.UsedEntrance(door, pos, yaw, !fromOutside);
        }

        /// <summary>
        /// Returns null when the reference does not resolve or the object has no MimicInventory.
        /// </summary>
        private static MimicInventory InventoryOf(NetworkObjectReference masked)
            => masked.TryGet(out var netObj) ? netObj.GetComponent<MimicInventory>() : null;

        internal void MimicJump(MaskedPlayerEnemy masked) => MimicJumpClientRpc(masked.NetworkObject);

        [ClientRpc]
        private void MimicJumpClientRpc(NetworkObjectReference masked)
        {
            // Jumps only if the object resolves and has a disguise.
            if (masked.TryGet(out var netObj))
                netObj.GetComponent<MimicDisguise>()?.Jump();
        }

        [ClientRpc]
        internal void DebugTextClientRpc(NetworkObjectReference masked, string text)
        {
            if (!masked.TryGet(out var netObj)) return;
            var disguise = netObj.GetComponent<MimicDisguise>();
            // Sets the text only on clients where the disguise exists.
            if (disguise != null) disguise.DebugText = text;
        }
    }
}
