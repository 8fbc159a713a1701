using System;
using System.IO;
using UnityEngine;
using EjectionSeats;
using Xunit;

// The stand-ins hold static state: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EjectionSeats.Tests
{
    // Boots the game stand-in on a fresh game root holding a copy of the repository's GameData (the EjectionSeat part).
    public static class TestGame
    {
        public static string Root;

        public static string Boot()
        {
            Root = Path.Combine(Path.GetTempPath(), "ejs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            var repo = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "EjectionSeats.sln"))) repo = repo.Parent;
            foreach (var f in Directory.GetFiles(Path.Combine(repo.FullName, "GameData"), "*.cfg", SearchOption.AllDirectories))
                Write(Path.GetRelativePath(repo.FullName, f), File.ReadAllText(f));
            KSPHost.Boot(Root, typeof(ModuleEjectionSeat).Assembly);
            Engine.Run(2.1f);   // lets the mod's two-second settings and plume caches expire
            return Root;
        }

        public static void Write(string relativePath, string text)
        {
            var path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // Area of the mesh's triangles whose centroid passes the filter (all of them without one).
        public static float Area(Mesh m, Func<Vector3, bool> where = null)
        {
            var v = m.vertices; var t = m.triangles; float a = 0f;
            for (int i = 0; i + 2 < t.Length; i += 3)
                if (where == null || where((v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) / 3f))
                    a += Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).magnitude * 0.5f;
            return a;
        }

        // The example's craft in the editor, seats installed (crew: two kerbals unless given; an empty list for none).
        public static ModuleEjectionSeat Editor(string[] crew = null)
        {
            KSPHost.LoadEditor(EditorFacility.SPH);
            var m = Craft.Build(crew ?? new[] { "Jebediah Kerman", "Bill Kerman" });
            KSPHost.PressEvent(m, "InstallSeats");
            Engine.Run(0.5f);
            return m;
        }

        // The same craft in flight, 800 m up at 90 m/s.
        public static ModuleEjectionSeat Flight(string[] crew = null)
        {
            var m = Editor(crew);
            KSPHost.LaunchFlight(new Vector3(0f, 800f, 0f), new Vector3(0f, 0f, 90f));
            Engine.Run(0.5f);
            return m;
        }
    }
}
