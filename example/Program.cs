// The example: does the game's part through the stand-ins (main menu, editor, flight); the mod's own log is the output.
//   dotnet run --project example -- [game root]     (default: the repository root, whose GameData/ is read)
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using EjectionSeats;

static class Program
{
    static void Main(string[] args)
    {
        // The game root is the first argument when one is given; otherwise it is the folder found
        // by walking up to the solution file.
        string root = args.Length > 0 ? args[0] : FindRepositoryRoot();
        KSPHost.Boot(root, typeof(ModuleEjectionSeat).Assembly);
        KSPHost.LoadMainMenu();
        Engine.Run(3f);
        // Stops before the editor when a quit was requested while the main menu ran.
        if (Engine.QuitRequested) return;

        KSPHost.LoadEditor(EditorFacility.SPH);
        var m = Craft.Build("Jebediah Kerman", "Bill Kerman");
        var part = m.part;
        Console.WriteLine("> " + m.GetModuleDisplayName() + ": " + m.GetInfo());
        KSPHost.PressEvent(m, "InstallSeats");
        Engine.Run(1f);
        Console.WriteLine($"> status: {m.status}; mass {KSPHost.Mass(part):F3} t, cost {KSPHost.Cost(part):F0}");
        KSPHost.SetField(m, "seatEra", "coldwar");
        Engine.Run(0.5f);
        Console.WriteLine($"> era {m.seatEra}, seat {m.seatVariant}");
        KSPHost.PressEvent(m, "TogglePreview");
        Engine.Run(0.5f);
        Console.WriteLine("> preview shown: " + (part.transform.Find("EjectionSeat_Preview") != null));
        // The second press of the same toggle reverses the first one before the flight starts.
        KSPHost.PressEvent(m, "TogglePreview");
        Engine.Run(0.2f);

        KSPHost.LaunchFlight(new Vector3(0f, 800f, 0f), new Vector3(0f, 0f, 90f));
        Engine.Run(0.5f);
        Console.WriteLine("> flight status: " + m.status);
        KSPHost.PressEvent(m, "EjectEvent");
        // Taken after the eject press, so the elapsed time printed below counts from the ejection.
        float start = Time.time;
        // Enumerable.All is true when there are no EVA vessels at all, so the 3 s minimum keeps
        // the wait from ending before the ejected kerbals exist. 300 is the cap, and landed is
        // false when the cap is reached.
        bool landed = Engine.RunUntil(() => Time.time - start > 3f && FlightGlobals.VesselsLoaded.Where(v => v.isEVA).All(v => v.LandedOrSplashed), 300f);
        Console.WriteLine($"> after {Time.time - start:F1} s: {(landed ? "all ejected kerbals landed" : "time limit reached")}; status: {m.status}");
        foreach (var v in FlightGlobals.VesselsLoaded)
            Console.WriteLine($">   {v.vesselName} ({v.vesselType}): {v.situation} at {((Vector3)v.CoMD).ToString("F1")}");
    }

    static string FindRepositoryRoot()
    {
        // Walks up from the build output folder to the one that holds EjectionSeats.sln. When no
        // ancestor has it, the current directory is used instead.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "EjectionSeats.sln"))) dir = dir.Parent;
        return dir != null ? dir.FullName : Directory.GetCurrentDirectory();
    }
}
