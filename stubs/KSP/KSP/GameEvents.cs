// Stand-in for KSP's GameEvents: each event keeps its subscribers and Fire calls them in order;
// a subscriber's exception is logged and the others still run.
// Written from what the plug-in calls (not copied from KSP).
using System;
using System.Collections.Generic;

public class EventVoid {
    public delegate void OnEvent();
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public readonly string name;
    public EventVoid(string name) { this.name = name; }
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire() { foreach (var h in handlers.ToArray()) try { h(); } catch (Exception e) { UnityEngine.Debug.LogException(e); } }
    public int Count { get { return handlers.Count; } }
}

public class EventData<T> {
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public readonly string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire(T data) { foreach (var h in handlers.ToArray()) try { h(data); } catch (Exception e) { UnityEngine.Debug.LogException(e); } }
    public int Count { get { return handlers.Count; } }
}

public class EventData<T1, T2> {
    public delegate void OnEvent(T1 a, T2 b);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public readonly string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire(T1 a, T2 b) { foreach (var h in handlers.ToArray()) try { h(a, b); } catch (Exception e) { UnityEngine.Debug.LogException(e); } }
    public int Count { get { return handlers.Count; } }
}

public static class GameEvents {
    public class HostedFromToAction<A, B> {
        public A host;
        public B from, to;
        public HostedFromToAction(A host, B from, B to) { this.host = host; this.from = from; this.to = to; }
    }
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
    public static EventVoid onGUIApplicationLauncherDestroyed = new EventVoid("onGUIApplicationLauncherDestroyed");
    public static EventData<Vessel> onVesselChange = new EventData<Vessel>("onVesselChange");
    public static EventData<Vessel> onVesselWasModified = new EventData<Vessel>("onVesselWasModified");
    public static EventData<Vessel> onVesselLoaded = new EventData<Vessel>("onVesselLoaded");
    public static EventData<Vessel> onVesselCreate = new EventData<Vessel>("onVesselCreate");
    public static EventData<Vessel> onVesselWillDestroy = new EventData<Vessel>("onVesselWillDestroy");
    public static EventData<Part> onPartDie = new EventData<Part>("onPartDie");
    public static EventData<Part, PartVariant> onVariantApplied = new EventData<Part, PartVariant>("onVariantApplied");
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>("onEditorShipModified");
    public static EventData<Part> onEditorPartPlaced = new EventData<Part>("onEditorPartPlaced");
    public static EventData<HostedFromToAction<ProtoCrewMember, Part>> onCrewTransferred = new EventData<HostedFromToAction<ProtoCrewMember, Part>>("onCrewTransferred");
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute {
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}
