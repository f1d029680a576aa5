/*
 * Checks how settings are assembled from SHINEFIX_SETTINGS nodes spread over GameData and from the
 * user's PluginData file: a later node replaces an earlier value, out-of-range numbers are
 * clamped, and the user file wins over both.
 */
using Xunit;

namespace ShineFix.Tests {
    public class SettingsTests {
        [Fact]
        public void LaterNodesOverrideEarlierOnesAndValuesAreClampedThenUserChoicesApply() {
            using (var ksp = new KspFolder()) {
                ksp.Write("GameData/AModA/Settings.cfg", "SHINEFIX_SETTINGS\n{\n    interiorDistance = 500\n    maxInteriorParts = 3 // a comment\n    transparentWindows = true\n}\n");
                ksp.Write("GameData/BModB/More.cfg", "SHINEFIX_SETTINGS { maxInteriorParts = 5\n maxStaticCabinLights = -3 }\n");
                ksp.Write("GameData/000_ShineFixDynamic/PluginData/UserSettings.cfg", "transparency = False\nwindowOpacityPercent = 95\n");

                var settings = Settings.Load();

                // Traced: 500 comes back as 100, -3 as 0, and 95 percent as 80; AModA's 3 is
                // replaced by BModB's 5; the user's transparency = False beats the config's true.
                Assert.Equal(100f, settings.interiorDistance);
                Assert.Equal(5, settings.maxInteriorParts);
                Assert.Equal(0, settings.maxStaticCabinLights);
                Assert.False(settings.transparentWindows);
                Assert.Equal(80, settings.windowOpacityPercent);
            }
        }
    }
}
