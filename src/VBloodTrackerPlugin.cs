/*
 * Adds a client-side HUD line for the tracked V Blood, showing its compass direction, a distance
 * name and the distance in meters. Load binds the settings, moves values stored under older
 * section names, registers the injected behaviour and applies Harmony patches. OnFrameUpdate runs
 * per frame: it reloads the config when the file changes, updates the blood trail, recomputes the
 * text at the configured interval and writes it into the game's tracking distance label. Position
 * lookups fall back from the live tracking state to the server's position list and then to the
 * tracking menu's own values. Static fields hold the shared state: the cached achievements parent,
 * the local character keyed to its world, the current DisplayText and the pointer of the label
 * last written.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Localization;
using TMPro;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using StunShared.UI;

namespace VBloodTracker
{
    /// <summary>
    /// Client plugin entry point. All state below is static, so one set of caches serves every
    /// caller of the internal helpers.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class VBloodTrackerPlugin : BasePlugin
    {
        public const string PluginGUID = "com.zenroVel.VBloodTracker";
        public const string PluginName = "V Blood Tracker";
        public const string PluginVersion = "1.1.0";
        /// <summary>
        /// Set from the BepInEx logger at the start of Load; the static helpers log through it, so
        /// nothing may log before Load runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Created only after the server check and inside a try, so it stays null on a server or
        /// when construction throws.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Read through .Value on every use, so values changed by a config reload take effect
        /// without restarting.
        /// </summary>
        public static ConfigEntry<bool> ConfigEnabled;
        public static ConfigEntry<bool> ConfigShowDirection;
        public static ConfigEntry<bool> ConfigShowDistanceName;
        public static ConfigEntry<bool> ConfigShowDistanceMeters;
        public static ConfigEntry<float> ConfigUpdateInterval;
        /// <summary>
        /// Restricted to the strings returned by BloodTrailController.GetOptions() through the
        /// AcceptableValueList given at bind time.
        /// </summary>
        public static ConfigEntry<string> ConfigTrailInterval;
        public static ConfigEntry<bool> ConfigBloodTrailNearVBlood;
        /// <summary>
        /// Kept within 6 to 28 by the AcceptableValueRange given at bind time.
        /// </summary>
        public static ConfigEntry<float> ConfigBloodTrailMinDistance;
        public static ConfigEntry<bool> ConfigBloodTrailInCombat;
        public static ConfigEntry<bool> ConfigLogDiagnostics;

        // How often the config file is checked for changes (seconds).
        private const float ConfigCheckInterval = 1.0f;

        // Section names get a number prefix so the config manager sorts them logically.
        private const string SectionGeneral = "1. General";
        private const string SectionBloodTrail = "2. Blood Trail";
        private const string SectionDebug = "3. Debug";

        /// <summary>
        /// Kept statically so CheckConfigReload, which runs long after Load, can reach the file
        /// path and call Reload.
        /// </summary>
        private static ConfigFile _config;
        /// <summary>
        /// UTC modification time of the config file as last seen; CheckConfigReload compares
        /// against it to detect edits.
        /// </summary>
        private static DateTime _configWriteTime;

        public override void Load()
        {
            // Assigned first so the server message below can already be logged.
            Log = base.Log;

            // Server does not need this mod, skip execution entirely to save resources
            if (Application.productName == "VRisingServer")
            {
                Log.LogInfo($"{PluginName} is a client mod, skipping on server.");
                // Returning here leaves every config entry unbound, adds no behaviour and applies
                // no patches.
                return;
            }

            _config = base.Config;
            // Each Bind takes the value stored in the file when present, else the default given
            // here, which a fresh install therefore gets.
            ConfigEnabled = Config.Bind(SectionGeneral, "Enabled", true, "Enable or disable V Blood Tracker.");
            ConfigShowDirection = Config.Bind(SectionGeneral, "ShowDirection", true, "Show cardinal direction towards the tracked V Blood on the HUD (e.g. 'Northeast').");
            ConfigShowDistanceName = Config.Bind(SectionGeneral, "ShowDistanceName", true, "Show distance description category (e.g. 'Very Far Away').");
            ConfigShowDistanceMeters = Config.Bind(SectionGeneral, "ShowDistanceMeters", true, "Show exact distance in meters (e.g. '(1250m)').");
            ConfigUpdateInterval = Config.Bind(SectionGeneral, "UpdateInterval", 0.1f, "How often (in seconds) distance and direction are recalculated.");
            ConfigTrailInterval = Config.Bind(SectionBloodTrail, "TrailInterval", "Vanilla",
                new ConfigDescription("How often the floating blood trail towards the tracked V Blood appears. 'Vanilla' = game default, 'Off' = no trail, '1'-'10' = seconds between trails, 'Permanent' = a new trail every 0.5 seconds. Changes in this file apply while the game is running.",
                    new AcceptableValueList<string>(BloodTrailController.GetOptions())));
            ConfigBloodTrailNearVBlood = Config.Bind(SectionBloodTrail, "BloodTrailNearVBlood", false,
                "Keep the blood trail when you get close to the tracked V Blood. The game stops the trail as soon as you are closer than 28 m, even if the V Blood is hidden behind trees, fog or walls.\n\n" +
                "- true: the trail keeps coming until you are closer than BloodTrailMinDistance.\n" +
                "- false: the game's behavior (no trail below 28 m).\n\n" +
                "Example: with true and BloodTrailMinDistance = 15, you still get trails at 27 m, 20 m and 16 m, and none below 15 m. Fights still pause the trail; see BloodTrailInCombat.");
            ConfigBloodTrailMinDistance = Config.Bind(SectionBloodTrail, "BloodTrailMinDistance", 15f,
                new ConfigDescription("Only used when BloodTrailNearVBlood is true: the distance in meters (your distance to the V Blood, as shown in the HUD line) below which the trail stops. Allowed: 6 to 28. 28 is the game's own value, so 28 changes nothing.\n\n" +
                    "Below about 15 m the trail gets shorter and seems to come out of the ground next to the V Blood, and below about 10 m its direction is hard to read. 15 is a good compromise, 6 lets you follow the trail almost to the V Blood's feet.",
                    new AcceptableValueRange<float>(6f, 28f)));
            ConfigBloodTrailInCombat = Config.Bind(SectionBloodTrail, "BloodTrailInCombat", false,
                "Keep the blood trail running while you are in combat. The game pauses the trail during every fight and for about 5 to 6 seconds after it, which hurts when you are attacked all the time (e.g. while chasing Ben The Old Wanderer through the Cursed Forest).\n\n" +
                "- true: the trail keeps coming during fights.\n" +
                "- false: the game's behavior (pause in combat).\n\n" +
                "TrailInterval = Off still turns the trail off completely.");
            ConfigLogDiagnostics = Config.Bind(SectionDebug, "LogDiagnostics", false,
                "Write diagnostic lines about the blood trail (prefix [TrailDiag]) to BepInEx/LogOutput.log: the trail values of the tracking buff, every new trail with your distance to the V Blood, and a status line every 2 seconds while you track a V Blood.");

            // Move config entries stored in the old, unnumbered sections ("Blood Trail", "Debug")
            // to the new numbered sections, so settings from an older version are not lost.
            // Runs before AddComponent so the behaviour only ever sees the new sections.
            MigrateOldSections(base.Config);

            try
            {
                // Read after MigrateOldSections, so that method's Save does not look like an edit
                // and cause a reload on the first check. If this read fails, the field keeps its
                // default, so the first check sees a different time and reloads once.
                _configWriteTime = File.GetLastWriteTimeUtc(base.Config.ConfigFilePath);
            }
            catch
            {
                // Ignoring errors because this is used to determine if we need to reload the config or not
            }

            try
            {
                // The IL2CPP runtime must know the managed type before AddComponent can attach it.
                // A failure is logged and Load still goes on to the Harmony patches.
                ClassInjector.RegisterTypeInIl2Cpp<VBloodTrackerBehaviour>();
                this.AddComponent<VBloodTrackerBehaviour>();
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to register VBloodTrackerBehaviour: {ex}");
            }

            try
            {
                _harmony = new Harmony(PluginGUID);
                // Patches every Harmony patch class in this assembly; an error is logged as a
                // warning and does not stop Load.
                _harmony.PatchAll();
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Harmony patch warning: {ex.Message}");
            }

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded successfully.");
        }

        /// <summary>
        /// Copies values stored under unnumbered section names into the matching numbered entries.
        /// For each bound key it drops the number prefix, e.g. '2. Blood Trail' becomes 'Blood
        /// Trail', and looks for an orphaned entry with that section and the same key. Each value
        /// found is applied and removed from the orphan list, and the file is saved once if
        /// anything moved. A missing or empty orphan dictionary returns silently; any exception is
        /// logged as a warning.
        /// </summary>
        private static void MigrateOldSections(ConfigFile config)
        {
            try
            {
                // Orphaned entries (old sections) are read from the in-memory dictionary of the
                // config file; removing them keeps them from being written back.
                System.Reflection.PropertyInfo orphanedProperty = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                System.Collections.Generic.Dictionary<ConfigDefinition, string> orphaned =
                    orphanedProperty?.GetValue(config) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
                // Nothing stored under unknown sections means nothing to move, so the file is left
                // untouched.
                if (orphaned == null || orphaned.Count == 0) return;

                int moved = 0;
                // Snapshot of the new sections; the config does not change while we iterate.
                foreach (ConfigDefinition newDef in new System.Collections.Generic.List<ConfigDefinition>(config.Keys))
                {
                    // "1. General" -> "General"
                    string displayName = newDef.Section;
                    int dot = displayName.IndexOf(". ", StringComparison.Ordinal);
                    // A section without '. ' has no older unnumbered form, so it is skipped.
                    if (dot < 0) continue;
                    // dot + 2 skips both the period and the space.
                    displayName = displayName.Substring(dot + 2);

                    ConfigDefinition oldDef = new ConfigDefinition(displayName, newDef.Key);
                    if (!orphaned.TryGetValue(oldDef, out string value)) continue;

                    // SetSerializedValue parses and clamps the stored text like a config file
                    // edit would.
                    config[newDef].SetSerializedValue(value);
                    orphaned.Remove(oldDef);
                    moved++;
                }

                // Saving only when something moved leaves the file and its write time unchanged on
                // ordinary starts.
                if (moved == 0) return;

                config.Save();
                Log.LogInfo($"Moved {moved} setting(s) from the old config sections to the new numbered sections.");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Could not move settings from the old config sections: {ex.Message}");
            }
        }

        public override bool Unload()
        {
            // Null-conditional because _harmony is null on a server or when its constructor threw.
            _harmony?.UnpatchSelf();
            return true;
        }

        /// <summary>
        /// Returns the first world in the global list whose name begins with 'Client'. It returns
        /// null when there is none or the list cannot be read; exceptions are swallowed, so
        /// per-frame callers only need to check for null.
        /// </summary>
        public static World GetClientWorld()
        {
            try
            {
                var allWorlds = World.s_AllWorlds;
                if (allWorlds != null)
                {
                    for (int i = 0; i < allWorlds.Count; i++)
                    {
                        World w = allWorlds[i];
                        if (w != null && w.Name.StartsWith("Client"))
                        {
                            return w;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// English names used when a localized direction is empty or fails. They are indexed by the
        /// same CardinalDirection value as DirectionGuids, so both arrays must keep the same order
        /// and length.
        /// </summary>
        private static readonly string[] FallbackDirections = new string[]
        {
            "East", "Northeast", "North", "Northwest", "West", "Southwest", "South", "Southeast"
        };

        // Order matches CardinalDirection: Right, UpRight, Up, UpLeft, Left, DownLeft, Down, DownRight
        private static readonly AssetGuid[] DirectionGuids = new AssetGuid[]
        {
            AssetGuid.FromString("19b982f5-8a72-4e75-8e6b-c26c6a61ae96"), // East
            AssetGuid.FromString("aeec7bf8-2061-4990-9dc5-0a6d68115bf2"), // Northeast
            AssetGuid.FromString("8f8f1e30-e859-49ea-9e4f-bbaad904a975"), // North
            AssetGuid.FromString("12d0059b-1635-4d4b-922b-590c283a16ec"), // Northwest
            AssetGuid.FromString("339a1213-32df-4813-bd45-295d2a9a4630"), // West
            AssetGuid.FromString("51a06466-3ae3-44d4-b7a4-ba291d676826"), // Southwest
            AssetGuid.FromString("32f1c213-3d23-4aa5-a9eb-641024d01ea4"), // South
            AssetGuid.FromString("5d4db6b9-1c0d-4d4b-a51d-d512923a88c6")  // Southeast
        };

        /// <summary>
        /// Localization key of the game's distance text; FormatText uses it only when the localized
        /// string contains a '{distance}' placeholder.
        /// </summary>
        private static readonly AssetGuid DistanceTemplateGuid = AssetGuid.FromString("dcf341fd-c000-4d4f-9335-ec1e1a2b760a");

        /// <summary>
        /// Both timestamps start at zero, so the first config check and the first compute run once
        /// Time.time reaches their interval.
        /// </summary>
        private static float _lastConfigCheckTime = 0.0f;
        private static float _lastComputeTime = 0.0f;

        /// <summary>
        /// Found once with FindObjectOfType and then reused. ComputeDisplayText, EnforceText and
        /// FormatText dereference it without a null check, so they depend on OnFrameUpdate having
        /// set it first.
        /// </summary>
        private static AchievementsParent _cachedParent = null;
        private static Entity _localCharacter = Entity.Null;
        /// <summary>
        /// SequenceNumber of the world that _localCharacter was found in; it is zero until the
        /// first lookup.
        /// </summary>
        private static ulong _localCharacterWorld = 0;

        /// <summary>
        /// Text to show on the HUD line. Null means there is nothing to apply, and EnforceText and
        /// ApplyText then leave the label alone.
        /// </summary>
        internal static string DisplayText = null;
        /// <summary>
        /// Native pointer of the label last written by EnforceText. It is cleared at the start of
        /// each EnforceText call and when the mod is disabled, so it is zero whenever no label was
        /// written in that pass.
        /// </summary>
        internal static IntPtr ActiveTextPtr = IntPtr.Zero;
        /// <summary>
        /// Re-entry flag for ApplyText, set only while it writes a label.
        /// </summary>
        private static bool _isApplying = false;

        // Shared helpers for BloodTrailController - kept separate so the blood trail
        // does not depend on the HUD line update (which can be switched off or slowed down)

        // The local character entity, shared by VBloodTracker and BloodTrailController so both
        // callers use the same entity handle for component access and cache invalidation.
        internal static Entity LocalCharacter => _localCharacter;

        /// <summary>
        /// Finds the local character and returns its position on the horizontal plane. The entity
        /// is cached per world and looked up again only when the cached handle is null or no longer
        /// exists. Returns false with a zero position when no character is found or it has no
        /// LocalToWorld.
        /// </summary>
        internal static bool TryGetPlayerPosition(World clientWorld, out float2 position)
        {
            position = float2.zero;

            EntityManager entityManager = clientWorld.EntityManager;

            // Reset the cached player entity when the world changes (re-login / world switch).
            if (_localCharacterWorld != clientWorld.SequenceNumber)
            {
                _localCharacter = Entity.Null;
                _localCharacterWorld = clientWorld.SequenceNumber;
            }

            if (_localCharacter == Entity.Null || !entityManager.Exists(_localCharacter))
            {
                if (!ProjectM.ConsoleShared.TryGetLocalCharacterInCurrentWorld(out _localCharacter, clientWorld))
                    return false;
            }

            if (!entityManager.HasComponent<Unity.Transforms.LocalToWorld>(_localCharacter))
                return false;

            float3 pos = entityManager.GetComponentData<Unity.Transforms.LocalToWorld>(_localCharacter).Position;
            // Height (y) is dropped, so distances are measured on the ground plane. For example, a
            // target 30 m straight above the player counts as 0 m.
            position = new float2(pos.x, pos.z);
            return true;
        }

        /// <summary>
        /// Builds DisplayText for the tracked V Blood, taking the target from the live tracking
        /// state, then from the server's position list, then from the tracking menu's own distance
        /// and direction. DisplayText becomes null when there is no client world, no character,
        /// nothing tracked, or no source knows the target.
        /// </summary>
        private static void ComputeDisplayText()
        {
            World clientWorld = GetClientWorld();
            if (clientWorld == null || !TryGetPlayerPosition(clientWorld, out float2 playerPosition))
            {
                DisplayText = null;
                return;
            }

            // Tracking state, position and targeted entity
            AchievementState state = _cachedParent._State;
            // An empty TrackVBloodSource means no V Blood is being tracked.
            if (state == null || state.TrackVBloodSource == PrefabGUID.Empty)
            {
                DisplayText = null;
                return;
            }

            PrefabGUID trackedGuid = state.TrackVBloodSource;

            int distance;
            CardinalDirection direction;

            // Own distance and direction from the live or server position, else the tracking menu's values
            if (TryGetLiveTargetPosition(state, out float2 targetPosition)
                || TryGetServerTargetPosition(clientWorld, trackedGuid, out targetPosition))
            {
                // Example: a player at (0, 0) and a target at (300, 400) give 500 m.
                distance = (int)math.round(math.distance(playerPosition, targetPosition));
                // Yields the same CardinalDirection enum that the menu fallback returns, so
                // FormatText handles both sources alike.
                direction = UIHelper.GetDirection(playerPosition, targetPosition);
            }
            else if (!TryGetMenuValues(clientWorld, trackedGuid, out distance, out direction))
            {
                DisplayText = null;
                return;
            }

            DisplayText = FormatText(distance, direction);
        }

        // Position of the tracked target that is being tracked at the moment.
        // Live value taken from the tracking state.
        internal static bool TryGetTrackedTargetPosition(out float2 position)
        {
            position = float2.zero;
            if (_cachedParent == null || _cachedParent._State == null) return false;
            return TryGetLiveTargetPosition(_cachedParent._State, out position);
        }

        /// <summary>
        /// A zero vector counts as no live value, so a target whose live position is exactly the
        /// origin is looked up in the other sources.
        /// </summary>
        private static bool TryGetLiveTargetPosition(AchievementState state, out float2 position)
        {
            float3 livePos = state.TrackVBloodPosition;
            position = new float2(livePos.x, livePos.z);
            return !livePos.Equals(float3.zero);
        }

        /// <summary>
        /// Scans the server-sent position list for the first entry with the tracked prefab. A
        /// missing system or list, or an exception while getting the system, gives false.
        /// </summary>
        private static bool TryGetServerTargetPosition(World clientWorld, PrefabGUID trackedGuid, out float2 position)
        {
            position = float2.zero;
            GetVBloodsPositionResponseSystem positionSystem = null;
            try { positionSystem = clientWorld.GetExistingSystemManaged<GetVBloodsPositionResponseSystem>(); }
            catch { }

            if (positionSystem == null || positionSystem._Positions == null) return false;

            var positions = positionSystem._Positions;
            for (int i = 0; i < positions.Count; i++)
            {
                VBloodPosition vbloodPos = positions[i];
                if (vbloodPos.UnitPrefabGuid != trackedGuid) continue;

                position = vbloodPos.Position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reuses the tracking menu's own distance and direction for the tracked prefab. On failure
        /// the outputs stay at 0 and Right, and callers ignore them because false is returned.
        /// </summary>
        private static bool TryGetMenuValues(World clientWorld, PrefabGUID trackedGuid, out int distance, out CardinalDirection direction)
        {
            distance = 0;
            direction = CardinalDirection.Right;

            VBloodTrackingMenuMapperSystem mapperSystem = null;
            try { mapperSystem = clientWorld.GetExistingSystemManaged<VBloodTrackingMenuMapperSystem>(); }
            catch { }

            if (mapperSystem == null || mapperSystem._VBloods == null) return false;

            var vbloods = mapperSystem._VBloods;
            for (int i = 0; i < vbloods.Count; i++)
            {
                VBloodTrackingEntry entry = vbloods[i];
                if (entry.PrefabGuid != trackedGuid) continue;

                distance = entry.Distance;
                direction = entry.Direction;
                return true;
            }
            return false;
        }

        internal static void OnFrameUpdate()
        {
            // Runs first so every setting read later in this frame sees values edited in the file.
            CheckConfigReload();

            // The blood trail is controlled from here so it keeps working when the HUD
            // line update is switched off (BloodTrailController has its own settings gate)
            World clientWorld = GetClientWorld();
            if (clientWorld != null)
            {
                try
                {
                    BloodTrailController.Update(clientWorld);
                }
                catch (Exception ex)
                {
                    Log.LogWarning($"Blood trail update failed: {ex.Message}");
                }
            }

            // Disabling clears both the text and the pointer, so nothing is left pointing at a
            // label this pass did not write.
            if (!ConfigEnabled.Value)
            {
                DisplayText = null;
                ActiveTextPtr = IntPtr.Zero;
                return;
            }

            // First cheap gate: if there is no achievement tracker parent yet, don't even
            // enter the compute/format logic. This keeps per-frame CPU nearly idle until
            // the tracker exists.
            if (_cachedParent == null)
            {
                _cachedParent = UnityEngine.Object.FindObjectOfType<AchievementsParent>();
                if (_cachedParent == null)
                {
                    return;
                }
            }

            // Recompute text only at the configured interval, not at 60Hz.
            float now = Time.time;
            // Example: with UpdateInterval 0.1 and the last compute at 5.00 s, a frame at 5.08 s
            // skips and one at 5.10 s recomputes. An interval of 0 recomputes every frame.
            if (now - _lastComputeTime >= ConfigUpdateInterval.Value)
            {
                _lastComputeTime = now;
                try
                {
                    ComputeDisplayText();
                }
                catch (Exception ex)
                {
                    // A failed compute clears the text, so a stale distance is not kept on screen.
                    DisplayText = null;
                    Log.LogWarning($"Compute failed: {ex.Message}");
                }
            }

            // Runs on every frame, not only on compute frames, so a label whose text differs from
            // DisplayText is rewritten even between recomputations.
            EnforceText();
        }

        /// <summary>
        /// Writes DisplayText into every active tracking distance label under the cached parent.
        /// When several qualify, each one is written and ActiveTextPtr ends on the last.
        /// </summary>
        private static void EnforceText()
        {
            ActiveTextPtr = IntPtr.Zero;
            if (DisplayText == null) return;

            var entries = _cachedParent.AchievementEntries;
            if (entries == null) return;

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (!IsTrackingDistanceEntry(entry)) continue;

                // The game can hide Text_Distance's GameObject rather than destroy it.
                // Only treat a live GameObject as the HUD line.
                if (!entry.Text_Distance.gameObject.activeInHierarchy) continue;

                ActiveTextPtr = entry.Text_Distance.Pointer;
                ApplyText(entry.Text_Distance);
            }
        }

        // The tracking entry whose Text_Distance line the game shows beside the HUD marker:
        // VBloodTracking or FactionTracking
        internal static bool IsTrackingDistanceEntry(AchievementEntry entry)
        {
            // Entries without a distance label never qualify. Reading the achievement type may
            // throw, and that is treated as not a tracking entry.
            if (entry == null || entry.Text_Distance == null) return false;
            try
            {
                AchievementEntryType type = entry.Achievement.EntryType;
                return type == AchievementEntryType.VBloodTracking
                    || type == AchievementEntryType.FactionTracking;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the enabled parts: direction and distance name with a comma, then meters in
        /// parentheses, e.g. 'Northeast, Very Far Away (1250m)'. With no names it is just '1250m',
        /// and a distance of 0 drops the meters. If every part is off, the result is an empty
        /// string, not null, so an empty line is still applied.
        /// </summary>
        private static string FormatText(int distance, CardinalDirection direction)
        {
            string directionName = ConfigShowDirection.Value ? GetLocalizedDirection(direction) : null;

            string distanceName = null;
            if (ConfigShowDistanceName.Value && _cachedParent.DistanceSettings != null)
            {
                try
                {
                    // The distance name comes from the parent's DistanceSettings for this
                    // distance; any failure just leaves the name out.
                    LocalizationKey key = _cachedParent.DistanceSettings.GetDistanceNameKey(distance);
                    distanceName = Localization.Get(key, false);
                }
                catch
                {
                }
            }

            string names = distanceName;
            if (!string.IsNullOrEmpty(directionName) && !string.IsNullOrEmpty(distanceName))
            {
                names = directionName + ", " + distanceName; // comma instead of space
            }
            else if (!string.IsNullOrEmpty(directionName))
            {
                names = directionName;
            }

            string baseText = names ?? string.Empty;
            if (ConfigShowDistanceMeters.Value && distance > 0)
            {
                baseText = string.IsNullOrEmpty(baseText) ? $"{distance}m" : $"{baseText} ({distance}m)";
            }

            // Wrap the text in the game's localized distance template when it has a {distance} placeholder
            try
            {
                // A template without the placeholder, or one that fails to load, is ignored, and
                // the plain text is returned.
                string template = Localization.Get(DistanceTemplateGuid, false);
                if (!string.IsNullOrEmpty(template) && template.Contains("{distance}"))
                {
                    return template.Replace("{distance}", baseText);
                }
            }
            catch
            {
            }

            return baseText;
        }

        /// <summary>
        /// Writes DisplayText into one label through LocalizedText.ForceSet, then sets the
        /// TextMeshPro text directly if ForceSet left it different. It returns early when the label
        /// already shows the text, so repeated per-frame calls do no work. The flag makes a nested
        /// call during the write return at once, and finally clears it even when ForceSet throws.
        /// </summary>
        internal static void ApplyText(LocalizedText textComp)
        {
            if (_isApplying || textComp == null || DisplayText == null) return;

            TextMeshProUGUI tmp = textComp.Text;
            // Falls back to a TextMeshProUGUI on the same GameObject when the LocalizedText has no
            // Text reference. If neither exists, only ForceSet is used and the equality check is
            // skipped.
            if (tmp == null) tmp = textComp.GetComponent<TextMeshProUGUI>();
            if (tmp != null && tmp.text == DisplayText) return;

            _isApplying = true;
            try
            {
                textComp.ForceSet(DisplayText);
                if (tmp != null && tmp.text != DisplayText)
                {
                    tmp.text = DisplayText;
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning($"ApplyText failed: {ex.Message}");
            }
            finally
            {
                _isApplying = false;
            }
        }

        /// <summary>
        /// Casts the enum to an index, so a value of 2 reads DirectionGuids[2]. Returns the
        /// localized name, the English fallback when localization is empty or throws, or 'Unknown'
        /// for values outside the array.
        /// </summary>
        public static string GetLocalizedDirection(CardinalDirection direction)
        {
            int idx = (int)direction;
            if (idx >= 0 && idx < DirectionGuids.Length)
            {
                try
                {
                    string localized = Localization.Get(DirectionGuids[idx], false);
                    if (!string.IsNullOrEmpty(localized)) return localized;
                }
                catch
                {
                }
                return FallbackDirections[idx];
            }
            return "Unknown";
        }

        // Reloads the config file from disk when its modification time has changed.
        // Only checked once per second to avoid constant file I/O.
        private static void CheckConfigReload()
        {
            float now = Time.time;
            if (now - _lastConfigCheckTime < ConfigCheckInterval) return;
            _lastConfigCheckTime = now;

            try
            {
                DateTime currentWriteTime = File.GetLastWriteTimeUtc(_config.ConfigFilePath);
                // Equality, not ordering, is tested, so any change of the write time, even to an
                // earlier one, triggers a reload.
                if (currentWriteTime == _configWriteTime) return;
                _config.Reload();
                // Stored only after Reload succeeds. If Reload throws, the old time stays and the
                // next check a second later tries again.
                _configWriteTime = File.GetLastWriteTimeUtc(_config.ConfigFilePath);
                Log.LogInfo("Config file changed, settings reloaded.");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Config reload failed: {ex.Message}");
            }
        }
    }
}
