// Stand-in for Unity's scenes, ColorUtility and the camera form of GeometryUtility, written from
// what the plug-in calls. A scene is the set of root objects that are not kept with DontDestroyOnLoad.
using System.Globalization;
using System.Linq;

namespace UnityEngine.SceneManagement {
    public struct Scene {
        private readonly string sceneName;
        internal Scene(string name) { sceneName = name; }
        public string name { get { return sceneName; } }
        public bool isLoaded { get { return sceneName != null; } }
        public bool IsValid() { return sceneName != null; }
        public GameObject[] GetRootGameObjects() {
            var self = this;
            return GameObject.all.Where(g => !g.destroyed && g.transform.parent == null && g.scene == self).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.sceneName == b.sceneName; }
        public static bool operator !=(Scene a, Scene b) { return !(a == b); }
        public override bool Equals(object o) { return o is Scene s && s == this; }
        public override int GetHashCode() { return sceneName?.GetHashCode() ?? 0; }
    }

    public static class SceneManager {
        /// <summary>The name of the loaded scene; the host sets it as it loads a scene.</summary>
        public static string activeName = "Loading";
        public static Scene GetActiveScene() { return new Scene(activeName); }
    }
}

namespace UnityEngine {
    public static partial class GeometryUtility {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) {
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
        }
        public static Plane[] CalculateFrustumPlanes(Camera camera) { var planes = new Plane[6]; CalculateFrustumPlanes(camera, planes); return planes; }
    }

    public static class ColorUtility {
        /// <summary>Reads #RGB, #RGBA, #RRGGBB and #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string text, out Color color) {
            color = Color.black;
            if (string.IsNullOrEmpty(text) || text[0] != '#') return false;
            var hex = text.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length != 6 && hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            if (hex.Length == 6) v = v << 8 | 0xff;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}

namespace UnityEngine {
    public static class Resources {
        /// <summary>Every live object of the type, active or not, as Unity's Resources.FindObjectsOfTypeAll gives.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.FindObjects(typeof(T), true).Cast<T>().ToArray(); }
    }
}
