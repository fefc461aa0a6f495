// Stand-in for the game's client code that the plug-in calls: the local character, the V Blood
// tracking UI and systems, localization, and the tracking buff's blood trail. The host sets it up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ProjectM.UI;
using StunShared.UI;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Stunlock.Core
{
    public record struct PrefabGUID(int GuidHash)
    {
        public static readonly PrefabGUID Empty;
    }
}

namespace Stunlock.Localization
{
    public record struct AssetGuid(Guid Value)
    {
        public static AssetGuid FromString(string text) => new AssetGuid(Guid.Parse(text));
    }

    public record struct LocalizationKey(AssetGuid Key);

    public static class Localization
    {
        public static readonly Dictionary<AssetGuid, string> Texts = new Dictionary<AssetGuid, string>();

        public static string Get(AssetGuid guid, bool warnIfMissing) => Texts.GetValueOrDefault(guid, "");

        public static string Get(LocalizationKey key, bool warnIfMissing) => Get(key.Key, warnIfMissing);
    }
}

namespace StunShared.UI
{
    public class LocalizedText : MonoBehaviour
    {
        public TMPro.TextMeshProUGUI Text;

        // Not inlined, so a Harmony patch on it runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceSet(string text) => Text.text = text;
    }
}

namespace ProjectM
{
    public struct PlayerCharacter
    {
    }

    // The trail values of the buff the game gives the local character while it tracks a V Blood.
    public struct VBloodTrackingBuff
    {
        public float TrailInterval;
        public float TrailMinDistance;
        public bool TrailPausedInCombat;
        public float3 VBloodPosition;
    }

    // Tag: the character is in a fight.
    public struct InCombat
    {
    }

    public static class ConsoleShared
    {
        public static bool TryGetLocalCharacterInCurrentWorld(out Entity character, World world)
        {
            character = world.EntityManager.Components.Keys.FirstOrDefault(k => k.Item2 == typeof(PlayerCharacter)).Item1;
            return character != Entity.Null;
        }
    }

    // Spawns a blood trail from the local character when the buff's values allow it.
    public class BloodTrailSystem : SystemBase
    {
        public int TrailsSpawned;
        private float _lastTrailTime;

        public override void Update()
        {
            EntityManager entityManager = World.EntityManager;
            if (!ConsoleShared.TryGetLocalCharacterInCurrentWorld(out Entity character, World)
                || !entityManager.HasComponent<VBloodTrackingBuff>(character)) return;

            VBloodTrackingBuff buff = entityManager.GetComponentData<VBloodTrackingBuff>(character);
            float3 position = entityManager.GetComponentData<LocalToWorld>(character).Position;
            float distance = math.distance(new float2(position.x, position.z), new float2(buff.VBloodPosition.x, buff.VBloodPosition.z));
            if (Time.time - _lastTrailTime < buff.TrailInterval || distance < buff.TrailMinDistance
                || buff.TrailPausedInCombat && entityManager.HasComponent<InCombat>(character)) return;

            _lastTrailTime = Time.time;
            TrailsSpawned++;
        }
    }
}

namespace ProjectM.UI
{
    // Counter-clockwise from east, 45 degrees each.
    public enum CardinalDirection
    {
        Right, UpRight, Up, UpLeft, Left, DownLeft, Down, DownRight
    }

    public enum AchievementEntryType
    {
        VBloodTracking, FactionTracking
    }

    public static class UIHelper
    {
        // x is east and the second coordinate north.
        public static CardinalDirection GetDirection(float2 from, float2 to)
        {
            float sectors = MathF.Atan2(to.y - from.y, to.x - from.x) / (MathF.PI / 4);
            return (CardinalDirection)(((int)MathF.Round(sectors) + 8) % 8);
        }
    }

    public class AchievementState
    {
        public PrefabGUID TrackVBloodSource;
        public float3 TrackVBloodPosition;
    }

    public class Achievement
    {
        public AchievementEntryType EntryType;
    }

    public class AchievementEntry : MonoBehaviour
    {
        public LocalizedText Text_Distance;
        public Achievement Achievement;
    }

    // The distance names, each from its distance in meters on.
    public class DistanceSettings(params (int From, LocalizationKey Name)[] names)
    {
        public LocalizationKey GetDistanceNameKey(int distance) => names.Last(n => n.From <= distance).Name;
    }

    public class AchievementsParent : MonoBehaviour
    {
        public AchievementState _State;
        public List<AchievementEntry> AchievementEntries;
        public DistanceSettings DistanceSettings;
    }

    public record struct VBloodPosition(PrefabGUID UnitPrefabGuid, float2 Position);

    public class GetVBloodsPositionResponseSystem : SystemBase
    {
        public List<VBloodPosition> _Positions = new List<VBloodPosition>();
    }

    public record struct VBloodTrackingEntry(PrefabGUID PrefabGuid, int Distance, CardinalDirection Direction);

    public class VBloodTrackingMenuMapperSystem : SystemBase
    {
        public List<VBloodTrackingEntry> _VBloods = new List<VBloodTrackingEntry>();
    }
}
