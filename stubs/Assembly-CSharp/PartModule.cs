// Stand-in for KSP (Assembly-CSharp): PartModule with its Fields / Events / Actions built by reflection from the attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public class PartModule : MonoBehaviour
{
    [Flags] public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

    public Part part;
    public Vessel vessel => part != null ? part.vessel : null;
    BaseFieldList fields;
    BaseEventList events;
    BaseActionList actions;
    public BaseFieldList Fields { get { Build(); return fields; } }
    public BaseEventList Events { get { Build(); return events; } }
    public BaseActionList Actions { get { Build(); return actions; } }

    public virtual void OnStart(StartState state) { }
    public virtual string GetInfo() => "";
    public virtual string GetModuleDisplayName() => GetType().Name;

    // KSP builds these lists when the module wakes; here on first use (and again on an Instantiate copy).
    void Build()
    {
        if (fields != null && fields.module == this) return;
        fields = new BaseFieldList { module = this };
        events = new BaseEventList { module = this };
        actions = new BaseActionList { module = this };
        const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        var types = new List<Type>();
        for (var t = GetType(); t != typeof(PartModule); t = t.BaseType) types.Insert(0, t);
        foreach (var t in types)
        {
            foreach (var fi in t.GetFields(bf))
            {
                var a = fi.GetCustomAttribute<KSPField>();
                if (a != null) fields.Add(new BaseField(fi, a, this));
            }
            foreach (var mi in t.GetMethods(bf))
            {
                var e = mi.GetCustomAttribute<KSPEvent>();
                if (e != null && mi.GetParameters().Length == 0)
                    events.Add(new BaseEvent(events, mi.Name, (BaseEventDelegate)Delegate.CreateDelegate(typeof(BaseEventDelegate), this, mi), e));
                var ac = mi.GetCustomAttribute<KSPAction>();
                if (ac != null)
                    actions.Add(new BaseAction { name = mi.Name, guiName = ac.guiName ?? mi.Name, actionGroup = ac.actionGroup,
                        onAction = (Action<KSPActionParam>)Delegate.CreateDelegate(typeof(Action<KSPActionParam>), this, mi) });
            }
        }
    }

    // Every KSPField present in the node (a part config's or a saved MODULE node) is read.
    public void Load(ConfigNode node)
    {
        if (node == null) return;
        // Unlike KSP, no OnLoad callback follows, and saved EVENTS and ACTIONS nodes are not read.
        foreach (var f in Fields)
            if (node.HasValue(f.name))
            {
                try { f.SetValue(node.GetValue(f.name)); }
                catch (Exception e) { Debug.LogWarning("[PartModule] " + GetType().Name + "." + f.name + ": " + e.Message); }
            }
    }

    // Writes `name` and the isPersistant fields into the node.
    public void Save(ConfigNode node)
    {
        // Unlike KSP, no OnSave callback runs, and no isEnabled, EVENTS or ACTIONS entries are
        // written.
        node.SetValue("name", GetType().Name, true);
        foreach (var f in Fields) if (f.isPersistant) node.SetValue(f.name, BaseField.Format(f.GetValue()), true);
    }
}

public class BaseField
{
    public readonly string name;
    public readonly FieldInfo FieldInfo;
    public readonly object host;
    public string guiName, guiUnits, guiFormat;
    public bool guiActive, guiActiveEditor, isPersistant;
    public UI_Control uiControlEditor, uiControlFlight;   // the field's UI_Control attribute instance (one per field)
    public Callback<object> OnValueModified;

    internal BaseField(FieldInfo fi, KSPField a, object host)
    {
        FieldInfo = fi; this.host = host; name = fi.Name;
        guiName = a.guiName ?? fi.Name; guiUnits = a.guiUnits; guiFormat = a.guiFormat;
        guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; isPersistant = a.isPersistant;
        uiControlEditor = uiControlFlight = fi.GetCustomAttribute<UI_Control>(true);
    }

    /// <summary>
    /// KSP's GetValue and SetValue take the host object as an argument; here both use the host
    /// fixed at construction.
    /// </summary>
    public object GetValue() => FieldInfo.GetValue(host);
    // Converts text (invariant culture) or numbers to the field's type; does not fire OnValueModified.
    public void SetValue(object value) => FieldInfo.SetValue(host, Convert(value, FieldInfo.FieldType));

    internal static object Convert(object v, Type t)
    {
        if (v == null || t.IsInstanceOfType(v)) return v;
        string s = v as string ?? System.Convert.ToString(v, CultureInfo.InvariantCulture);
        if (t == typeof(string)) return s;
        if (t.IsEnum) return Enum.Parse(t, s, true);
        if (t == typeof(bool)) return bool.Parse(s.Trim());
        if (t == typeof(Vector3)) return ConfigNode.ParseVector3(s);
        return System.Convert.ChangeType(v is string ? (object)s.Trim() : v, t, CultureInfo.InvariantCulture);
    }
    internal static string Format(object v)
    {
        if (v is Vector3 p) return p.x.ToString("R", CultureInfo.InvariantCulture) + "," + p.y.ToString("R", CultureInfo.InvariantCulture) + "," + p.z.ToString("R", CultureInfo.InvariantCulture);
        if (v is float f) return f.ToString("R", CultureInfo.InvariantCulture);
        if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
        return System.Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    }
}

public class BaseFieldList : List<BaseField>
{
    internal PartModule module;
    public BaseField this[string name] => Find(f => f.name == name);
}

public delegate void BaseEventDelegate();

public class BaseEvent
{
    public string name, guiName, groupName, groupDisplayName;
    public bool active, guiActive, guiActiveEditor, guiActiveUncommand, guiActiveUnfocused, externalToEVAOnly;
    public float unfocusedRange;
    readonly BaseEventDelegate onEvent;

    public BaseEvent(BaseEventList baseParentList, string name, BaseEventDelegate baseActionDelegate, KSPEvent actionAttr)
    {
        this.name = name; onEvent = baseActionDelegate;
        var a = actionAttr ?? new KSPEvent();
        guiName = a.guiName ?? name; groupName = a.groupName; groupDisplayName = a.groupDisplayName;
        active = a.active; guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; guiActiveUncommand = a.guiActiveUncommand;
        guiActiveUnfocused = a.guiActiveUnfocused; externalToEVAOnly = a.externalToEVAOnly; unfocusedRange = a.unfocusedRange;
    }
    public void Invoke() => onEvent();
}

public class BaseEventList : List<BaseEvent>
{
    internal PartModule module;
    internal Part part;
    public BaseEvent this[string name] => Find(e => e.name == name);
}

public class BaseAction
{
    public string name, guiName;
    public bool active = true, activeEditor = true;
    public KSPActionGroup actionGroup;
    internal Action<KSPActionParam> onAction;
    public void Invoke(KSPActionParam param) => onAction(param);
}

public class BaseActionList : List<BaseAction>
{
    internal PartModule module;
    public BaseAction this[string name] => Find(a => a.name == name);
}
