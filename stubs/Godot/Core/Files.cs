// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot;

public static class ProjectSettings
{
    // Host hooks: the real folders behind res:// and user://.
    public static string ResourceRoot { get; set; } = Directory.GetCurrentDirectory();
    public static string UserDataRoot { get; set; } = Path.Combine(Path.GetTempPath(), "godot-stand-in", "user");

    public static string GlobalizePath(string path)
    {
        if (path == null) return null;
        if (path.StartsWith("res://", StringComparison.Ordinal))
            return ResourceRoot.TrimEnd('/', '\\').Replace('\\', '/') + "/" + path.Substring(6);
        if (path.StartsWith("user://", StringComparison.Ordinal))
            return UserDataRoot.TrimEnd('/', '\\').Replace('\\', '/') + "/" + path.Substring(7);
        return path;
    }

    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> _resourcePacksAsked = new();

    // Headless: no pack loading; the stand-in only serves loose files. Each pack asked for is kept.
    public static bool LoadResourcePack(string pack, bool replaceFiles = true, int offset = 0)
    {
        _resourcePacksAsked.Enqueue(pack);
        return false;
    }

    // Host side: every pack the client asked to load, in order.
    public static IReadOnlyList<string> ResourcePacksAsked => _resourcePacksAsked.ToArray();
}

public partial class FileAccess : RefCounted
{
    [ThreadStatic] private static Error _openError;

    public static bool FileExists(string path) => !string.IsNullOrEmpty(path) && File.Exists(ProjectSettings.GlobalizePath(path));

    public static byte[] GetFileAsBytes(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(ProjectSettings.GlobalizePath(path));
            _openError = Error.Ok;
            return bytes;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or ArgumentException)
        {
            _openError = Error.FileNotFound;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _openError = Error.FileCantOpen;
        }
        GD.PushError($"Can't open file from path '{path}'.");
        return System.Array.Empty<byte>();
    }

    public static Error GetOpenError() => _openError;
}

// Godot's ConfigFile text format: "[section]" headers and "key=value" lines with values in Godot's variant syntax.
public partial class ConfigFile : RefCounted
{
    private readonly List<(string Section, List<(string Key, Variant Value)> Keys)> _sections = new();

