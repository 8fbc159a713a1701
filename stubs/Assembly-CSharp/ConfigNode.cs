// Stand-in for KSP (Assembly-CSharp): ConfigNode - KSP's cfg text (nested `NAME { }` nodes, `key = value`, `//` comments).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Reads cfg text one line at a time, dropping everything after "//" and splitting the rest at
/// braces. A piece with "=" after its first character becomes a value of the node open at that
/// point. A piece without "=" names the node the next "{" opens. A "}" with no node open is
/// ignored, and a file that can't be read gives null.
/// </summary>
public class ConfigNode
{
    public string name;
    internal readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    internal readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    // The file's top-level nodes and values under one root; null when the file cannot be read.
    public static ConfigNode Load(string fileFullName)
    {
        try { return Parse(File.ReadAllText(fileFullName)); }
        catch (Exception) { return null; }
    }

    static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (var raw in text.Split('\n'))
        {
            string line = raw;
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) line = line.Substring(0, c);
            var buf = new StringBuilder();
            foreach (char ch in line)
            {
                if (ch != '{' && ch != '}') { buf.Append(ch); continue; }
                Flush(buf, stack.Peek(), ref pending);
                if (ch == '{') { var n = stack.Peek().AddNode(pending ?? ""); stack.Push(n); }
                else if (stack.Count > 1) stack.Pop();
                pending = null;
            }
            Flush(buf, stack.Peek(), ref pending);
        }
        return root;
    }

    static void Flush(StringBuilder buf, ConfigNode top, ref string pending)
    {
        string t = buf.ToString().Trim();
        buf.Length = 0;
        if (t.Length == 0) return;
        int eq = t.IndexOf('=');
        if (eq > 0) top.AddValue(t.Substring(0, eq).Trim(), t.Substring(eq + 1).Trim());
        else pending = t;
    }

    public ConfigNode AddNode(string name) { var n = new ConfigNode(name); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public void AddValue(string name, string value) => values.Add(new KeyValuePair<string, string>(name, value));
    public bool HasValue(string name) => values.Exists(v => v.Key == name);
    public string GetValue(string name) { foreach (var v in values) if (v.Key == name) return v.Value; return null; }
    public ConfigNode GetNode(string name) => nodes.Find(n => n.name == name);
    public ConfigNode[] GetNodes(string name) => nodes.FindAll(n => n.name == name).ToArray();
    public ConfigNode[] GetNodes() => nodes.ToArray();

    public bool SetValue(string name, string value, bool createIfNotFound = false)
    {
        int i = values.FindIndex(v => v.Key == name);
        if (i >= 0) { values[i] = new KeyValuePair<string, string>(name, value); return true; }
        if (createIfNotFound) AddValue(name, value);
        return createIfNotFound;
    }

    public ConfigNode CreateCopy()
    {
        var n = new ConfigNode(name);
        n.values.AddRange(values);
        foreach (var c in nodes) n.nodes.Add(c.CreateCopy());
        return n;
    }

    // "x, y, z" (invariant culture); throws on anything else.
    public static Vector3 ParseVector3(string vectorString)
    {
        var p = vectorString.Split(',');
        if (p.Length != 3) throw new FormatException("not a vector: " + vectorString);
        Func<string, float> f = s => float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        return new Vector3(f(p[0]), f(p[1]), f(p[2]));
    }
}
