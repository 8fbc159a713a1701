// Stand-in for KSP (Assembly-CSharp): attributes, UI controls, action parameters and the small enums.
using System;

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName, guiUnits, guiFormat, groupName, groupDisplayName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool active = true, guiActive, guiActiveEditor, guiActiveUncommand, guiActiveUnfocused, externalToEVAOnly = true;
    public float unfocusedRange = 2f;
    public string guiName, groupName, groupDisplayName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPActionGroup actionGroup;
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, EditorAny = 6, Flight = 7 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[Flags] public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

[AttributeUsage(AttributeTargets.Field)]
public abstract class UI_Control : Attribute
{
    public UI_Scene scene = UI_Scene.All, affectSymCounterparts = UI_Scene.All;
}
public class UI_FloatRange : UI_Control { public float minValue, maxValue = 1f, stepIncrement = 0.1f; }
public class UI_ChooseOption : UI_Control { public string[] options, display; }
public class UI_Toggle : UI_Control { }

/// <summary>
/// KSP's KSPActionGroup also has the custom groups above Abort; only these seven are defined here.
/// </summary>
[Flags] public enum KSPActionGroup { None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64 }
public enum KSPActionType { Activate, Deactivate, Toggle }

public class KSPActionParam
{
    public KSPActionGroup group;
    public KSPActionType type;
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.group = group; this.type = type; }
}

public delegate void Callback<T>(T arg1);
public enum ModifierChangeWhen { FIXED, STAGED, CONSTANTLY }
public enum ModifierStagingSituation { UNSTAGED, CURRENT, STAGED }
/// <summary>
/// KSP also has Relay between Probe and Rover and more types after Flag, so every value from Rover
/// on is one lower here than in KSP.
/// </summary>
public enum VesselType { Debris, SpaceObject, Unknown, Probe, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag }
public enum EditorFacility { None, VAB, SPH }
public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT }
public enum DiscoveryLevels { None = 0, Presence = 1, Name = 4, StateVectors = 8, Appearance = 16, Owned = 29 }
public enum UntrackedObjectClass { A, B, C, D, E, F, G, H, I }
public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}
public interface IPartCostModifier
{
    float GetModuleCost(float defaultCost, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleCostChangeWhen();
}