    public void SetValue(string section, string key, Variant value)
    {
        var entry = _sections.FirstOrDefault(s => s.Section == section);
        if (value.VariantType == Variant.Type.Nil)
        {
            entry.Keys?.RemoveAll(k => k.Key == key);
            if (entry.Keys is { Count: 0 }) _sections.Remove(entry);
            return;
        }
        if (entry.Keys == null)
        {
            entry = (section, new List<(string, Variant)>());
            _sections.Add(entry);
        }
        int index = entry.Keys.FindIndex(k => k.Key == key);
        if (index >= 0) entry.Keys[index] = (key, value);
        else entry.Keys.Add((key, value));
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        var entry = _sections.FirstOrDefault(s => s.Section == section);
        int index = entry.Keys?.FindIndex(k => k.Key == key) ?? -1;
        if (index >= 0) return entry.Keys[index].Value;
        if (@default.VariantType == Variant.Type.Nil)
            GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    public Error Save(string path)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < _sections.Count; i++)
        {
            if (i > 0) sb.Append('\n');
            if (_sections[i].Section.Length > 0) sb.Append('[').Append(_sections[i].Section).Append("]\n\n");
            foreach (var (key, value) in _sections[i].Keys)
                sb.Append(key).Append('=').Append(WriteValue(value)).Append('\n');
        }
        try
        {
            if (string.IsNullOrEmpty(path)) return Error.FileCantOpen;
            // The engine makes sure user:// exists; other folders must exist already.
            if (path.StartsWith("user://", StringComparison.Ordinal)) Directory.CreateDirectory(ProjectSettings.UserDataRoot);
            File.WriteAllText(ProjectSettings.GlobalizePath(path), sb.ToString());
            return Error.Ok;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Error.FileCantOpen;
        }
    }

    public Error Load(string path)
    {
        string text;
        try
        {
            text = File.ReadAllText(ProjectSettings.GlobalizePath(path));
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return Error.FileNotFound;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Error.FileCantOpen;
        }
        _sections.Clear();
        string section = string.Empty;
        int pos = 0;
        while (pos < text.Length)
        {
            if (char.IsWhiteSpace(text[pos])) { pos++; continue; }
            int eol = text.IndexOf('\n', pos);
            if (eol < 0) eol = text.Length;
            if (text[pos] == ';' || text[pos] == '#') { pos = eol; continue; }
            if (text[pos] == '[')
            {
                int close = text.IndexOf(']', pos);
                if (close < 0 || close > eol) return Error.ParseError;
                section = text.Substring(pos + 1, close - pos - 1);
                pos = eol;
                continue;
            }
            int eq = text.IndexOf('=', pos);
            if (eq < 0 || eq > eol) return Error.ParseError;
            string key = text.Substring(pos, eq - pos).Trim();
            pos = eq + 1;
            while (pos < eol && (text[pos] == ' ' || text[pos] == '\t')) pos++;
            string raw;
            int quote = string.CompareOrdinal(text, pos, "&\"", 0, 2) == 0 ? pos + 1 : pos < text.Length && text[pos] == '"' ? pos : -1;
            if (quote >= 0)
            {
                // A quoted string may run over several lines.
                int close = FindClosingQuote(text, quote);
                if (close < 0) return Error.ParseError;
                raw = text.Substring(pos, close - pos + 1);
                pos = close + 1;
                int next = text.IndexOf('\n', pos);
                pos = next < 0 ? text.Length : next;
            }
            else
            {
                raw = text.Substring(pos, eol - pos).Trim();
                pos = eol;
            }
            SetValue(section, key, ParseValue(raw));
        }
        return Error.Ok;
    }

    private static int FindClosingQuote(string text, int openQuote)
    {
        for (int i = openQuote + 1; i < text.Length; i++)
        {
            if (text[i] == '\\') i++;
            else if (text[i] == '"') return i;
        }
        return -1;
    }

    private static string WriteValue(Variant value) => value.Obj switch
    {
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => WriteReal(d),
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        StringName sn => "&\"" + sn.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        Vector2 v => $"Vector2({WriteReal(v.X)}, {WriteReal(v.Y)})",
        Vector2I v => $"Vector2i({v.X}, {v.Y})",
        Vector3 v => $"Vector3({WriteReal(v.X)}, {WriteReal(v.Y)}, {WriteReal(v.Z)})",
        Color c => $"Color({WriteReal(c.R)}, {WriteReal(c.G)}, {WriteReal(c.B)}, {WriteReal(c.A)})",
        _ => "\"" + value.AsString() + "\"",
    };

    // Godot writes reals with a decimal point ("1.0").
    private static string WriteReal(double d)
    {
        if (double.IsPositiveInfinity(d)) return "inf";
        if (double.IsNegativeInfinity(d)) return "inf_neg";
        if (double.IsNaN(d)) return "nan";
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";
    }

    private static Variant ParseValue(string raw)
    {
        if (raw == "true") return true;
        if (raw == "false") return false;
        if (raw == "null") return default;
        if (raw == "inf") return double.PositiveInfinity;
        if (raw == "inf_neg") return double.NegativeInfinity;
        if (raw == "nan") return double.NaN;
        if (raw.StartsWith('"') && raw.EndsWith('"') && raw.Length >= 2) return Unescape(raw.Substring(1, raw.Length - 2));
        if (raw.StartsWith("&\"") && raw.EndsWith('"')) return new StringName(Unescape(raw.Substring(2, raw.Length - 3)));
        if (long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l)) return l;
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
        int open = raw.IndexOf('(');
        if (open > 0 && raw.EndsWith(')'))
        {
            var parts = raw.Substring(open + 1, raw.Length - open - 2).Split(',')
                .Select(p => float.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
            switch (raw.Substring(0, open))
            {
                case "Vector2" when parts.Length == 2: return new Vector2(parts[0], parts[1]);
                case "Vector2i" when parts.Length == 2: return new Vector2I((int)parts[0], (int)parts[1]);
                case "Vector3" when parts.Length == 3: return new Vector3(parts[0], parts[1], parts[2]);
                case "Color" when parts.Length == 4: return new Color(parts[0], parts[1], parts[2], parts[3]);
            }
        }
        return raw;
    }

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
            char c = s[++i];
            sb.Append(c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => c });
        }
        return sb.ToString();
    }
}
