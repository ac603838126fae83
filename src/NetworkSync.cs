/*
 * Keeps the mod's shared state in step between the host and clients over Unity Netcode named
 * messages. Clients send request messages to the server. The host checks each request, applies it
 * and broadcasts the result, and the client-side handlers apply what the host sends while ignoring
 * it on the host itself. Initialize has to run once a CustomMessagingManager exists; afterwards
 * the host pushes its config, or a client asks for a full sync that the host answers with one
 * targeted message per kind of state. Each Send method and its On handler must write and read the
 * same fields in the same order.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalDirector
{
    public static class NetworkSync
    {
        /// <summary>
        /// These strings are the channel names registered in Initialize. Host and clients look up
        /// handlers by the exact text, so both sides must carry the same value for a message to
        /// arrive.
        /// </summary>
        private const string MsgSetDirector = "LethalDirector_SetDirector";
        private const string MsgSyncCredits = "LethalDirector_SyncCredits";
        private const string MsgRequestSpawn = "LethalDirector_RequestSpawn";
        private const string MsgResetVent = "LethalDirector_ResetVent";
        private const string MsgRequestTrick = "LethalDirector_RequestTrick";
        private const string MsgTrickEffect = "LethalDirector_TrickEffect";
        private const string MsgSyncConfig = "LethalDirector_SyncConfig";
        private const string MsgRequestSync = "LethalDirector_RequestSync";
        private const string MsgMatchState = "LethalDirector_MatchState";
        private const string MsgCommandEnemy = "LethalDirector_CommandEnemy";
        private const string MsgShopBuy = "LethalDirector_ShopBuy";
        private const string MsgUpgradeState = "LethalDirector_UpgradeState";
        private const string MsgSlowRequest = "LethalDirector_SlowRequest";
        private const string MsgSlowEvent = "LethalDirector_SlowEvent";
        private const string MsgWeather = "LethalDirector_Weather";
        private const string MsgEnemyCommandSync = "LethalDirector_EnemyCommandSync";
        private const string MsgRequestPossess = "LethalDirector_RequestPossess";
        private const string MsgPossessionState = "LethalDirector_PossessionState";

        /// <summary>
        /// This is true for a host or a dedicated server. With no NetworkManager it is false, so
        /// the Broadcast methods return and the Request methods take the client branch, where a
        /// null Cmm makes them return as well.
        /// </summary>
        public static bool IsHost => NetworkManager.Singleton != null && (NetworkManager.Singleton.IsHost || NetworkManager.Singleton.IsServer);
        /// <summary>
        /// This is 0 when there is no NetworkManager. Host-side paths pass it as the requester id
        /// to the manager handlers.
        /// </summary>
        public static ulong LocalClientId => NetworkManager.Singleton == null ? 0UL : NetworkManager.Singleton.LocalClientId;
        /// <summary>
        /// Cmm is read fresh on each access and is null when no singleton exists, so every send
        /// path checks it first.
        /// </summary>
        private static CustomMessagingManager Cmm => NetworkManager.Singleton?.CustomMessagingManager;
        /// <summary>
        /// Holds the manager instance whose handlers are registered. Initialize compares against it
        /// to skip registering twice, and a new manager instance gets registered again.
        /// </summary>
        private static CustomMessagingManager _registeredCmm;

        public static void Initialize()
        {
            // Nothing retries after this early return, so the caller has to call Initialize again
            // once networking is up.
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.CustomMessagingManager == null)
            {
                return;
            }

            CustomMessagingManager cmm = NetworkManager.Singleton.CustomMessagingManager;
            // A repeat call for the same manager returns here, so each name is registered only
            // once on that instance.
            if (_registeredCmm == cmm)
            {
                return;
            }

            _registeredCmm = cmm;
            cmm.RegisterNamedMessageHandler(MsgSetDirector, OnSetDirectorMessage);
            cmm.RegisterNamedMessageHandler(MsgSyncCredits, OnSyncCreditsMessage);
            cmm.RegisterNamedMessageHandler(MsgRequestSpawn, OnRequestSpawnMessage);
            cmm.RegisterNamedMessageHandler(MsgResetVent, OnResetVentMessage);
            cmm.RegisterNamedMessageHandler(MsgRequestTrick, OnRequestTrickMessage);
            cmm.RegisterNamedMessageHandler(MsgTrickEffect, OnTrickEffectMessage);
            cmm.RegisterNamedMessageHandler(MsgSyncConfig, OnSyncConfigMessage);
            cmm.RegisterNamedMessageHandler(MsgRequestSync, OnRequestSyncMessage);
            cmm.RegisterNamedMessageHandler(MsgMatchState, OnMatchStateMessage);
            cmm.RegisterNamedMessageHandler(MsgCommandEnemy, OnCommandEnemyMessage);
            cmm.RegisterNamedMessageHandler(MsgShopBuy, OnShopBuyMessage);
            cmm.RegisterNamedMessageHandler(MsgUpgradeState, OnUpgradeStateMessage);
            cmm.RegisterNamedMessageHandler(MsgSlowRequest, OnSlowRequestMessage);
            cmm.RegisterNamedMessageHandler(MsgSlowEvent, OnSlowEventMessage);
            cmm.RegisterNamedMessageHandler(MsgWeather, OnWeatherMessage);
            cmm.RegisterNamedMessageHandler(MsgEnemyCommandSync, OnEnemyCommandSyncMessage);
            cmm.RegisterNamedMessageHandler(MsgRequestPossess, OnRequestPossessMessage);
            cmm.RegisterNamedMessageHandler(MsgPossessionState, OnPossessionStateMessage);
            // The host pushes its config to every connected peer. A client instead asks for
            // everything, which OnRequestSyncMessage answers to that client alone.
            if (IsHost)
            {
                BroadcastConfig();
            }
            else
            {
                RequestFullSync();
            }

            Plugin.Log.LogInfo("[NetworkSync] Custom message handlers registered.");
        }

        public static void Reset()
        {
            // Clearing the remembered manager makes the next Initialize register the handlers
            // again, even if the manager instance is the same. The local match, upgrade and
            // host-sync state are then reset, and the director is cleared to NoDirectorId.
            _registeredCmm = null;
            ConfigManager.ResetHostSync();
            MatchManager.ResetLocal();
            UpgradeManager.ResetLocal();
            DirectorManager.SetDirectorClientId(DirectorManager.NoDirectorId);
        }

        /// <summary>
        /// The director may change only while no match is active, and only when either no
        /// StartOfRound exists or it is in the ship phase. For example, with no match running and a
        /// StartOfRound whose inShipPhase is false, the result is false.
        /// </summary>
        private static bool CanChangeDirector()
        {
            if (MatchManager.IsMatchActive)
            {
                return false;
            }

            StartOfRound start = StartOfRound.Instance;
            return start == null || start.inShipPhase;
        }

        /// <summary>
        /// On the host the change is applied directly and then broadcast. The config is broadcast
        /// as well, because BroadcastConfig recomputes the moon multiplier and may rebuild the
        /// enemy catalog. A client sends only the id, and OnSetDirectorMessage applies the same
        /// CanChangeDirector check on the host.
        /// </summary>
        public static void RequestSetDirector(ulong clientId)
        {
            if (IsHost)
            {
                if (!CanChangeDirector())
                {
                    return;
                }
                DirectorManager.SetDirectorClientId(clientId);
                BroadcastDirector(clientId);
                BroadcastConfig();
                return;
            }

            if (Cmm == null)
            {
                return;
            }

            // The fixed 16-byte buffer holds the 8-byte ulong.
            using (FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(ref clientId);
                Cmm.SendNamedMessage(MsgSetDirector, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        public static void BroadcastDirector(ulong clientId)
        {
            if (!IsHost || Cmm == null)
            {
                return;
            }

            SendDirector(clientId, true, 0UL);
        }

        /// <summary>
        /// When toAll is true the message goes to every peer and targetClientId is not read, which
        /// is why broadcasters pass 0UL. The other Send helpers follow the same pattern.
        /// </summary>
        private static void SendDirector(ulong directorId, bool toAll, ulong targetClientId)
        {
            using (FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(ref directorId);
                if (toAll)
                {
                    Cmm.SendNamedMessageToAll(MsgSetDirector, writer, NetworkDelivery.Reliable);
                }
                else
                {
                    Cmm.SendNamedMessage(MsgSetDirector, targetClientId, writer, NetworkDelivery.Reliable);
                }
            }
        }

        /// <summary>
        /// This is a host-only broadcast. Clients store the value in OnSyncCreditsMessage.
        /// </summary>
        public static void BroadcastCredits(float credits)
        {
            if (!IsHost || Cmm == null)
            {
                return;
            }

            SendCredits(credits, true, 0UL);
        }

        /// <summary>
        /// The broadcast uses Unreliable delivery, so a lost update is replaced only by the next
        /// broadcast. The targeted send used for a full sync is Reliable, so a client that has just
        /// joined receives a value.
        /// </summary>
        private static void SendCredits(float credits, bool toAll, ulong targetClientId)
        {
            using (FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(ref credits);
                if (toAll)
                {
                    Cmm.SendNamedMessageToAll(MsgSyncCredits, writer, NetworkDelivery.Unreliable);
                }
                else
                {
                    Cmm.SendNamedMessage(MsgSyncCredits, targetClientId, writer, NetworkDelivery.Reliable);
                }
            }
        }

        /// <summary>
        /// A null or empty name is dropped before either path. The host spawns directly, while a
        /// client writes isOutside, the name and the position in the order OnRequestSpawnMessage
        /// reads them. The buffer starts at 256 bytes and may grow to 4096 to hold the string.
        /// </summary>
        public static void RequestSpawnEnemy(bool isOutside, string enemyName, Vector3 ventPosition)
        {
            if (string.IsNullOrEmpty(enemyName))
            {
                return;
            }

            if (IsHost)
            {
                DirectorManager.ServerTrySpawnEnemy(isOutside, enemyName, ventPosition, false);
                return;
            }

            if (Cmm == null)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 4096))
            {
                writer.WriteValueSafe(ref isOutside);
                writer.WriteValueSafe(enemyName);
                writer.WriteValueSafe(ref ventPosition);
                Cmm.SendNamedMessage(MsgRequestSpawn, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        public static void BroadcastResetVent(Vector3 ventPosition)
        {
            if (!IsHost || Cmm == null)
            {
                return;
            }

            // The host resets its own vent state here because OnResetVentMessage returns on the
            // host. Host and clients resolve the vent index from the position with the same lookup
            // call and the same arguments.
            DirectorManager.ResetVentStateLocal(DirectorManager.FindVentIndexByPosition(ventPosition, 1f));

            using (FastBufferWriter writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(ref ventPosition);
                Cmm.SendNamedMessageToAll(MsgResetVent, writer, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// The host triggers the trick directly. A client's request is accepted by
        /// OnRequestTrickMessage only when it comes from the current director.
        /// </summary>
        public static void RequestTrick(int trickId)
        {
            if (IsHost)
            {
                DirectorManager.ServerTriggerTrick(trickId);
                return;
            }

            if (Cmm == null)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(ref trickId);
                Cmm.SendNamedMessage(MsgRequestTrick, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        public static void BroadcastTrickEffect(int trickId, string param = "")
        {
            if (!IsHost || Cmm == null)
            {
                return;
            }

            // Applied locally first because OnTrickEffectMessage ignores the host.
            DirectorManager.ClientApplyTrickEffect(trickId, param);

            using (FastBufferWriter writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 4096))
            {
                writer.WriteValueSafe(ref trickId);
                // A null param is sent as an empty string, so the client reads a string in either
                // case.
                writer.WriteValueSafe(param ?? string.Empty);
                Cmm.SendNamedMessageToAll(MsgTrickEffect, writer, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// These two fields debounce config broadcasts. The flag is set by MarkConfigDirty and
        /// cleared by TickConfigSync.
        /// </summary>
        private static bool _configDirty;
        private static float _configDirtyAt;

        /// <summary>
        /// Each call moves the timestamp forward, so a burst of changes produces a single broadcast
        /// after the last one.
        /// </summary>
        public static void MarkConfigDirty()
        {
            _configDirty = true;
            _configDirtyAt = Time.time;
        }

        /// <summary>
        /// This has to be called repeatedly, for example every frame. It broadcasts once at least
        /// 0.4 s have passed since the last mark: with marks at 10.0 s and 10.3 s, the broadcast
        /// happens on the first tick at or after 10.7 s. On a non-host the flag simply stays set.
        /// </summary>
        public static void TickConfigSync()
        {
            if (!_configDirty || !IsHost)
            {
                return;
            }

            if (Time.time - _configDirtyAt < 0.4f)
            {
                return;
            }

            _configDirty = false;
            BroadcastConfig();
        }

        public static void BroadcastConfig()
        {
            if (!IsHost || Cmm == null)
            {
                return;
            }

            // The host recomputes the same derived values that clients recompute after receiving
            // the config in OnSyncConfigMessage. This keeps both sides computing from the same
            // settings.
            DirectorManager.CalculateMoonMultiplier();
            if (DirectorManager.IsRoundActive)
            {
                DirectorManager.RebuildEnemyCatalog();
            }

            SendConfig(true, 0UL);
        }

        private static void SendConfig(bool toAll, ulong targetClientId)
        {
            // The wire form is a count followed by section, key and value strings for each entry.
            // The buffer may grow to 65536 bytes, and the fragmented delivery lets a payload
            // larger than one packet arrive whole and in order.
            List<ConfigManager.SyncedValue> payload = ConfigManager.GetHostSyncPayload();
            using (FastBufferWriter writer = new FastBufferWriter(1024, Unity.Collections.Allocator.Temp, 65536))
            {
                int count = payload.Count;
                writer.WriteValueSafe(ref count);
                for (int i = 0; i < payload.Count; i++)
                {
                    writer.WriteValueSafe(payload[i].Section);
                    writer.WriteValueSafe(payload[i].Key);
                    writer.WriteValueSafe(payload[i].Value);
                }

                if (toAll)
                {
                    Cmm.SendNamedMessageToAll(MsgSyncConfig, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
                else
                {
                    Cmm.SendNamedMessage(MsgSyncConfig, targetClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
        }

        /// <summary>
        /// The single zero byte carries no meaning. OnRequestSyncMessage does not read it and only
        /// uses the sender id.
        /// </summary>
        private static void RequestFullSync()
        {
            if (Cmm == null)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
            {
                byte marker = 0;
                writer.WriteValueSafe(ref marker);
                Cmm.SendNamedMessage(MsgRequestSync, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        /// <summary>
        /// This answers only the asking client, with director, config, credits, match, upgrade,
        /// weather and possession state. Requests from client id 0 are ignored.
        /// </summary>
        private static void OnRequestSyncMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost || Cmm == null)
            {
                return;
            }

            if (senderClientId == 0UL)
            {
                return;
            }

            SendDirector(DirectorManager.DirectorClientId, false, senderClientId);
            SendConfig(false, senderClientId);
            SendCredits(DirectorManager.Credits, false, senderClientId);
            // The recap and quota flags are sent as false with a deposit of 0, so only the stored
            // match fields carry the host's values.
            SendMatchState(false, false, 0, false, senderClientId);
            // No purchase is named here: the buyer is ulong.MaxValue, the id is -1 and 0 points
            // are granted, so the client receives the points, counts and usage fields.
            SendUpgradeState(ulong.MaxValue, UpgradeSide.Survivor, -1, 0, false, senderClientId);
            // The last weather set that was sent is replayed. SendWeather sees that the argument
            // is _lastWeather itself and skips copying.
            SendWeather(_lastWeather, false, senderClientId);
            SendPossession(PossessionManager.IsPossessing, PossessionManager.PossessedEnemyId, false, senderClientId);
        }
        /// <summary>
        /// The host buys directly under its own client id. A client sends the side as one byte, and
        /// OnShopBuyMessage casts it back to UpgradeSide.
        /// </summary>
        public static void RequestBuyUpgrade(UpgradeSide side, int upgradeId)
        {
            if (IsHost)
            {
                UpgradeManager.ServerHandleBuy(LocalClientId, side, upgradeId);
                return;
            }

            if (Cmm == null)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                byte sideByte = (byte)side;
                writer.WriteValueSafe(ref sideByte);
                writer.WriteValueSafe(ref upgradeId);
                Cmm.SendNamedMessage(MsgShopBuy, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        public static void BroadcastUpgradeState(ulong buyerClientId, UpgradeSide side, int boughtId, int pointsGranted)
        {
            if (!IsHost)
            {
                return;
            }

            // Feedback is shown on the host before the Cmm check, so the host sees it even when no
            // message can be sent.
            UpgradeManager.ShowFeedback(buyerClientId, side, boughtId, pointsGranted);

            if (Cmm == null)
            {
                return;
            }

            SendUpgradeState(buyerClientId, side, boughtId, pointsGranted, true, 0UL);
        }

        /// <summary>
        /// Wire layout: four ints, then survivor counts (length and values), then director counts,
        /// then buyer ulong, side byte, id and points. OnUpgradeStateMessage reads in this exact
        /// order.
        /// </summary>
        private static void SendUpgradeState(ulong buyerClientId, UpgradeSide side, int boughtId, int pointsGranted, bool toAll, ulong targetClientId)
        {
            int[] survivorCopy = UpgradeManager.SurvivorCountsCopy();
            int[] directorCopy = UpgradeManager.DirectorCountsCopy();

            // No max size is given, so the buffer cannot grow past 256 bytes. The payload is 45 +
            // 4 × (survivor + director entries) bytes, so at most 52 entries fit in total.
            using (FastBufferWriter writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp))
            {
                int survivorPoints = UpgradeManager.SurvivorPoints;
                int directorPoints = UpgradeManager.DirectorPoints;
                int slowUsed = UpgradeManager.SlowUsedToday;
                int possessionsUsed = UpgradeManager.PossessionsUsed;
                writer.WriteValueSafe(ref survivorPoints);
                writer.WriteValueSafe(ref directorPoints);
                writer.WriteValueSafe(ref slowUsed);
                writer.WriteValueSafe(ref possessionsUsed);

                // Each array is written as its length followed by its values. ReadIntArray reads
                // the same form on the receiving side.
                int survivorLength = survivorCopy.Length;
                writer.WriteValueSafe(ref survivorLength);
                for (int i = 0; i < survivorCopy.Length; i++)
                {
                    int count = survivorCopy[i];
                    writer.WriteValueSafe(ref count);
                }

                int directorLength = directorCopy.Length;
                writer.WriteValueSafe(ref directorLength);
                for (int i = 0; i < directorCopy.Length; i++)
                {
                    int count = directorCopy[i];
                    writer.WriteValueSafe(ref count);
                }

                writer.WriteValueSafe(ref buyerClientId);
                byte sideByte = (byte)side;
                writer.WriteValueSafe(ref sideByte);
                writer.WriteValueSafe(ref boughtId);
                writer.WriteValueSafe(ref pointsGranted);

                if (toAll)
                {
                    Cmm.SendNamedMessageToAll(MsgUpgradeState, writer, NetworkDelivery.Reliable);
                }
                else
                {
                    Cmm.SendNamedMessage(MsgUpgradeState, targetClientId, writer, NetworkDelivery.Reliable);
                }
            }
        }

        /// <summary>
        /// There is no sender check here. The sender id is passed as the buyer, so ServerHandleBuy
        /// decides whether the purchase is allowed.
        /// </summary>
        private static void OnShopBuyMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }

            reader.ReadValueSafe(out byte sideByte);
            reader.ReadValueSafe(out int boughtId);
            UpgradeManager.ServerHandleBuy(senderClientId, (UpgradeSide)sideByte, boughtId);
        }

        /// <summary>
        /// The length read from the stream is clamped to 0–64 before the array is allocated. For
        /// example, a length of -3 gives an empty array and reads no values, while a length of 10
        /// reads ten ints.
        /// </summary>
        private static int[] ReadIntArray(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int length);
            length = Mathf.Clamp(length, 0, 64);
            int[] result = new int[length];
            for (int i = 0; i < length; i++)
            {
                reader.ReadValueSafe(out int value);
                result[i] = value;
            }
            return result;
        }

        /// <summary>
        /// The fields are read in the order SendUpgradeState writes them, and the side byte is cast
        /// back to UpgradeSide.
        /// </summary>
        private static void OnUpgradeStateMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }

            reader.ReadValueSafe(out int survivorPoints);
            reader.ReadValueSafe(out int directorPoints);
            reader.ReadValueSafe(out int slowUsed);
            reader.ReadValueSafe(out int possessionsUsed);
            int[] survivorCounts = ReadIntArray(reader);
            int[] directorCounts = ReadIntArray(reader);
            reader.ReadValueSafe(out ulong buyerClientId);
            reader.ReadValueSafe(out byte sideByte);
            reader.ReadValueSafe(out int boughtId);
            reader.ReadValueSafe(out int pointsGranted);

            UpgradeManager.ApplyRemoteState(
                survivorPoints,
                directorPoints,
                survivorCounts,
                directorCounts,
                slowUsed,
                possessionsUsed,
                buyerClientId,
                (UpgradeSide)sideByte,
                boughtId,
                pointsGranted);
        }

        /// <summary>
        /// The host handles its own request directly. A client sends a one-byte marker that
        /// OnSlowRequestMessage never reads.
        /// </summary>
        public static void RequestSlow()
        {
            if (IsHost)
            {
                UpgradeManager.ServerHandleSlow(LocalClientId);
                return;
            }

            if (Cmm == null)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
            {
                byte marker = 0;
                writer.WriteValueSafe(ref marker);
                Cmm.SendNamedMessage(MsgSlowRequest, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        public static void BroadcastSlow(float duration, float amount)
        {
            if (!IsHost)
            {
                return;
            }

            // Applied locally before the Cmm check because OnSlowEventMessage ignores the host.
            UpgradeManager.ApplySlowLocal(duration, amount);

            if (Cmm == null)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(ref duration);
                writer.WriteValueSafe(ref amount);
                Cmm.SendNamedMessageToAll(MsgSlowEvent, writer, NetworkDelivery.Reliable);
            }
        }

        private static void OnSlowRequestMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }

            // The sender id is passed through, so ServerHandleSlow decides whether this client may
            // use it.
            UpgradeManager.ServerHandleSlow(senderClientId);
        }

        private static void OnSlowEventMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }

            // Duration is read before amount, matching the order BroadcastSlow writes them.
            reader.ReadValueSafe(out float duration);
            reader.ReadValueSafe(out float amount);
            UpgradeManager.ApplySlowLocal(duration, amount);
        }

        /// <summary>
        /// Holds the last forced-weather set that was sent, so OnRequestSyncMessage can replay it
        /// to a client that joins later. It is written only in SendWeather.
        /// </summary>
        private static readonly Dictionary<int, LevelWeatherType> _lastWeather = new Dictionary<int, LevelWeatherType>();

        public static void BroadcastWeather(Dictionary<int, LevelWeatherType> forced)
        {
            if (!IsHost || Cmm == null)
            {
                return;
            }

            SendWeather(forced, true, 0UL);
        }

        private static void SendWeather(Dictionary<int, LevelWeatherType> forced, bool toAll, ulong targetClientId)
        {
            // During a full sync the argument is _lastWeather itself. Clearing it would empty the
            // source before the copy, so the copy is skipped in that case. Any other dictionary
            // replaces the stored contents.
            if (forced != _lastWeather)
            {
                _lastWeather.Clear();
                foreach (KeyValuePair<int, LevelWeatherType> kvp in forced)
                {
                    _lastWeather[kvp.Key] = kvp.Value;
                }
            }

            using (FastBufferWriter writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 4096))
            {
                int count = _lastWeather.Count;
                writer.WriteValueSafe(ref count);
                foreach (KeyValuePair<int, LevelWeatherType> kvp in _lastWeather)
                {
                    int levelId = kvp.Key;
                    // The enum goes on the wire as an int, and OnWeatherMessage casts it back.
                    int typeId = (int)kvp.Value;
                    writer.WriteValueSafe(ref levelId);
                    writer.WriteValueSafe(ref typeId);
                }

                if (toAll)
                {
                    Cmm.SendNamedMessageToAll(MsgWeather, writer, NetworkDelivery.Reliable);
                }
                else
                {
                    Cmm.SendNamedMessage(MsgWeather, targetClientId, writer, NetworkDelivery.Reliable);
                }
            }
        }

        private static void OnWeatherMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }

            // A fresh dictionary is built on each message. If a level id repeats, the later entry
            // wins, and a count of zero or less yields an empty set.
            reader.ReadValueSafe(out int count);
            Dictionary<int, LevelWeatherType> forced = new Dictionary<int, LevelWeatherType>();
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out int levelId);
                reader.ReadValueSafe(out int typeId);
                forced[levelId] = (LevelWeatherType)typeId;
            }

            UpgradeManager.SetForcedWeatherFromHost(forced);
        }

        /// <summary>
        /// The request carries no duration. The host adds one when it broadcasts the command
        /// through BroadcastEnemyCommand.
        /// </summary>
        public static void RequestEnemyCommand(ulong enemyId, Vector3 target, bool cancel)
        {
            if (IsHost)
            {
                EnemyCommandManager.ServerHandleRequest(enemyId, target, cancel);
                return;
            }

            if (Cmm == null)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(ref enemyId);
                writer.WriteValueSafe(ref target);
                writer.WriteValueSafe(ref cancel);
                Cmm.SendNamedMessage(MsgCommandEnemy, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        public static void BroadcastEnemyCommand(ulong enemyId, Vector3 target, float duration, bool cancel)
        {
            if (!IsHost || Cmm == null)
            {
                return;
            }

            // Applied locally first because OnEnemyCommandSyncMessage ignores the host.
            EnemyCommandManager.ApplyLocal(enemyId, target, duration, cancel);

            using (FastBufferWriter writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(ref enemyId);
                writer.WriteValueSafe(ref target);
                writer.WriteValueSafe(ref duration);
                writer.WriteValueSafe(ref cancel);
                Cmm.SendNamedMessageToAll(MsgEnemyCommandSync, writer, NetworkDelivery.Reliable);
            }
        }

        private static void OnCommandEnemyMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }

            // Only the current director's client may command enemies. The check happens before any
            // field is read, so a rejected message is not parsed.
            if (senderClientId != DirectorManager.DirectorClientId)
            {
                return;
            }

            reader.ReadValueSafe(out ulong enemyId);
            reader.ReadValueSafe(out Vector3 target);
            reader.ReadValueSafe(out bool cancel);
            EnemyCommandManager.ServerHandleRequest(enemyId, target, cancel);
        }

        private static void OnEnemyCommandSyncMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }

            // The fields are read in the order BroadcastEnemyCommand writes them: id, target,
            // duration, cancel.
            reader.ReadValueSafe(out ulong enemyId);
            reader.ReadValueSafe(out Vector3 target);
            reader.ReadValueSafe(out float duration);
            reader.ReadValueSafe(out bool cancel);
            EnemyCommandManager.ApplyLocal(enemyId, target, duration, cancel);
        }

        /// <summary>
        /// The host handles its own request directly. Client requests are checked in
        /// PossessionManager.ServerHandleRequest against the sender id.
        /// </summary>
        public static void RequestPossess(ulong enemyId, bool release)
        {
            if (IsHost)
            {
                PossessionManager.ServerHandleRequest(LocalClientId, enemyId, release);
                return;
            }

            if (Cmm == null)
            {
                return;
            }

            using (FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(ref enemyId);
                writer.WriteValueSafe(ref release);
                Cmm.SendNamedMessage(MsgRequestPossess, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        public static void BroadcastPossession(bool possessing, ulong enemyId)
        {
            if (!IsHost)
            {
                return;
            }

            // Applied locally first because OnPossessionStateMessage ignores the host.
            PossessionManager.ApplyRemoteState(possessing, enemyId);

            if (Cmm == null)
            {
                return;
            }

            SendPossession(possessing, enemyId, true, 0UL);
        }

        /// <summary>
        /// The possessing flag is written first and then the enemy id, matching
        /// OnPossessionStateMessage. The 16-byte buffer holds the 9-byte payload.
        /// </summary>
        private static void SendPossession(bool possessing, ulong enemyId, bool toAll, ulong targetClientId)
        {
            using (FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(ref possessing);
                writer.WriteValueSafe(ref enemyId);
                if (toAll)
                {
                    Cmm.SendNamedMessageToAll(MsgPossessionState, writer, NetworkDelivery.Reliable);
                }
                else
                {
                    Cmm.SendNamedMessage(MsgPossessionState, targetClientId, writer, NetworkDelivery.Reliable);
                }
            }
        }

        private static void OnRequestPossessMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }

            // There is no sender check here. The sender id goes to
            // PossessionManager.ServerHandleRequest, which validates the request against it.
            reader.ReadValueSafe(out ulong enemyId);
            reader.ReadValueSafe(out bool release);
            PossessionManager.ServerHandleRequest(senderClientId, enemyId, release);
        }

        private static void OnPossessionStateMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }

            reader.ReadValueSafe(out bool possessing);
            reader.ReadValueSafe(out ulong enemyId);
            // Clients take the host's state as sent. A full sync delivers the same message with
            // the host's current values.
            PossessionManager.ApplyRemoteState(possessing, enemyId);
        }

        /// <summary>
        /// The flags and deposit are passed through unchanged. Every other field comes from
        /// MatchManager at the time of sending.
        /// </summary>
        public static void BroadcastMatchState(bool showRecap, bool applyQuota, int deposit)
        {
            if (!IsHost || Cmm == null)
            {
                return;
            }

            SendMatchState(showRecap, applyQuota, deposit, true, 0UL);
        }

        /// <summary>
        /// Field order must match OnMatchStateMessage exactly. The payload is 61 bytes, within the
        /// fixed 128-byte buffer.
        /// </summary>
        private static void SendMatchState(bool showRecap, bool applyQuota, int deposit, bool toAll, ulong targetClientId)
        {
            using (FastBufferWriter writer = new FastBufferWriter(128, Unity.Collections.Allocator.Temp))
            {
                bool matchActive = MatchManager.IsMatchActive;
                writer.WriteValueSafe(ref matchActive);
                int roundNumber = MatchManager.RoundNumber;
                int survivorWins = MatchManager.SurvivorWins;
                int directorWins = MatchManager.DirectorWins;
                int quotaTarget = MatchManager.QuotaTarget;
                int daysPerQuota = MatchManager.DaysPerQuota;
                writer.WriteValueSafe(ref roundNumber);
                writer.WriteValueSafe(ref survivorWins);
                writer.WriteValueSafe(ref directorWins);
                writer.WriteValueSafe(ref quotaTarget);
                writer.WriteValueSafe(ref daysPerQuota);

                // Both winner enums are sent as single bytes, and OnMatchStateMessage casts them
                // back to RoundWinner.
                byte lastWinner = (byte)MatchManager.LastRoundWinner;
                writer.WriteValueSafe(ref lastWinner);
                int lastRoundNumber = MatchManager.LastRoundNumber;
                int lastSold = MatchManager.LastSold;
                int lastTarget = MatchManager.LastTarget;
                int lastEnemies = MatchManager.LastEnemiesSpawned;
                int lastCredits = MatchManager.LastCreditsSpent;
                writer.WriteValueSafe(ref lastRoundNumber);
                writer.WriteValueSafe(ref lastSold);
                writer.WriteValueSafe(ref lastTarget);
                writer.WriteValueSafe(ref lastEnemies);
                writer.WriteValueSafe(ref lastCredits);

                byte matchWinner = (byte)MatchManager.MatchWinner;
                writer.WriteValueSafe(ref matchWinner);
                writer.WriteValueSafe(ref showRecap);
                writer.WriteValueSafe(ref applyQuota);

                int currentSold = MatchManager.CurrentSold;
                int currentQuota = MatchManager.CurrentQuota;
                writer.WriteValueSafe(ref currentSold);
                writer.WriteValueSafe(ref currentQuota);
                writer.WriteValueSafe(ref deposit);
                int daysPlayed = MatchManager.DaysPlayed;
                writer.WriteValueSafe(ref daysPlayed);

                if (toAll)
                {
                    Cmm.SendNamedMessageToAll(MsgMatchState, writer, NetworkDelivery.Reliable);
                }
                else
                {
                    Cmm.SendNamedMessage(MsgMatchState, targetClientId, writer, NetworkDelivery.Reliable);
                }
            }
        }

        /// <summary>
        /// This reads nineteen fields in the exact order SendMatchState writes them and passes them
        /// on in that same order.
        /// </summary>
        private static void OnMatchStateMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }

            reader.ReadValueSafe(out bool matchActive);
            reader.ReadValueSafe(out int roundNumber);
            reader.ReadValueSafe(out int survivorWins);
            reader.ReadValueSafe(out int directorWins);
            reader.ReadValueSafe(out int quotaTarget);
            reader.ReadValueSafe(out int daysPerQuota);
            reader.ReadValueSafe(out byte lastWinner);
            reader.ReadValueSafe(out int lastRoundNumber);
            reader.ReadValueSafe(out int lastSold);
            reader.ReadValueSafe(out int lastTarget);
            reader.ReadValueSafe(out int lastEnemies);
            reader.ReadValueSafe(out int lastCredits);
            reader.ReadValueSafe(out byte matchWinner);
            reader.ReadValueSafe(out bool showRecap);
            reader.ReadValueSafe(out bool applyQuota);
            reader.ReadValueSafe(out int currentSold);
            reader.ReadValueSafe(out int currentQuota);
            reader.ReadValueSafe(out int deposit);
            reader.ReadValueSafe(out int daysPlayed);

            MatchManager.ApplyRemoteState(
                matchActive,
                roundNumber,
                survivorWins,
                directorWins,
                quotaTarget,
                daysPerQuota,
                (RoundWinner)lastWinner,
                lastRoundNumber,
                lastSold,
                lastTarget,
                lastEnemies,
                lastCredits,
                (RoundWinner)matchWinner,
                showRecap,
                applyQuota,
                currentSold,
                currentQuota,
                deposit,
                daysPlayed);
        }

        /// <summary>
        /// The id is read in both branches. On the host, messages from the server's own id are
        /// ignored because the host uses RequestSetDirector directly, and CanChangeDirector is
        /// checked before the change is applied and rebroadcast. A client takes the id without any
        /// check.
        /// </summary>
        private static void OnSetDirectorMessage(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong directorId);
            if (IsHost)
            {
                if (senderClientId != NetworkManager.ServerClientId && CanChangeDirector())
                {
                    DirectorManager.SetDirectorClientId(directorId);
                    BroadcastDirector(directorId);
                    BroadcastConfig();
                }
            }
            else
            {
                DirectorManager.SetDirectorClientId(directorId);
            }
        }

        private static void OnSyncCreditsMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }

            reader.ReadValueSafe(out float credits);
            // Clients overwrite their credit value with whatever the host last sent. With
            // Unreliable broadcasts, a skipped update stays stale until the next one arrives.
            DirectorManager.Credits = credits;
        }

        private static void OnRequestSpawnMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }

            // Only the current director may spawn. The final false argument is the same one the
            // host's direct path in RequestSpawnEnemy passes.
            if (senderClientId != DirectorManager.DirectorClientId)
            {
                return;
            }

            reader.ReadValueSafe(out bool isOutside);
            // The false argument reads two-byte characters, matching the default form
            // WriteValueSafe(string) used by the writer.
            reader.ReadValueSafe(out string enemyName, false);
            reader.ReadValueSafe(out Vector3 ventPosition);
            DirectorManager.ServerTrySpawnEnemy(isOutside, enemyName, ventPosition, false);
        }

        private static void OnResetVentMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }

            reader.ReadValueSafe(out Vector3 ventPosition);
            // This uses the same index lookup as BroadcastResetVent, so host and clients reset the
            // vent found at that position.
            DirectorManager.ResetVentStateLocal(DirectorManager.FindVentIndexByPosition(ventPosition, 1f));
        }

        private static void OnRequestTrickMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost)
            {
                return;
            }

            // Trick requests from any client other than the director are dropped before the id is
            // read.
            if (senderClientId != DirectorManager.DirectorClientId)
            {
                return;
            }

            reader.ReadValueSafe(out int trickId);
            DirectorManager.ServerTriggerTrick(trickId);
        }

        private static void OnTrickEffectMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }

            reader.ReadValueSafe(out int trickId);
            // The param is always present on the wire, because BroadcastTrickEffect writes an
            // empty string in place of null.
            reader.ReadValueSafe(out string param, false);
            DirectorManager.ClientApplyTrickEffect(trickId, param);
        }

        private static void OnSyncConfigMessage(ulong senderClientId, FastBufferReader reader)
        {
            if (IsHost)
            {
                return;
            }

            reader.ReadValueSafe(out int count);
            // The capacity is floored at zero so a negative count cannot make the list constructor
            // throw. With a negative count the loop then does not run.
            List<ConfigManager.SyncedValue> values = new List<ConfigManager.SyncedValue>(Mathf.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out string section, false);
                reader.ReadValueSafe(out string key, false);
                reader.ReadValueSafe(out string value, false);
                values.Add(new ConfigManager.SyncedValue(section, key, value));
            }

            // Once the host values are applied, the client recomputes the moon multiplier, and the
            // enemy catalog during a round, just as the host does in BroadcastConfig before
            // sending.
            ConfigManager.ApplyHostValues(values);
            DirectorManager.CalculateMoonMultiplier();
            if (DirectorManager.IsRoundActive)
            {
                DirectorManager.RebuildEnemyCatalog();
            }
        }
    }
}
