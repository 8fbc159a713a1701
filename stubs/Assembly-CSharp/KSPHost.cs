// Stand-in for KSP (Assembly-CSharp): KSPHost - the game's side for hosts (tests, example); not a KSP type.
//   Boot(gameRoot, params Assembly[] plugins)   Engine.Reset (clears the stand-in's statics too); KSPUtil.ApplicationRootPath =
//       full gameRoot + "/"; plug-ins (the given ones, then every GameData/**/*.dll, reused when an assembly of that name is
//       already loaded) into AssemblyLoader.loadedAssemblies; PART nodes of GameData/**/*.cfg into PartLoader (no MM patching).
//   LoadMainMenu()                      scene MAINMENU; creates each [KSPAddon(MainMenu, once)] class of the plug-ins (once)
//   LoadEditor(facility = VAB)          scene EDITOR; EditorLogic.fetch with an empty ship; EditorDriver.editorFacility
//   MakePart(name, title, mass, cost, crewCapacity)  hand-made part: Part + empty "model" child (put meshes/colliders there)
//   MakePart(AvailablePart)             live copy of a loaded part's prefab
//   AddModule<T>(part[, node]) / AddModule(part, Type, node)   module (Fields/Events/Actions; values from node)
//   AddInterior(part, name, params Vector3[] seats)  interior prefab (PartLoader.GetInternalPart(name), part's INTERNAL config)
//       with seats at part-local points; part.CreateInternalModel() makes the live copy (LaunchFlight does for crewed parts).
//       Interior meshes go under the returned prefab: internal-space point = Quaternion.Inverse(InternalRotation) * part-local
//   AddCrew(part, name)                 crew member (next seat; spawned as an IVA kerbal when the part has a live interior)
//   AddToShip(part, parent = null)      editor ship part (parented under parent; OnStart(Editor); fires onEditorShipModified)
//   SetSymmetry(params Part[])          makes the parts each other's symmetryCounterparts
//   StartModules(part, state)           OnStart on each module
//   PressEvent(module|part, name)       clicks a button shown in this scene; false (not invoked) when hidden or inactive
//   SetField(module, name, value)       tweakable (text or value), fires OnValueModified (also on symmetry counterparts)
//   InvokeAction(module, name, type) / ActionGroup(vessel, group)
//   LaunchFlight(pos, vel, params Part[] parts)  scene FLIGHT; the parts (default the editor ship) become one unpacked,
//       active vessel at pos (root part) moving at vel; interiors created, modules started with OnStart(Flying)
//   SetWarp(index, mode)                TimeWarp rate; Mass(part) / Cost(part): config value plus module modifiers
//   AddModel(url, prefab) / AddAudioClip(url, clip)  GameDatabase entries
//   FailEVASpawn (spawnEVA returns null while set), Messages (screen messages posted), InternalRotation (internal-space
//   frame to part frame), BoxMesh(center, size)
// The world: flat ground at y = 0 (a layer-15 collider), gravity 9.81 down; each physics step a body at the ground is set
// on it and stopped, and its vessel is LANDED; packed vessels go off rails after 10 steps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using KSP.UI.Screens.Flight;

public static class KSPHost
{
    public static bool FailEVASpawn;
    public static readonly List<string> Messages = new List<string>();
    public static readonly Quaternion InternalRotation = Quaternion.Euler(90f, 180f, 0f);
    static readonly List<GameObject> sceneObjects = new List<GameObject>();
    static readonly HashSet<Type> addonsMade = new HashSet<Type>();

    static KSPHost()
    {
        Engine.Resetting += Clear;
        Engine.FixedStepped += KSPWorld.Step;
    }
    internal static void Hook() { }

