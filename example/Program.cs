// The start: does the host's part of the Unity player for the game's scripts. It boots the engine
// stand-in, registers the scene builders (Scenes.cs), loads scene 0 ("build", the hangar), runs frames
// and feeds the commands read from standard input (see README).
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("tests")] // the tests drive the start's scenes with its commands

static class Program
{
    static int Main(string[] args)
    {
        if (args.Contains("-batchmode")) Scenes.RegisterServer(); else Scenes.Register();
        UnityEngine.SceneManagement.SceneManager.LoadScene(0);
        EngineHost.RunFrames(2);
        string line; bool any = false;
        while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
        {
            any = true;
            try { if (!Command(line)) break; }
            catch (Exception e) { Console.WriteLine("error: " + e); }
        }
        if (!any) EngineHost.RunFrames(120);
        return 0;
    }

    // One line of input (see README); false when it ends the program.
    internal static bool Command(string line)
    {
        var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 || words[0].StartsWith("#") || Run(words);
    }

    static bool Run(string[] w)
    {
        switch (w[0])
        {
            case "quit": Application.Quit(); return false;
            case "frames": EngineHost.RunFrames(w.Length > 1 ? int.Parse(w[1]) : 1); return true;
            case "screen": Screen(); return true;
            case "look": Look(w.Length > 1 ? string.Join(" ", w.Skip(1)) : ""); return true;
            case "key":
                var key = (KeyCode)Enum.Parse(typeof(KeyCode), w[1], true);
                var mode = w.Length > 2 ? w[2] : "press";
                if (mode != "up") Input.SetKey(key, true);
                if (mode == "press") EngineHost.RunFrame();
                if (mode != "down") Input.SetKey(key, false);
                break;
            case "click": UIHost.Click(Find(string.Join(" ", w.Skip(1)))); break;
            case "hover": UIHost.Enter(Find(string.Join(" ", w.Skip(1)))); break;
            case "pointer": UniversalInput.currentInput.inputCallbacks[(int)UniversalControl.mousePosition].SetValue(new Vector2(float.Parse(w[1]), float.Parse(w[2]))); break;
            case "type": UIHost.Type(Find(w[1]), w.Length > 2 ? w[2] : ""); break;
            default: Console.WriteLine("unknown command: " + w[0]); return true;
        }
        EngineHost.RunFrame();
        return true;
    }

    static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

    // "path#n": the n-th active object of that path (entries of a list share one; `screen` numbers the second and later ones).
    static GameObject Find(string path)
    {
        var all = EngineHost.AllGameObjects.Where(g => g.activeInHierarchy).ToList();
        int hash = path.LastIndexOf('#');
        if (hash > 0 && int.TryParse(path.Substring(hash + 1), out int n))
            return all.Where(g => PathOf(g.transform) == path.Substring(0, hash)).Skip(n - 1).FirstOrDefault() ?? throw new ArgumentException("no active object " + path);
        return all.FirstOrDefault(g => PathOf(g.transform) == path) ?? all.FirstOrDefault(g => g.name == path)
            ?? throw new ArgumentException("no active object " + path);
    }

    // The world's active objects (not the UI) whose path holds the text: where each is and the game's components on it.
    static void Look(string text)
    {
        foreach (var g in EngineHost.AllGameObjects.Where(g => g.activeInHierarchy && !(g.transform is RectTransform)))
        {
            var p = PathOf(g.transform);
            if (!p.Contains(text)) continue;
            var parts = g.GetComponents<MonoBehaviour>().Where(c => c.enabled && c.GetType().Assembly != typeof(Text).Assembly).Select(c => c is shipPart sp ? $"shipPart(hp {sp.hp})" : c.GetType().Name); // a ship part with its hit points
            Console.WriteLine($"object   {p}: {g.transform.position} {string.Join(" ", parts)}");
        }
    }

    static void Screen()
    {
        var seen = new System.Collections.Generic.Dictionary<string, int>();
        foreach (var g in EngineHost.AllGameObjects.Where(g => g.activeInHierarchy))
        {
            var p = PathOf(g.transform);
            seen[p] = seen.TryGetValue(p, out var n) ? n + 1 : 1;
            if (seen[p] > 1) p += "#" + seen[p];
            foreach (var c in g.GetComponents<Component>())
            {
                if (c is Behaviour b && !b.enabled) continue;
                switch (c)
                {
                    case Text t: Console.WriteLine($"text     {p}: {t.text}"); break;
                    case TMP_Text t: Console.WriteLine($"text     {p}: {t.text}"); break;
                    case Button _: Console.WriteLine($"button   {p}"); break;
                    case Toggle t: Console.WriteLine($"toggle   {p}: {(t.isOn ? "on" : "off")}"); break;
                    case Slider s: Console.WriteLine($"slider   {p}: {s.value}"); break;
                    case Dropdown d: Console.WriteLine($"dropdown {p}: {(d.options.Count > d.value ? d.options[d.value].text : "")} ({string.Join(", ", d.options.Select(o => o.text))})"); break;
                    case InputField f: Console.WriteLine($"input    {p}: {f.text}"); break;
                    case TMP_InputField f: Console.WriteLine($"input    {p}: {f.text}"); break;
                }
            }
        }
    }
}
