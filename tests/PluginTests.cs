/*
 * Checks the plug-in end to end by starting the example host as its own dotnet process in a fresh
 * temporary game folder, with optional config text, and matching what it prints and the config it
 * writes. Start sends the first commands and keeps input open. Finish sends the rest, closes input
 * so the host's loop ends, and waits for exit, so the output is complete before any assertion.
 * Printed times count 30 frames per second, so 6.03 is the first frame after 6 s. Only
 * Unload_RemovesThePatch loads the plug-in inside the test process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VBloodTracker.Tests
{
    // Each test but the last runs the example host in a new game folder and reads what it prints.
    public class PluginTests
    {
        /// <summary>
        /// Player at the origin and V Blood at (300, 400): 500 m to the northeast, then one second
        /// of frames.
        /// </summary>
        private const string TrackFarNortheast = "player 0 0\ntrack 1 300 400\nrun 1\n";

        private static string NewGameFolder(string config = "")
        {
            string gameDir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(gameDir + "/BepInEx/config");
            // With no config text no file is written, so the plug-in starts from its defaults.
            if (config != "") File.WriteAllText(ConfigPath(gameDir), config);
            return gameDir;
        }

        private static string ConfigPath(string gameDir) => gameDir + "/BepInEx/config/com.zenroVel.VBloodTracker.cfg";

        private static Process Start(string gameDir, string commands, string productName = "VRising")
        {
            Process host = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "example.dll"), gameDir, productName])
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            host.StandardInput.Write(commands);
            return host;
        }

        private static string Finish(Process host, string commands)
        {
            host.StandardInput.Write(commands);
            // Closing input ends the host's ReadLine loop; without it, and with no quit command,
            // ReadToEnd would wait forever.
            host.StandardInput.Close();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return output.TrimEnd();
        }

        private static string Run(string config, string commands) => Finish(Start(NewGameFolder(config), commands), "");

        private static string TrailTimes(string output) =>
            string.Join(" ", Regex.Matches(output, @"(\S+)s trail").Select(m => m.Groups[1].Value));

        [Fact]
        public void Load_OnClient_WritesTheSettingsAndLogs()
        {
            string gameDir = NewGameFolder();
            string output = Finish(Start(gameDir, ""), "");

            Assert.Contains("V Blood Tracker v1.1.0 loaded successfully.", output);
            string config = File.ReadAllText(ConfigPath(gameDir));
            Assert.Equal("[1. General] [2. Blood Trail] [3. Debug]", string.Join(" ", Regex.Matches(config, @"^\[.*\]", RegexOptions.Multiline)));
            // The plug-in binds ten settings across the three sections, each written as a key =
            // value line.
            Assert.Equal(10, Regex.Matches(config, @"^\w+ = ", RegexOptions.Multiline).Count);
        }

        [Fact]
        public void Load_OnServer_SkipsAndRunsNothing()
        {
            string gameDir = NewGameFolder();
            string output = Finish(Start(gameDir, TrackFarNortheast, "VRisingServer"), "");

            // The whole output must be this one log line: the tracking commands spawn no trail and
            // change no line.
            Assert.Equal("[Info   :V Blood Tracker] V Blood Tracker is a client mod, skipping on server.", output);
            Assert.False(File.Exists(ConfigPath(gameDir)));
        }

        [Fact]
        public void HudLine_TakesLiveThenServerThenMenuPosition_AndLeavesTheGameTextWhenUntracked()
        {
            // A live position beats the server one, which beats the menu one. After the far track,
            // track 1 has no coordinates, so server 1 0 -50 gives South, Near (50m) rather than
            // the 250 m menu entry. Track 2 has only its menu entry, West at 150 m, and untrack
            // lets the game text through.
            string output = Run("", "server 1 0 -50\nmenu 1 250 Up\nmenu 2 150 Left\n" + TrackFarNortheast
                + "track 1\nrun 1\ntrack 2\nrun 1\nuntrack\nrun 1\ngametext Far away\nrun 1");

            Assert.Contains("line: Northeast, Very Far Away (500m)", output);
            Assert.Contains("line: South, Near (50m)", output);
            Assert.Contains("line: West, Far Away (150m)", output);
            Assert.EndsWith("line: Far away", output);
        }

        [Theory]
        [InlineData("ShowDirection = false", "line: Very Far Away (500m)")]
        [InlineData("ShowDistanceName = false", "line: Northeast (500m)")]
        [InlineData("ShowDistanceMeters = false", "line: Northeast, Very Far Away")]
        [InlineData("Enabled = false", "line: Far away")]
        public void GeneralSettings_ShapeTheLine(string setting, string lastLine)
        {
            Assert.EndsWith(lastLine, Run($"[1. General]\n{setting}\n", TrackFarNortheast + "gametext Far away\nrun 1"));
        }

        [Fact]
        public void UpdateInterval_SetsHowOftenTheLineIsRecalculated()
        {
            // With a 5 s interval the first line comes at 5.00 s. After the player moves to (0,
            // 100) the offset is (300, 300), about 424 m, which is shown at 10.00 s.
            string output = Run("[1. General]\nUpdateInterval = 5\n", TrackFarNortheast + "run 5\nplayer 0 100\nrun 5");

            Assert.Contains("\n5.00s line: Northeast, Very Far Away (500m)", output);
            Assert.Contains("\n10.00s line: Northeast, Very Far Away (424m)", output);
        }

        [Fact]
        public void GameText_OnTheTrackingLine_IsReplacedAtOnce()
        {
            // gametext prints straight after setting the text, so the tracker's line must already
            // have replaced Far away, still at 1.00 s.
            Assert.EndsWith("1.00s line: Northeast, Very Far Away (500m)", Run("", TrackFarNortheast + "gametext Far away"));
        }

        [Fact]
        public void Unload_RemovesThePatch()
        {
            // The plug-in loads in this process, so the folder and product name are set here as
            // the host's first lines would set them.
            Environment.CurrentDirectory = NewGameFolder();
            Application.productName = "VRising";
            VBloodTrackerPlugin plugin = new VBloodTrackerPlugin();
            plugin.Load();
            Assert.True(Harmony.HasAnyPatches(VBloodTrackerPlugin.PluginGUID));

            plugin.Unload();
            Assert.False(Harmony.HasAnyPatches(VBloodTrackerPlugin.PluginGUID));
        }

        [Fact]
        public void OldSections_AreMovedToTheNumberedSections()
        {
            // Settings under the old unnumbered sections must still take effect: no direction, no
            // trails with TrailInterval Off, and diagnostics logged.
            string gameDir = NewGameFolder("[General]\nShowDirection = false\n[Blood Trail]\nTrailInterval = Off\n[Debug]\nLogDiagnostics = true\n");
            string output = Finish(Start(gameDir, TrackFarNortheast), "run 5");

            Assert.Contains("Moved 3 setting(s) from the old config sections to the new numbered sections.", output);
            Assert.Contains("line: Very Far Away (500m)", output);
            Assert.Contains("[TrailDiag]", output);
            Assert.Equal("", TrailTimes(output));
            Assert.Equal(3, Regex.Matches(File.ReadAllText(ConfigPath(gameDir)), @"^\[", RegexOptions.Multiline).Count);
        }

        [Theory]
        [InlineData("2", 4)]
        [InlineData("Off", 0)]
        [InlineData("Permanent", 19)]
        [InlineData("Vanilla", 3)]
        public void TrailInterval_SetsTheSecondsBetweenTrails(string interval, int trails)
        {
            // The V Blood is 100 m away over 297 frames: interval 2 spawns trails at 2, 4, 6 and 8
            // s, and Vanilla at the buff's 3, 6 and 9 s.
            string output = Run($"[2. Blood Trail]\nTrailInterval = {interval}\n", "player 0 0\ntrack 1 0 100\nrun 9.9");

            Assert.Equal(trails, Regex.Matches(output, "s trail").Count);
        }

        [Theory]
        [InlineData("true", "15", "3.00 6.00 9.00")]
        [InlineData("true", "3", "3.00 6.00 9.00 12.00 15.00")]
        [InlineData("false", "15", "")]
        public void BloodTrailNearVBlood_KeepsTrailsDownToTheMinDistance(string nearVBlood, string minDistance, string trailTimes)
        {
            // Six 3-second runs at 27, 20, 16, 14, 7 and 5 m from the V Blood, all closer than the
            // buff's own 28 m. A 15 m minimum keeps trails only until the player reaches 14 m, and
            // with the setting off none spawn.
            string output = Run($"[2. Blood Trail]\nBloodTrailNearVBlood = {nearVBlood}\nBloodTrailMinDistance = {minDistance}\n",
                "track 1 0 100\nplayer 0 73\nrun 3\nplayer 0 80\nrun 3\nplayer 0 84\nrun 3\nplayer 0 86\nrun 3\nplayer 0 93\nrun 3\nplayer 0 95\nrun 3");

            Assert.Equal(trailTimes, TrailTimes(output));
        }

        [Theory]
        [InlineData("true", "3.00 6.00 9.00")]
        [InlineData("false", "6.03")]
        public void BloodTrailInCombat_KeepsTrailsInFights(string inCombat, string trailTimes)
        {
            // The player is in a fight for the first 6 s. With the setting on, trails keep their 3
            // s beat. With it off, the fight pause holds them until combat ends, so the first
            // comes one frame later at 6.03 s, and 9.03 s would fall one frame past the run's end.
            string output = Run($"[2. Blood Trail]\nBloodTrailInCombat = {inCombat}\n", "player 0 0\ntrack 1 0 100\ncombat on\nrun 6\ncombat off\nrun 3");

            Assert.Equal(trailTimes, TrailTimes(output));
        }

        [Fact]
        public void LogDiagnostics_WritesTrailDiagLines()
        {
            const string commands = "player 0 0\ntrack 1 0 100\nrun 4";
            string output = Run("[3. Debug]\nLogDiagnostics = true\n", commands);

            Assert.Contains("[TrailDiag] Tracking buff trail values: interval 3s, min distance 28m, paused in combat True", output);
            Assert.Contains("[TrailDiag] New trail, distance to V Blood 100m", output);
            Assert.Contains("[TrailDiag] Status: distance 100m", output);
            Assert.DoesNotContain("[TrailDiag]", Run("[3. Debug]\nLogDiagnostics = false\n", commands));
        }

        [Fact]
        public void ConfigReload_AppliesWhileRunning_AndGivesTheBuffItsOwnValuesBack()
        {
            string gameDir = NewGameFolder("[2. Blood Trail]\nTrailInterval = 2\nBloodTrailNearVBlood = true\nBloodTrailInCombat = true\n");
            Process host = Start(gameDir, "track 1 0 100\nplayer 0 80\ncombat on\nrun 2\n");
            // Reads output up to the first trail, so the file is rewritten only once the 2 s
            // settings are in force.
            while (!host.StandardOutput.ReadLine().Contains("trail"))
            {
            }
            File.WriteAllText(ConfigPath(gameDir), "[2. Blood Trail]\nTrailInterval = Vanilla\nBloodTrailNearVBlood = false\nBloodTrailInCombat = false\n");
            // After the reload, 2 to 4 s at 20 m in a fight and 4 to 7 s at 100 m still fighting
            // give nothing. Once combat ends at 7 s, trails come at 7.03 and 10.03, and 13.03
            // falls past the end at 13.00.
            string output = Finish(host, "run 2\nplayer 0 0\nrun 3\ncombat off\nrun 6");

            Assert.Contains("Config file changed, settings reloaded.", output);
            // The trail at 2 s was read above; the game's own 3 s, 28 m and fight pause follow.
            Assert.Equal("7.03 10.03", TrailTimes(output));
        }
    }
}
