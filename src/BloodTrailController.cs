using System.Collections.Generic;
using ProjectM;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace VBloodTracker
{
    /// <summary>
    /// Rewrites the trail values of the tracking buff that the game gives the local character
    /// while it tracks a V Blood; the game's trail system reads them each frame. Reads its own
    /// settings only, not Enabled, which switches the HUD line.
    /// </summary>
    internal static class BloodTrailController
    {
        // 'Permanent' gives a new trail this often (seconds).
        private const float PermanentInterval = 0.5f;
        // How often the diagnostic status line is written while a V Blood is tracked (seconds).
        private const float StatusInterval = 2.0f;

        // The buff's own values, so 'Vanilla' and false can give them back.
        private static VBloodTrackingBuff _ownValues;
        // What was last written; null until a buff is seen, and again once it is gone.
        private static VBloodTrackingBuff? _writtenValues;
        private static int _lastTrailCount;
        private static float _lastStatusTime;

        public static string[] GetOptions()
        {
            List<string> options = new List<string> { "Vanilla", "Off" };
            for (int seconds = 1; seconds <= 10; seconds++)
            {
                options.Add(seconds.ToString());
            }
            options.Add("Permanent");
            return options.ToArray();
        }

        public static void Update(World clientWorld)
        {
            if (!VBloodTrackerPlugin.TryGetPlayerPosition(clientWorld, out float2 playerPosition)) return;

            EntityManager entityManager = clientWorld.EntityManager;
            Entity character = VBloodTrackerPlugin.LocalCharacter;
            if (!entityManager.HasComponent<VBloodTrackingBuff>(character))
            {
                _writtenValues = null;
                return;
            }

            VBloodTrackingBuff buff = entityManager.GetComponentData<VBloodTrackingBuff>(character);
            // Trail values that differ from the last write come from the game: the buff is new.
            VBloodTrackingBuff? written = _writtenValues;
            if (written == null
                || buff.TrailInterval != written.Value.TrailInterval
                || buff.TrailMinDistance != written.Value.TrailMinDistance
                || buff.TrailPausedInCombat != written.Value.TrailPausedInCombat)
            {
                _ownValues = buff;
                LogDiagnostic($"Tracking buff trail values: interval {buff.TrailInterval}s, min distance {buff.TrailMinDistance}m, paused in combat {buff.TrailPausedInCombat}");
            }

            buff.TrailInterval = GetInterval(VBloodTrackerPlugin.ConfigTrailInterval.Value, _ownValues.TrailInterval);
            buff.TrailMinDistance = VBloodTrackerPlugin.ConfigBloodTrailNearVBlood.Value
                ? VBloodTrackerPlugin.ConfigBloodTrailMinDistance.Value
                : _ownValues.TrailMinDistance;
            buff.TrailPausedInCombat = !VBloodTrackerPlugin.ConfigBloodTrailInCombat.Value && _ownValues.TrailPausedInCombat;
            entityManager.SetComponentData(character, buff);
            _writtenValues = buff;

            int trailCount = clientWorld.GetExistingSystemManaged<BloodTrailSystem>()?.TrailsSpawned ?? 0;
            if (trailCount != _lastTrailCount)
            {
                _lastTrailCount = trailCount;
                LogDiagnostic($"New trail, distance to V Blood {GetDistanceText(playerPosition)}");
            }

            if (Time.time - _lastStatusTime >= StatusInterval)
            {
                _lastStatusTime = Time.time;
                LogDiagnostic($"Status: distance {GetDistanceText(playerPosition)}, interval {buff.TrailInterval}s, min distance {buff.TrailMinDistance}m, "
                    + $"paused in combat {buff.TrailPausedInCombat}, in combat {entityManager.HasComponent<InCombat>(character)}");
            }
        }

        /// <summary>
        /// 'Off' gives an endless wait, so the game never spawns a trail. Anything that is not a
        /// number of seconds or 'Permanent' is 'Vanilla'.
        /// </summary>
        private static float GetInterval(string option, float ownInterval)
        {
            if (option == "Off") return float.PositiveInfinity;
            if (option == "Permanent") return PermanentInterval;
            return int.TryParse(option, out int seconds) ? seconds : ownInterval;
        }

        // Rounded like the HUD line; the tracked position is only known while the HUD line runs.
        private static string GetDistanceText(float2 playerPosition)
        {
            return VBloodTrackerPlugin.TryGetTrackedTargetPosition(out float2 target)
                ? $"{(int)math.round(math.distance(playerPosition, target))}m"
                : "unknown";
        }

        private static void LogDiagnostic(string message)
        {
            if (VBloodTrackerPlugin.ConfigLogDiagnostics.Value)
            {
                VBloodTrackerPlugin.Log.LogInfo($"[TrailDiag] {message}");
            }
        }
    }
}
