// The host's part: sets up the game's client side, loads the plug-in as the BepInEx loader would,
// then plays the game from commands on standard input (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ProjectM;
using ProjectM.UI;
using StunShared.UI;
using Stunlock.Core;
using Stunlock.Localization;
using TMPro;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using VBloodTracker;

// Builds just enough of the game's client for the plug-in: a world named Client_0 with one player
// character, three game systems and a tracking HUD entry whose distance text is line. It then
// loads the plug-in and plays commands from standard input until input ends or quit arrives. The
// commands change the state the plug-in reads. Only run advances time, at 30 frames per second,
// and it prints the clock for every new trail and every change to the line.
Environment.CurrentDirectory = Directory.CreateDirectory(args[0]).FullName;
Application.productName = args.Length > 1 ? args[1] : "VRising";

World world = new World("Client_0");
EntityManager entityManager = world.EntityManager;
Entity character = entityManager.CreateEntity();
entityManager.AddComponentData(character, new PlayerCharacter());
entityManager.AddComponentData(character, new LocalToWorld());
GetVBloodsPositionResponseSystem serverPositions = world.CreateSystemManaged<GetVBloodsPositionResponseSystem>();
VBloodTrackingMenuMapperSystem menu = world.CreateSystemManaged<VBloodTrackingMenuMapperSystem>();
BloodTrailSystem trails = world.CreateSystemManaged<BloodTrailSystem>();

// Registers the text under a new random GUID, so every distance name gets a key of its own that
// Localization.Texts resolves.
LocalizationKey Name(string text)
{
    LocalizationKey key = new LocalizationKey(new AssetGuid(Guid.NewGuid()));
    Localization.Texts[key.Key] = text;
    return key;
}

LocalizedText line = new GameObject().AddComponent(new LocalizedText { Text = new TextMeshProUGUI() });
// Distance names by threshold in metres: 0 Near, 100 Far Away, 300 Very Far Away, so in the tests
// 50 m reads Near, 150 m Far Away and 500 m Very Far Away.
AchievementsParent tracker = new GameObject().AddComponent(new AchievementsParent
{
    _State = new AchievementState(),
    DistanceSettings = new DistanceSettings((0, Name("Near")), (100, Name("Far Away")), (300, Name("Very Far Away"))),
    AchievementEntries = new List<AchievementEntry>
    {
        new GameObject().AddComponent(new AchievementEntry
        {
            Text_Distance = line,
            Achievement = new Achievement { EntryType = AchievementEntryType.VBloodTracking }
        })
    }
});

VBloodTrackerPlugin plugin = new VBloodTrackerPlugin();
plugin.Load();

float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
// The line text printed last; run prints the line only when it differs from this.
string shown = line.Text.text;
string command;
while ((command = Console.ReadLine()) != null)
{
    string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "player":
            entityManager.SetComponentData(character, new LocalToWorld { Position = new float3(Number(words[1]), 0, Number(words[2])) });
            break;
        case "track":
            // Without coordinates the V Blood position stays zero, which the tests use when server
            // or menu positions should supply it.
            float3 position = words.Length > 3 ? new float3(Number(words[2]), 0, Number(words[3])) : float3.zero;
            tracker._State.TrackVBloodSource = new PrefabGUID(int.Parse(words[1]));
            tracker._State.TrackVBloodPosition = position;
            // The game's own trail values: every 3 s, none below 28 m, paused in fights.
            entityManager.AddComponentData(character, new VBloodTrackingBuff { TrailInterval = 3, TrailMinDistance = 28, TrailPausedInCombat = true, VBloodPosition = position });
            break;
        case "untrack":
            tracker._State.TrackVBloodSource = PrefabGUID.Empty;
            entityManager.RemoveComponent<VBloodTrackingBuff>(character);
            break;
        case "server":
            // The pair is x and z: server 1 0 -50 puts the V Blood 50 m south of a player at the
            // origin.
            serverPositions._Positions.Add(new VBloodPosition(new PrefabGUID(int.Parse(words[1])), new float2(Number(words[2]), Number(words[3]))));
            break;
        case "menu":
            // A menu entry gives a distance and a compass direction instead of coordinates; in the
            // tests, menu 2 150 Left reads West, Far Away (150m).
            menu._VBloods.Add(new VBloodTrackingEntry(new PrefabGUID(int.Parse(words[1])), int.Parse(words[2]), Enum.Parse<CardinalDirection>(words[3])));
            break;
        case "combat":
            if (words[1] == "on") entityManager.AddComponentData(character, new InCombat());
            else entityManager.RemoveComponent<InCombat>(character);
            break;
        case "gametext":
            line.ForceSet(command.Substring("gametext ".Length));
            Console.WriteLine($"{Time.time:0.00}s line: {line.Text.text}");
            shown = line.Text.text;
            break;
        case "run":
            // Seconds times 30 frames, truncated: run 9.9 steps 297 frames.
            for (int frame = 0; frame < (int)(Number(words[1]) * 30); frame++)
            {
                int trailCount = trails.TrailsSpawned;
                Time.Step(30);
                if (trails.TrailsSpawned != trailCount) Console.WriteLine($"{Time.time:0.00}s trail");
                if (line.Text.text != shown) Console.WriteLine($"{Time.time:0.00}s line: {shown = line.Text.text}");
            }
            break;
        case "quit":
            plugin.Unload();
            return;
    }
}