    static void Clear()
    {
        FailEVASpawn = false; Messages.Clear(); sceneObjects.Clear(); addonsMade.Clear();
        FlightGlobals.Clear(); FlightEVA.Clear();
        HighLogic.LoadedScene = GameScenes.LOADING; HighLogic.CurrentGame = new Game();
        KSPUtil.ApplicationRootPath = "";
        TimeWarp.WarpMode = TimeWarp.Modes.HIGH; TimeWarp.CurrentRateIndex = 0;
        GameSettings.SHIP_VOLUME = 1f;
        CameraManager.Instance = null; FlightCamera.fetch = null; EditorLogic.fetch = null; KerbalPortraitGallery.Instance = null;
        EditorDriver.editorFacility = EditorFacility.None;
        GameEvents.onEditorShipModified = new EventData<ShipConstruct>("onEditorShipModified");
        EffectBehaviour.emitters.Clear();
        KSPWorld.lastId = 0;
        PartLoader.parts.Clear(); PartLoader.internals.Clear();
        GameDatabase.Instance.models.Clear(); GameDatabase.Instance.clips.Clear();
        AssemblyLoader.loadedAssemblies.Clear();
    }

    // ---- loading
    public static void Boot(string gameRoot, params Assembly[] plugins)
    {
        Engine.Reset();
        string root = Path.GetFullPath(gameRoot).TrimEnd('/', '\\') + "/";
        KSPUtil.ApplicationRootPath = root;
        foreach (var a in plugins ?? new Assembly[0]) AddAssembly(a);
        string gd = root + "GameData";
        if (!Directory.Exists(gd)) return;
        var dlls = Directory.GetFiles(gd, "*.dll", SearchOption.AllDirectories);
        Array.Sort(dlls, StringComparer.Ordinal);
        foreach (var path in dlls)
        {
            try { AddAssembly(LoadDll(path)); }
            catch (Exception e) { Debug.LogError("[AssemblyLoader] " + path + ": " + e.Message); }
        }
        var cfgs = Directory.GetFiles(gd, "*.cfg", SearchOption.AllDirectories);
        Array.Sort(cfgs, StringComparer.Ordinal);
        foreach (var path in cfgs)
        {
            var file = ConfigNode.Load(path);
            if (file != null) foreach (var n in file.GetNodes("PART")) PartLoader.Load(n);
        }
    }

