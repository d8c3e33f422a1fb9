/*
 * Stand-in for the game's configuration node, written from the plug-in's calls: named values and
 * child nodes, saved to and loaded from a text file in which a node is written as
 *     NAME
 *     {
 *         key = value
 *     }
 * Load returns an unnamed root node holding the file's top-level values and nodes; "//" starts a
 * comment.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name) { this.name = name; }

    public void AddValue(string name, string value)
    {
        values.Add(new KeyValuePair<string, string>(name, value));
    }

    /// <summary>The first value of that name, or null.</summary>
    public string GetValue(string name)
    {
        foreach (var kv in values)
            if (kv.Key == name) return kv.Value;
        return null;
    }

    public bool HasNode(string name) => GetNode(name) != null;

    /// <summary>The first child node of that name, or null.</summary>
    public ConfigNode GetNode(string name) => nodes.Find(n => n.name == name);

    public void Save(string path)
    {
        var text = new StringBuilder();
        Write(text, "");
        File.WriteAllText(path, text.ToString());
    }

    void Write(StringBuilder text, string indent)
    {
        text.Append(indent).Append(name).Append('\n').Append(indent).Append("{\n");
        foreach (var kv in values)
            text.Append(indent).Append('\t').Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(text, indent + "\t");
        text.Append(indent).Append("}\n");
    }

    /// <summary>The file's contents, or null when it can't be read or its braces don't match.</summary>
    public static ConfigNode Load(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch (IOException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }

        var open = new Stack<ConfigNode>();
        open.Push(new ConfigNode(""));
        string pendingName = "";
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine;
            int comment = line.IndexOf("//");
            if (comment >= 0) line = line.Substring(0, comment);
            // Braces end a token, so "NAME { key = value }" on one line reads as well.
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char c = i < line.Length ? line[i] : '\n';
                if (c != '{' && c != '}' && c != '\n') continue;
                string token = line.Substring(start, i - start).Trim();
                start = i + 1;
                int eq = token.IndexOf('=');
                if (eq >= 0)
                    open.Peek().AddValue(token.Substring(0, eq).Trim(), token.Substring(eq + 1).Trim());
                else if (token.Length > 0)
                    pendingName = token;
                if (c == '{')
                {
                    var child = new ConfigNode(pendingName);
                    open.Peek().nodes.Add(child);
                    open.Push(child);
                    pendingName = "";
                }
                else if (c == '}')
                {
                    if (open.Count == 1) return null;
                    open.Pop();
                }
            }
        }
        return open.Count == 1 ? open.Pop() : null;
    }
}
