// Stand-in for KSP's scene state, cameras, settings, input locks and the toolbar, written from what
// the plug-in calls (not copied from KSP). The host sets the scene and the cameras as KSP would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM, MISSIONBUILDER }

public static class HighLogic {
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static GUISkin Skin = new GUISkin();
}

public static class FlightDriver {
    public static bool Pause;
}

public class FlightCamera : MonoBehaviour {
    public static FlightCamera fetch;
    public Camera mainCamera;
    public Transform Target;
    private void Awake() { fetch = this; if (mainCamera == null) mainCamera = GetComponent<Camera>(); }
}

public class InternalCamera : MonoBehaviour {
    public static InternalCamera Instance;
    public float maxRot = 80f, maxPitch = 80f, minPitch = -80f;
    private float currentRot, currentPitch;
    private void Awake() { Instance = this; }
    public float sensitivity = 5f;
    /// <summary>Turns the view by a mouse movement, within the yaw and pitch limits.</summary>
    public void MouseLook(float dx, float dy) {
        currentRot = Mathf.Clamp(currentRot + dx * sensitivity, -maxRot, maxRot);
        currentPitch = Mathf.Clamp(currentPitch + dy * sensitivity, minPitch, maxPitch);
        UpdateState();
    }
    /// <summary>Turns the camera to its current yaw and pitch.</summary>
    public void UpdateState() { transform.localRotation = Quaternion.AngleAxis(currentRot, Vector3.up) * Quaternion.AngleAxis(-currentPitch, Vector3.right); }
}

public class CameraManager : MonoBehaviour {
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance;
    public CameraMode currentCameraMode = CameraMode.Flight;
    private void Awake() { Instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetCameraIVA() { currentCameraMode = CameraMode.IVA; return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCameraInternal(InternalModel model, Transform target) { currentCameraMode = CameraMode.Internal; }
    public void SetCameraFlight() { currentCameraMode = CameraMode.Flight; }
}

public class EditorLogic : MonoBehaviour {
    public static EditorLogic fetch;
    public static Part RootPart { get { return fetch == null ? null : fetch.ship.parts.FirstOrDefault(); } }
    public static Part SelectedPart;
    public ShipConstruct ship = new ShipConstruct();
    public Camera editorCamera;
    private void Awake() { fetch = this; }
    /// <summary>Ghosts a part being picked up (reset false) or shows it again (reset true).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void highlightSelected(Part part, bool reset) { }
}

public static class CameraMouseLook {
    public static bool MouseLocked { get; private set; }
    public static void SetMouseLook(bool locked) { MouseLocked = locked; }
}

[Flags]
public enum ControlTypes : ulong { None = 0, PITCH = 1, ROLL = 2, YAW = 4, THROTTLE = 8, EVA_INPUT = 1UL << 40, ALL_SHIP_CONTROLS = 0xFFFF }

public static class InputLockManager {
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string id) { lockStack[id] = locks; return locks; }
    public static void RemoveControlLock(string id) { lockStack.Remove(id); }
    public static bool IsLocked(ControlTypes locks) { return lockStack.Values.Any(l => (l & locks) != 0); }
}

public class KeyBinding {
    public KeyCode primary;
    public KeyBinding(KeyCode key) { primary = key; }
    /// <summary>
    /// ignoreInputLock is ignored: the key is read straight from Input, so no lock in
    /// InputLockManager blocks it as an input lock can in KSP.
    /// </summary>
    public bool GetKey(bool ignoreInputLock = false) { return Input.GetKey(primary); }
    public bool GetKeyDown(bool ignoreInputLock = false) { return Input.GetKeyDown(primary); }
}

public static class GameSettings {
    public static bool EVA_ROTATE_ON_MOVE = true, EVA_SHOW_PORTRAIT = true;
    public static KeyBinding EVA_forward = new KeyBinding(KeyCode.W), EVA_back = new KeyBinding(KeyCode.S), EVA_left = new KeyBinding(KeyCode.A), EVA_right = new KeyBinding(KeyCode.D);
    public static KeyBinding EVA_Pack_forward = new KeyBinding(KeyCode.W), EVA_Pack_back = new KeyBinding(KeyCode.S), EVA_Pack_left = new KeyBinding(KeyCode.A), EVA_Pack_right = new KeyBinding(KeyCode.D), EVA_Pack_up = new KeyBinding(KeyCode.LeftShift), EVA_Pack_down = new KeyBinding(KeyCode.LeftControl);
    public static KeyBinding EVA_ToggleMovementMode = new KeyBinding(KeyCode.CapsLock), ROLL_LEFT = new KeyBinding(KeyCode.Q), ROLL_RIGHT = new KeyBinding(KeyCode.E);
}

namespace KSP.UI.Screens {
    public class ApplicationLauncherButton {
        internal Callback onTrue, onFalse;
        public Texture icon;
        public bool toggled;
        /// <summary>Clicks the button as the player would: the first click opens, the next closes.</summary>
        public void Click() { toggled = !toggled; (toggled ? onTrue : onFalse)?.Invoke(); }
    }
    public delegate void Callback();
    public class ApplicationLauncher : MonoBehaviour {
        [Flags] public enum AppScenes { NEVER = 0, ALWAYS = -1, FLIGHT = 2, SPACECENTER = 4, VAB = 8, SPH = 16, MAPVIEW = 32, TRACKSTATION = 64 }
        public static ApplicationLauncher Instance;
        public static bool Ready { get { return Instance != null; } }
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();
        private void Awake() { Instance = this; }
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture) {
            var button = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, icon = texture };
            buttons.Add(button);
            return button;
        }
        public void RemoveModApplication(ApplicationLauncherButton button) { buttons.Remove(button); }
    }
}

namespace Expansions.Serenity {
    /// <summary>The robotics expansion's namespace; nothing of it is called.</summary>
    public class BaseServo : PartModule { }
}

namespace Expansions.Missions {
    /// <summary>The missions expansion's namespace; nothing of it is called.</summary>
    public class MissionSystem { }
}