    static Assembly LoadDll(string path)
    {
        string name = AssemblyName.GetAssemblyName(path).Name;
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) if (a.GetName().Name == name) return a;
        try { return Assembly.Load(new AssemblyName(name)); }
        catch (Exception) { return Assembly.LoadFrom(path); }
    }

    static void AddAssembly(Assembly a)
    {
        string name = a.GetName().Name;
        if (AssemblyLoader.loadedAssemblies.Exists(l => l.name == name)) return;
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly { name = name, assembly = a });
    }

    static IEnumerable<Type> Types(Assembly a)
    {
        try { return a.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
    }

    // A PartModule class by its name (any namespace) in the plug-ins or the game.
    internal static Type ModuleType(string name)
    {
        var asms = new List<Assembly> { typeof(PartModule).Assembly };
        foreach (var l in AssemblyLoader.loadedAssemblies) asms.Add(l.assembly);
        foreach (var a in asms) foreach (var t in Types(a))
            if (t.Name == name && typeof(PartModule).IsAssignableFrom(t) && !t.IsAbstract) return t;
        return null;
    }

    public static void AddModel(string url, GameObject prefab) { prefab.SetActive(false); GameDatabase.Instance.models[url] = prefab; }
    public static void AddAudioClip(string url, AudioClip clip) => GameDatabase.Instance.clips[url] = clip;

    // ---- scenes
    static void Scene(GameScenes s)
    {
        foreach (var g in sceneObjects) if (g && !Engine.KeptOnLoad(g)) UnityEngine.Object.DestroyImmediate(g);
        sceneObjects.Clear();
        FlightGlobals.ready = false;
        HighLogic.LoadedScene = s;
    }
    static T Single<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        sceneObjects.Add(go);
        return go.AddComponent<T>();
    }

    public static void LoadMainMenu()
    {
        Scene(GameScenes.MAINMENU);
        foreach (var l in AssemblyLoader.loadedAssemblies)
            foreach (var t in Types(l.assembly))
            {
                var a = t.GetCustomAttribute<KSPAddon>();
                if (a == null || a.startup != KSPAddon.Startup.MainMenu || !typeof(MonoBehaviour).IsAssignableFrom(t) || t.IsAbstract) continue;
                if (a.once && !addonsMade.Add(t)) continue;
                var go = new GameObject(t.Name);
                sceneObjects.Add(go);
                go.AddComponent(t);
            }
    }

    public static void LoadEditor(EditorFacility facility = EditorFacility.VAB)
    {
        Scene(GameScenes.EDITOR);
        EditorDriver.editorFacility = facility;
        EditorLogic.fetch = Single<EditorLogic>("EditorLogic");
    }

    static void EnterFlight()
    {
        Scene(GameScenes.FLIGHT);
        var body = Single<CelestialBody>("Kerbin");
        var ground = new GameObject("ground") { layer = 15 };
        ground.transform.SetParent(body.transform, false);
        var box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -50f, 0f); box.size = new Vector3(400000f, 100f, 400000f);
        FlightGlobals.body = body;
        FlightGlobals.ready = true;
        FlightEVA.fetch = Single<FlightEVA>("FlightEVA");
        FlightCamera.fetch = Single<FlightCamera>("FlightCamera");
        Camera.main = FlightCamera.fetch.mainCamera = FlightCamera.fetch.gameObject.AddComponent<Camera>();
        CameraManager.Instance = Single<CameraManager>("CameraManager");
        KerbalPortraitGallery.Instance = Single<KerbalPortraitGallery>("KerbalPortraitGallery");
    }

    // ---- parts
    public static Part MakePart(string name, string title = null, float mass = 0.1f, float cost = 100f, int crewCapacity = 0)
    {
        var cfg = new ConfigNode("PART");
        cfg.AddValue("name", name);
        cfg.AddValue("title", title ?? name);
        var p = new GameObject(name).AddComponent<Part>();
        p.partInfo = new AvailablePart { name = name, title = title ?? name, cost = cost, partConfig = cfg };
        p.mass = mass;
        p.CrewCapacity = crewCapacity;
        new GameObject("model").transform.SetParent(p.transform, false);
        return p;
    }

    public static Part MakePart(AvailablePart ap)
    {
        var go = UnityEngine.Object.Instantiate(ap.partPrefab.gameObject, null);
        go.name = ap.name;
        go.SetActive(true);
        return go.GetComponent<Part>();
    }

    public static T AddModule<T>(Part part, ConfigNode node = null) where T : PartModule => (T)AddModule(part, typeof(T), node);
    public static PartModule AddModule(Part part, Type type, ConfigNode node)
    {
        var m = (PartModule)part.gameObject.AddComponent(type);
        m.part = part;
        part.Modules.Add(m);
        m.Load(node);
        return m;
    }

    public static InternalModel AddInterior(Part part, string name, params Vector3[] seats)
    {
        var go = new GameObject(name) { layer = 20 };
        go.SetActive(false);
        var im = go.AddComponent<InternalModel>();
        var cfg = new ConfigNode("INTERNAL");
        cfg.AddValue("name", name);
        var inv = Quaternion.Inverse(InternalRotation);
        for (int i = 0; i < seats.Length; i++)
        {
            var t = new GameObject("seat" + (i + 1)) { layer = 20 }.transform;
            t.SetParent(go.transform, false);
            t.localPosition = inv * seats[i];
            t.localRotation = inv;
            im.seats.Add(new InternalSeat { seatTransformName = t.name, seatTransform = t, internalModel = im });
            var mn = cfg.AddNode("MODULE");
            mn.AddValue("name", "InternalSeat");
            mn.AddValue("seatTransformName", t.name);
        }
        PartLoader.internals[name] = im;
        part.partInfo.internalConfig = cfg;
        return im;
    }

    public static ProtoCrewMember AddCrew(Part part, string name)
    {
        var c = new ProtoCrewMember(name) { seatIdx = part.protoModuleCrew.Count };
        part.protoModuleCrew.Add(c);
        if (part.internalModel) Seat(part, c);
        return c;
    }

    // Puts the crew member in their seat (seatIdx, else the first free one) of the part's live interior and spawns them.
    internal static void Seat(Part part, ProtoCrewMember c)
    {
        var seats = part.internalModel.seats;
        int i = c.seatIdx >= 0 && c.seatIdx < seats.Count && seats[c.seatIdx].crew == null ? c.seatIdx : seats.FindIndex(s => s.crew == null);
        if (i < 0) return;
        c.seatIdx = i;
        seats[i].crew = c;
        seats[i].SpawnCrew();
    }

    public static void AddToShip(Part part, Part parent = null)
    {
        var ship = EditorLogic.fetch.ship;
        if (parent)
        {
            part.parent = parent;
            part.transform.SetParent(parent.transform, true);
        }
        ship.parts.Add(part);
        StartModules(part, PartModule.StartState.Editor);
        GameEvents.onEditorShipModified.Fire(ship);
    }

    public static void SetSymmetry(params Part[] parts)
    {
        foreach (var p in parts) p.symmetryCounterparts = new List<Part>(Array.FindAll(parts, q => q != p));
    }

    public static void StartModules(Part part, PartModule.StartState state)
    {
        foreach (var m in part.Modules.ToArray())
            if (m) try { m.OnStart(state); } catch (Exception e) { Debug.LogError("[Part] " + m.GetType().Name + ".OnStart: " + e); }
    }

    public static float Mass(Part p)
    {
        float m = p.mass;
        foreach (var x in p.Modules) if (x is IPartMassModifier mm) m += mm.GetModuleMass(p.mass, ModifierStagingSituation.CURRENT);
        return m;
    }
    public static float Cost(Part p)
    {
        float c = p.partInfo != null ? p.partInfo.cost : 0f, c0 = c;
        foreach (var x in p.Modules) if (x is IPartCostModifier cm) c += cm.GetModuleCost(c0, ModifierStagingSituation.CURRENT);
        return c;
    }

    // ---- buttons, tweakables, actions
    public static bool PressEvent(PartModule module, string name) => Press(module.Events[name], name);
    public static bool PressEvent(Part part, string name)
    {
        var e = part.Events[name];
        foreach (var m in part.Modules) if (e == null && m) e = m.Events[name];
        return Press(e, name);
    }
    static bool Press(BaseEvent e, string name)
    {
        if (e == null) throw new ArgumentException("no event " + name);
        bool shown = e.active && (HighLogic.LoadedSceneIsEditor ? e.guiActiveEditor : !HighLogic.LoadedSceneIsFlight || e.guiActive);
        if (shown) e.Invoke();
        return shown;
    }

    public static void SetField(PartModule module, string name, object value)
    {
        var f = module.Fields[name] ?? throw new ArgumentException("no field " + name);
        f.SetValue(value);
        object v = f.GetValue();
        f.OnValueModified?.Invoke(v);
        bool ed = HighLogic.LoadedSceneIsEditor;
        var c = ed ? f.uiControlEditor : f.uiControlFlight;
        if (c == null || (c.affectSymCounterparts & (ed ? UI_Scene.Editor : UI_Scene.Flight)) == 0 || !module.part) return;
        foreach (var p in module.part.symmetryCounterparts)
        {
            var m = p ? p.Modules.Find(x => x && x.GetType() == module.GetType()) : null;
            if (!m) continue;
            var g = m.Fields[name];
            g.SetValue(v);
            g.OnValueModified?.Invoke(v);
        }
    }

    public static void InvokeAction(PartModule module, string name, KSPActionType type = KSPActionType.Activate)
    {
        var a = module.Actions[name] ?? throw new ArgumentException("no action " + name);
        a.Invoke(new KSPActionParam(a.actionGroup, type));
    }

    // Fires the group on every active action of the vessel's modules, as the game's action-group key does.
    public static void ActionGroup(Vessel vessel, KSPActionGroup group)
    {
        foreach (var p in vessel.parts.ToArray())
            if (p) foreach (var m in p.Modules.ToArray())
                if (m) foreach (var a in m.Actions.ToArray())
                    if ((a.actionGroup & group) != 0 && a.active) a.Invoke(new KSPActionParam(group, KSPActionType.Activate));
    }

    // ---- flight
    public static Vessel LaunchFlight(Vector3 position, Vector3 velocity, params Part[] parts)
    {
        var list = parts != null && parts.Length > 0 ? new List<Part>(parts)
                 : EditorLogic.fetch ? new List<Part>(EditorLogic.fetch.ship.parts) : new List<Part>();
        if (list.Count == 0) throw new InvalidOperationException("no parts to launch");
        bool plane = EditorDriver.editorFacility == EditorFacility.SPH;
        EnterFlight();
        var root = list.Find(p => !p.parent || !list.Contains(p.parent)) ?? list[0];
        foreach (var p in list) if (p != root && !p.transform.parent) p.transform.SetParent(root.transform, true);
        root.transform.position = position;
        var v = MakeVessel(root, list, root.partInfo != null ? root.partInfo.title : root.name, plane ? VesselType.Plane : VesselType.Ship, velocity);
        v.GoOffRails();
        FlightGlobals.ForceSetActiveVessel(v);
        foreach (var p in list) if (p.protoModuleCrew.Count > 0) p.CreateInternalModel();
        foreach (var p in list) StartModules(p, PartModule.StartState.Flying);
        return v;
    }

    // A loaded, packed vessel on the root part's GameObject (flight ids given where missing).
    internal static Vessel MakeVessel(Part root, List<Part> parts, string name, VesselType type, Vector3 velocity)
    {
        var v = root.gameObject.AddComponent<Vessel>();
        v.rootPart = root; v.parts = parts; v.vesselName = name; v.vesselType = type;
        v.loaded = v.packed = true; v.railVel = velocity;
        foreach (var p in parts)
        {
            p.vessel = v; p.packed = true;
            if (p.flightID == 0) p.flightID = KSPWorld.NextId();
            if (p.persistentId == 0) p.persistentId = p.flightID;
        }
        FlightGlobals.VesselsLoaded.Add(v);
        return v;
    }

    public static void SetWarp(int rateIndex, TimeWarp.Modes mode = TimeWarp.Modes.HIGH)
    {
        TimeWarp.WarpMode = mode;
        TimeWarp.SetRate(rateIndex, true, false);
    }

    // ---- helpers
    internal static Transform FindDeep(Transform t, string name)
    {
        if (t == null) return null;
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++) { var f = FindDeep(t.GetChild(i), name); if (f != null) return f; }
        return null;
    }

    // A box mesh (24 vertices with normals and UVs, outward-facing triangles).
    public static Mesh BoxMesh(Vector3 center, Vector3 size)
    {
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
        var h = size * 0.5f;
        Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, -Vector3.forward };
        foreach (var f in n)
        {
            var a = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
            var b = Vector3.Cross(f, a);
            int i = v.Count;
            foreach (var s in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
            {
                v.Add(center + Vector3.Scale(f + a * s.x + b * s.y, h));
                uv.Add(new Vector2((s.x + 1) / 2, (s.y + 1) / 2));
            }
            bool outward = Vector3.Dot(Vector3.Cross(v[i + 1] - v[i], v[i + 2] - v[i]), f) > 0;
            tri.AddRange(outward ? new[] { i, i + 1, i + 2, i, i + 2, i + 3 } : new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }
        var m = new Mesh { name = "box" };
        m.SetVertices(v);
        m.SetUVs(0, uv);
        m.triangles = tri.ToArray();
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
