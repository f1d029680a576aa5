using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ShineFix.Tests {
    /// <summary>
    /// A KSP folder of the test's own in a temporary directory: the shipped
    /// GameData/000_ShineFixDynamic plus the named stand-in folders of stubs/GameData, with
    /// KSPUtil.ApplicationRootPath pointed at it and the plug-in's process-wide caches cleared.
    /// </summary>
    sealed class KspFolder : IDisposable {
        internal static readonly string Repository = Example.Program.FindRepository();
        internal readonly string Root;

        internal KspFolder(params string[] standIns) {
            Root = Path.Combine(Path.GetTempPath(), "shinefix-test-" + Guid.NewGuid().ToString("N"));
            Example.Program.Copy(Path.Combine(Repository, "GameData/000_ShineFixDynamic"), Path.Combine(Root, "GameData/000_ShineFixDynamic"));
            foreach (var name in standIns)
                Example.Program.Copy(Path.Combine(Repository, "stubs/GameData", name), Path.Combine(Root, "GameData", name));
            KSPUtil.ApplicationRootPath = Root;
            ForgetInstalledMods();
            GameDatabase.Instance.Reload();
        }

        internal string PathOf(string relative) { return Path.Combine(Root, relative); }

        internal void Write(string relative, string text) {
            var path = PathOf(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            GameDatabase.Instance.Reload();
        }

        /// <summary>Settings.Needs caches each mod's presence, and the first-person API and the fairing fade their lookups, for the life of the process, as KSP never changes GameData while it runs.</summary>
        internal static void ForgetInstalledMods() {
            var settings = typeof(Runtime).Assembly.GetType("ShineFix.Settings");
            var flags = BindingFlags.Static | BindingFlags.NonPublic;
            ((System.Collections.IDictionary)settings.GetField("installedMods", flags).GetValue(null)).Clear();
            settings.GetField("integrationFiles", flags).SetValue(null, null);
            typeof(Runtime).Assembly.GetType("ShineFix.ThroughTheEyesControlApi").GetField("attempted", flags).SetValue(null, false);
            typeof(FairingEditorFade).GetField("lookedUpMetallicFade", flags).SetValue(null, false);
        }

        public void Dispose() {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
