// Stand-in for KSP (Assembly-CSharp): GameDatabase, PartLoader and AssemblyLoader - what the host loaded (nothing else is there).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    internal readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
    internal readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

    public bool ExistsModel(string url) { GameObject g; return url != null && models.TryGetValue(url, out g) && g; }
    // A fresh, inactive copy of the model.
    public GameObject GetModel(string url) => ExistsModel(url) ? UnityEngine.Object.Instantiate(models[url], null) : null;
    public bool ExistsAudioClip(string url) { AudioClip c; return url != null && clips.TryGetValue(url, out c) && c; }
    public AudioClip GetAudioClip(string url) => ExistsAudioClip(url) ? clips[url] : null;
}

public class PartLoader
{
    internal static readonly List<AvailablePart> parts = new List<AvailablePart>();
    internal static readonly Dictionary<string, InternalModel> internals = new Dictionary<string, InternalModel>();
    public static AvailablePart getPartInfoByName(string partname) => parts.Find(p => p.name == partname);
    public static InternalModel GetInternalPart(string internalName)
    { InternalModel m; return internalName != null && internals.TryGetValue(internalName, out m) && m ? m : null; }

    // A PART node: an AvailablePart whose prefab (inactive) has a "model" child with a unit box collider as placeholder
    // art, and the modules its MODULE nodes name (by class name in the loaded assemblies) with the node's values.
    internal static void Load(ConfigNode node)
    {
        string name = node.GetValue("name");
        if (string.IsNullOrEmpty(name)) return;
        name = name.Replace('_', '.');
        var ap = new AvailablePart { name = name, title = node.GetValue("title") ?? name, cost = F(node, "cost", 0f), partConfig = node, internalConfig = node.GetNode("INTERNAL") };
        var go = new GameObject(name);
        go.SetActive(false);
        var p = go.AddComponent<Part>();
        p.partInfo = ap;
        p.mass = F(node, "mass", 0f);
        p.crashTolerance = F(node, "crashTolerance", 9f);
        p.CrewCapacity = (int)F(node, "CrewCapacity", 0f);
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        // Placeholder art only: this stub gives each part a single box collider under a "model"
        // child, whereas KSP builds the part's model from the mesh or MODEL nodes its config
        // names.
        model.AddComponent<BoxCollider>();
        foreach (var mn in node.GetNodes("MODULE"))
        {
            var t = KSPHost.ModuleType(mn.GetValue("name"));
            if (t == null) { Debug.LogWarning("[PartLoader] " + name + ": no PartModule class '" + mn.GetValue("name") + "'"); continue; }
            KSPHost.AddModule(p, t, mn);
        }
        ap.partPrefab = p;
        parts.RemoveAll(a => a.name == name);
        parts.Add(ap);
    }

    static float F(ConfigNode n, string key, float def)
    { float f; return float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : def; }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public string name;
        public Assembly assembly;
    }
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}
