/*
 * Drives the mod's settings window and its save path through a simulated game. Each test opens the
 * window with the single launcher button, waits a frame so the GUI host records what was drawn,
 * then checks what was drawn, the shader globals, and the files on disk. The last class tests the
 * two-file commit on its own: a master Settings.cfg plus a user file that is staged through a
 * temporary file, with no game involved.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShineFix.Tests {
    public class MenuTests {
        /// <summary>
        /// Single throws unless exactly one launcher button exists, so these tests also require the
        /// mod to register one button and no more.
        /// </summary>
        private static KSP.UI.Screens.ApplicationLauncherButton Button() { return KSP.UI.Screens.ApplicationLauncher.Instance.buttons.Single(); }
        /// <summary>
        /// GUIHost.shown holds the controls drawn in the last GUI pass, so this helper only sees
        /// what was drawn after a frame has run.
        /// </summary>
        private static bool Shown(string kind, string text) { return GUIHost.shown.Any(c => c.kind == kind && c.text == text); }

        [Fact]
        public void MenuChangesTheRunningPluginAndSavesChoicesThatANewStartReadsBack() {
            using (var game = new Game("zzz_Deferred")) {
                var settingsPath = game.Folder.PathOf("GameData/000_ShineFixDynamic/Settings.cfg");
                // The comment line, CRLF endings, trailing space after true and the extra key are
                // all there so the final assertion can prove the rewrite keeps every byte except
                // the changed value.
                File.WriteAllText(settingsPath, "// kept\r\nSHINEFIX_SETTINGS\r\n{\r\n\tenabled = true \r\n\r\n\tinteriorDistance = 30\r\n}\r\n");
                var pod = HullAndWindowTests.FlyPod(game);
                var host = game.Host;
                Assert.NotNull(HullAndWindowTests.Overlay(pod));

                Button().Click();
                host.Frames(1);
                foreach (var toggle in new[] { "Enable ShineFix (restart required)", "Enable body reflections", "Enable window transparency", "Mirror visible portrait animations", "Enable first-person EVA controls" })
                    Assert.True(Shown("Toggle", toggle), toggle);
                Assert.True(Shown("Slider", "Window opacity"));
                Assert.True(Shown("Slider", "Emission strength"));

                // Expected mapping: 50 percent opacity gives an adjustment of 1 - 50/80 = 0.375,
                // and 70 percent emission gives 0.7.
                GUIHost.Slide("Window opacity", 50);
                GUIHost.Slide("Emission strength", 70);
                host.Frames(1);
                Assert.Equal(1f - 50f / 80f, Shader.GetGlobalFloat("_ShineFixTextureWindowOpacityAdjustment"), 4);
                Assert.Equal(0.7f, Shader.GetGlobalFloat("_ShineFixEmissionStrength"), 4);
                // The user file does not exist straight after the change. It does exist after half
                // a second of simulated time, so the test expects the save to be delayed.
                Assert.False(File.Exists(UserSwitches.PathName));
                host.Run(0.5f);
                Assert.Contains("windowOpacityPercent = 50", File.ReadAllText(UserSwitches.PathName));

                // Thirty frames are allowed before the overlay is expected to be gone from the
                // pod.
                GUIHost.Press("Enable window transparency");
                host.Frames(30);
                Assert.False(Runtime.Options.transparentWindows);
                Assert.Null(HullAndWindowTests.Overlay(pod));
                // The restart label is only checked after two separate single frames.
                GUIHost.Press("Enable ShineFix (restart required)");
                host.Frames(1);
                host.Frames(1);
                Assert.True(Shown("Label", "Restart KSP to apply the main switch."));
                Button().Click();

                // The file is read right after the second click, with no frames run in between, so
                // the pending choices are expected to be on disk by then.
                var user = File.ReadAllText(UserSwitches.PathName);
                Assert.Contains("transparency = False", user);
                Assert.Contains("emissionPercent = 70", user);
                // Only enabled changes from true to false. Comment, whitespace and
                // interiorDistance are expected to survive byte for byte.
                Assert.Equal("// kept\r\nSHINEFIX_SETTINGS\r\n{\r\n\tenabled = false \r\n\r\n\tinteriorDistance = 30\r\n}\r\n", File.ReadAllText(settingsPath));

                // A fresh Load must merge the master file's enabled flag with the user file's
                // choices.
                var again = Settings.Load();
                Assert.False(again.enabled);
                Assert.False(again.transparentWindows);
                Assert.Equal(50, again.windowOpacityPercent);
                Assert.Equal(70, again.emissionPercent);
            }
        }

        [Fact]
        public void AFailedSaveShowsTheErrorAndWritesNoHalfFile() {
            using (var game = new Game("zzz_Deferred")) {
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                host.Frames(2);
                // Deleting the master file mid-session makes the next save fail.
                File.Delete(game.Folder.PathOf("GameData/000_ShineFixDynamic/Settings.cfg"));
                Button().Click();
                GUIHost.Press("Enable body reflections");
                host.Frames(2);
                Assert.True(game.Logged("Could not save settings"));
                Assert.Contains(GUIHost.shown, c => c.kind == "Label" && c.text.StartsWith("Could not save settings"));
                // After the failure, neither the user file nor any .tmp staging file may remain
                // anywhere under GameData.
                Assert.False(File.Exists(UserSwitches.PathName));
                Assert.Empty(Directory.GetFiles(game.Folder.PathOf("GameData"), "*.tmp", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void WithThePluginDisabledByAGateOnlyTheMainSwitchIsUsable() {
            using (var game = new Game()) {
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                host.Frames(1);
                Assert.False(Runtime.IsEnabled);
                Button().Click();
                host.Frames(1);
                var toggles = GUIHost.shown.Where(c => c.kind == "Toggle" || c.kind == "Slider").ToList();
                // Every control is still drawn, but only the main switch is enabled.
                Assert.Equal(new[] { "Enable ShineFix (restart required)" }, toggles.Where(c => c.enabled).Select(c => c.text));
                Assert.True(toggles.Count > 1);
            }
        }
    }

    public class SettingsFileCommitTests {
        [Fact]
        public void MasterIsRestoredWhenTheUserStepFailsAndNoStagingFileIsLeft() {
            var folder = Path.Combine(Path.GetTempPath(), "shinefix-commit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try {
                var master = Path.Combine(folder, "Settings.cfg");
                var user = Path.Combine(folder, "PluginData/UserSettings.cfg");
                File.WriteAllText(master, "old");
                // A writer that creates no staging file must make Save throw an IOException and
                // leave the master untouched.
                Assert.Throws<IOException>(() => SettingsFileCommit.Save(master, new byte[] { (byte)'n' }, user, temporary => { }));
                Assert.Equal("old", File.ReadAllText(master));
                // A directory sitting at the user path blocks the final step. The master must then
                // be rolled back to "old", with no staging files left.
                Directory.CreateDirectory(user);
                Assert.ThrowsAny<Exception>(() => SettingsFileCommit.Save(master, new byte[] { (byte)'n' }, user, temporary => File.WriteAllText(temporary, "user")));
                Assert.Equal("old", File.ReadAllText(master));
                Assert.Empty(Directory.GetFiles(folder, "*.tmp", SearchOption.AllDirectories));

                // Once the blocking directory is removed, the same call commits both files.
                Directory.Delete(user);
                SettingsFileCommit.Save(master, new byte[] { (byte)'n' }, user, temporary => File.WriteAllText(temporary, "user"));
                Assert.Equal("n", File.ReadAllText(master));
                Assert.Equal("user", File.ReadAllText(user));
                Assert.Empty(Directory.GetFiles(folder, "*.tmp", SearchOption.AllDirectories));
            } finally {
                Directory.Delete(folder, true);
            }
        }
    }
}
