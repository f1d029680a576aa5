// Stand-in for KSP's ConfigNode and the config loading of GameDatabase (plus KSPUtil's
// ApplicationRootPath), written from the plug-in's calls, not copied from KSP. ConfigNode really
// parses and writes KSP's cfg text; GameDatabase reads every .cfg under <root>/GameData.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public static class KSPUtil {
    // The KSP install folder; the host points it at its KSP folder.
    public static string ApplicationRootPath = "";
}

public class ConfigNode {
    public class Value {
        public string name;
        public string value;

        public Value(string name, string value) {
            this.name = name;
            this.value = value;
        }
    }

    public string name;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") {
    }

    public ConfigNode(string name) {
        this.name = name ?? "";
    }

    public bool HasValue(string name) {
        return Find(name) != null;
    }

    // The first value of that name, or null.
    public string GetValue(string name) {
        Value v = Find(name);
        return v == null ? null : v.value;
    }

    public string[] GetValues(string name) {
        List<string> result = new List<string>();
        foreach (Value v in values)
            if (v.name == name) result.Add(v.value);
        return result.ToArray();
    }

    // Bools are written "True"/"False", numbers in the invariant culture.
    public void AddValue(string name, object value) {
        values.Add(new Value(name, Format(value)));
    }

    // Sets the first value of that name; adds it only when createIfNotFound.
    public bool SetValue(string name, string value, bool createIfNotFound = false) {
        Value v = Find(name);
        if (v != null) {
            v.value = value ?? "";
            return true;
        }
        if (!createIfNotFound) return false;
        values.Add(new Value(name, value ?? ""));
        return true;
    }

    // The first child node of that name, or null.
    public ConfigNode GetNode(string name) {
        foreach (ConfigNode n in nodes)
            if (n.name == name) return n;
        return null;
    }

    public ConfigNode[] GetNodes(string name) {
        List<ConfigNode> result = new List<ConfigNode>();
        foreach (ConfigNode n in nodes)
            if (n.name == name) result.Add(n);
        return result.ToArray();
    }

    public ConfigNode AddNode(string name) {
        ConfigNode node = new ConfigNode(name);
        nodes.Add(node);
        return node;
    }

    public ConfigNode AddNode(ConfigNode node) {
        nodes.Add(node);
        return node;
    }

    // A deep copy: values and child nodes at every depth.
    public ConfigNode CreateCopy() {
        ConfigNode copy = new ConfigNode(name);
        foreach (Value v in values) copy.values.Add(new Value(v.name, v.value));
        foreach (ConfigNode n in nodes) copy.nodes.Add(n.CreateCopy());
        return copy;
    }

    // The node as cfg text: "name { ... }", or only its content when it has no name.
    public override string ToString() {
        StringBuilder text = new StringBuilder();
        if (name.Length == 0) WriteContent(text, 0);
        else Write(text, 0);
        return text.ToString();
    }

    // Writes this node's values and child nodes (not the node itself) as cfg text, the form that
    // Load reads back. Returns false when the file cannot be written.
    public bool Save(string path) {
        try {
            StringBuilder text = new StringBuilder();
            WriteContent(text, 0);
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            return true;
        } catch (Exception) {
            return false;
        }
    }

    // A root node holding the file's top-level values and nodes; null if the file is missing or
    // cannot be read.
    public static ConfigNode Load(string path) {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        string text;
        try {
            text = File.ReadAllText(path, Encoding.UTF8);
        } catch (Exception) {
            return null;
        }
        return Parse(text);
    }

    // Parses cfg text: "NAME" then "{" on the next line, "NAME {", or "NAME { key = value }" on
    // one line; "key = value" (split at the first '='); "//" comments; a stray '}' is ignored.
    public static ConfigNode Parse(string text) {
        ConfigNode root = new ConfigNode("");
        List<ConfigNode> stack = new List<ConfigNode>();
        stack.Add(root);
        string pendingName = null;
        string[] lines = (text ?? "").TrimStart('\uFEFF').Split('\n');
        StringBuilder buffer = new StringBuilder();
        foreach (string raw in lines) {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            buffer.Length = 0;
            foreach (char c in line) {
                if (c == '{') {
                    string nodeName = buffer.ToString().Trim();
                    if (nodeName.Length == 0 && pendingName != null) nodeName = pendingName;
                    pendingName = null;
                    buffer.Length = 0;
                    ConfigNode node = stack[stack.Count - 1].AddNode(nodeName);
                    stack.Add(node);
                } else if (c == '}') {
                    Statement(stack[stack.Count - 1], buffer.ToString(), ref pendingName);
                    buffer.Length = 0;
                    pendingName = null;
                    if (stack.Count > 1) stack.RemoveAt(stack.Count - 1);
                } else {
                    buffer.Append(c);
                }
            }
            Statement(stack[stack.Count - 1], buffer.ToString(), ref pendingName);
        }
        return root;
    }

    public static Vector2 ParseVector2(string text) {
        float[] f = Floats(text, 2, 2);
        return new Vector2(f[0], f[1]);
    }

    public static Vector3 ParseVector3(string text) {
        float[] f = Floats(text, 3, 3);
        return new Vector3(f[0], f[1], f[2]);
    }

    // "r, g, b" (alpha 1) or "r, g, b, a", components 0..1.
    public static Color ParseColor(string text) {
        float[] f = Floats(text, 3, 4);
        return new Color(f[0], f[1], f[2], f.Length == 4 ? f[3] : 1f);
    }

    // Comma-separated invariant-culture floats; a wrong count or a bad number throws
    // FormatException.
    static float[] Floats(string text, int min, int max) {
        if (text == null) throw new FormatException("No value to parse.");
        string[] parts = text.Split(',');
        if (parts.Length < min || parts.Length > max)
            throw new FormatException("Expected " + min + (min == max ? "" : " to " + max) + " components: " + text);
        float[] result = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result[i]))
                throw new FormatException("Not a number: " + parts[i]);
        return result;
    }

    // A "key = value" piece becomes a value; a bare word is kept as the name of a node whose '{'
    // follows.
    static void Statement(ConfigNode node, string piece, ref string pendingName) {
        string s = piece.Trim();
        if (s.Length == 0) return;
        int eq = s.IndexOf('=');
        if (eq < 0) {
            pendingName = s;
            return;
        }
        pendingName = null;
        node.values.Add(new Value(s.Substring(0, eq).Trim(), s.Substring(eq + 1).Trim()));
    }

    static string Format(object value) {
        if (value == null) return "";
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    Value Find(string name) {
        foreach (Value v in values)
            if (v.name == name) return v;
        return null;
    }

    void Write(StringBuilder text, int depth) {
        text.Append('\t', depth).Append(name).Append('\n');
        text.Append('\t', depth).Append("{\n");
        WriteContent(text, depth + 1);
        text.Append('\t', depth).Append("}\n");
    }

    void WriteContent(StringBuilder text, int depth) {
        foreach (Value v in values)
            text.Append('\t', depth).Append(v.name).Append(string.IsNullOrEmpty(v.value) ? " =" : " = " + v.value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(text, depth);
    }
}

public partial class GameDatabase {
    static readonly GameDatabase instance = new GameDatabase();
    public static GameDatabase Instance { get { return instance; } }

    // Top-level nodes of every .cfg under <root>/GameData, in load order, for the root they were
    // read from; null until first asked for.
    string configRoot;
    List<ConfigNode> configNodes;
    readonly Dictionary<ConfigNode, string> configUrls = new Dictionary<ConfigNode, string>();

    /// <summary>Every top-level node of that name with its url: the file's path under GameData without ".cfg", then the node's name value.</summary>
    public UrlDir.UrlConfig[] GetConfigs(string typeName) {
        List<UrlDir.UrlConfig> result = new List<UrlDir.UrlConfig>();
        foreach (ConfigNode n in GetConfigNodes(typeName)) result.Add(new UrlDir.UrlConfig { config = n, type = n.name, name = n.GetValue("name") ?? n.name, url = configUrls[n] });
        return result.ToArray();
    }

    // Every top-level node of that name in every .cfg file, in load order. Files are read on the
    // first call and again when KSPUtil.ApplicationRootPath changes or Reload is called.
    public ConfigNode[] GetConfigNodes(string typeName) {
        if (configNodes == null || configRoot != KSPUtil.ApplicationRootPath) Reload();
        List<ConfigNode> result = new List<ConfigNode>();
        foreach (ConfigNode n in configNodes)
            if (n.name == typeName) result.Add(n);
        return result.ToArray();
    }

    // Re-reads every .cfg under <KSPUtil.ApplicationRootPath>/GameData, sorted by path relative to
    // GameData ('/' separators, ordinal). Folders named PluginData are skipped, as they hold a
    // mod's own files rather than game configs. A file that cannot be read is skipped.
    public void Reload() {
        string root = KSPUtil.ApplicationRootPath ?? "";
        string gameData = Path.Combine(root, "GameData");
        List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
        if (Directory.Exists(gameData)) {
            foreach (string file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories)) {
                if (!file.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) continue;
                string relative = Path.GetRelativePath(gameData, file).Replace('\\', '/');
                if (Array.Exists(relative.Split('/'), part => string.Equals(part, "PluginData", StringComparison.OrdinalIgnoreCase))) continue;
                files.Add(new KeyValuePair<string, string>(relative, file));
            }
        }
        files.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        List<ConfigNode> loaded = new List<ConfigNode>();
        configUrls.Clear();
        foreach (KeyValuePair<string, string> file in files) {
            ConfigNode content = ConfigNode.Load(file.Value);
            if (content == null) continue;
            loaded.AddRange(content.nodes);
            foreach (ConfigNode n in content.nodes) configUrls[n] = file.Key.Substring(0, file.Key.Length - 4) + "/" + (n.GetValue("name") ?? n.name);
        }
        configNodes = loaded;
        configRoot = KSPUtil.ApplicationRootPath;
    }
}

/// <summary>The textures and model prefabs that KSP's loader holds by url; the host adds them as it loads GameData.</summary>
public partial class GameDatabase {
    public readonly Dictionary<string, UnityEngine.Texture2D> textures = new Dictionary<string, UnityEngine.Texture2D>();
    public readonly Dictionary<string, UnityEngine.GameObject> models = new Dictionary<string, UnityEngine.GameObject>();
    public UnityEngine.Texture2D GetTexture(string url, bool asNormalMap) { return url != null && textures.TryGetValue(url, out var t) && t ? t : null; }
    public UnityEngine.GameObject GetModelPrefab(string url) { return url != null && models.TryGetValue(url, out var m) && m ? m : null; }
}

public static class UrlDir {
    public class UrlConfig {
        public string name, type, url;
        public ConfigNode config;
    }
}
