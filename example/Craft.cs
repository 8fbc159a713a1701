// The example's craft, built the way the game would after the ModuleManager patch: a two-seat cockpit (hull mesh and
// collider, a separate transparent canopy mesh, an interior with two seats, two crew) carrying ModuleEjectionSeat,
// and a fuselage part under it. The tests build the same craft.
using UnityEngine;
using EjectionSeats;

public static class Craft
{
    public static ModuleEjectionSeat Cockpit;
    public static Part Fuselage;

    public static ModuleEjectionSeat Build(params string[] crew)
    {
        var ck = KSPHost.MakePart("exampleCockpit", "Example Cockpit", 1f, 1200f, 2);
        var model = ck.transform.Find("model");
        var hull = Piece(model, "hull", Vector3.zero, new Vector3(1.2f, 1f, 2.4f), "KSP/Bumped Specular");
        hull.AddComponent<BoxCollider>().size = new Vector3(1.2f, 1f, 2.4f);
        Piece(model, "canopy", new Vector3(0f, 0.62f, 0.1f), new Vector3(0.9f, 0.25f, 1.6f), "KSP/Alpha/Translucent Specular");
        KSPHost.AddInterior(ck, "exampleIVA", new Vector3(0f, -0.1f, 0.5f), new Vector3(0f, -0.1f, -0.4f));
        foreach (var name in crew) KSPHost.AddCrew(ck, name);
        Cockpit = KSPHost.AddModule<ModuleEjectionSeat>(ck);
        KSPHost.AddToShip(ck);

        Fuselage = KSPHost.MakePart("exampleFuselage", "Example Fuselage", 0.5f, 300f, 0);
        Piece(Fuselage.transform.Find("model"), "body", Vector3.zero, Vector3.one * 1.2f, "KSP/Diffuse").AddComponent<BoxCollider>().size = Vector3.one * 1.2f;
        Fuselage.transform.position = new Vector3(0f, -1.1f, 0f);
        KSPHost.AddToShip(Fuselage, ck);
        return Cockpit;
    }

    // A box mesh piece with a material of the given shader under parent (the tests make their parts with it too).
    public static GameObject Piece(Transform parent, string name, Vector3 center, Vector3 size, string shader)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = KSPHost.BoxMesh(center, size);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader));
        return go;
    }
}
