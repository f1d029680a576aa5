using System;
using System.Linq;
using ShineFix.Example;

namespace ShineFix.Tests {
    /// <summary>A KSP folder of the test's own with the example's host running the plug-in in it.</summary>
    sealed class Game : IDisposable {
        internal readonly KspFolder Folder;
        internal Host Host { get; private set; }

        internal Game(params string[] standIns) { Folder = new KspFolder(standIns); }

        /// <summary>Starts the host on the folder as it now stands (call after writing the test's files).</summary>
        internal Host Start() {
            Host = new Host(Folder.Root, typeof(Runtime).Assembly, typeof(ShineFixFreeIva.Bridge).Assembly);
            return Host;
        }

        internal bool Logged(string text) { return Host.Log.Any(line => line.Contains(text)); }

        public void Dispose() {
            Host?.Dispose();
            Folder.Dispose();
        }
    }
}
