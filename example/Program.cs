// The start: does Unity's part as the host (loads the Launch scene, which loads Main, and runs the frame loop) and
// lets a person act on the game with typed lines, one command a line:
//   tap <name or path>[#n]        tap a button or tile (#n: the n-th active object of that name, as `show` lists it)
//   type <name or path> <text>    type text into an input field
//   swipe <list> left|right       flick a paged list (the level pages: `swipe List left`)
//   <object> <method> [arg]       send a message to an object (root name or path), as the native side does
//                                 with UnitySendMessage, e.g. `GameManager AutoPlay`, `GameManager SetDebug true`
//   wait <seconds>                let time pass
//   show                          print the active screen, the open popups and the tip, with texts and images
//   quit
// Lines starting with # are skipped. After each command half a second of frames runs (1/30 s each), so the game's
// actions and coroutines move on; the log lines the game prints appear as they come.
// The data folder (database, PlayerPrefs) is the first argument, else the env var UNITY_DATA_PATH, else a temp folder.
using System;
using System.Collections.Generic;
using System.Linq;
using BizzyBeeGames;
using dordenix.Mahjong;
using dordenix.Mahjong.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    const float Step = 0.5f;

    static void Main(string[] args)
    {
        if (args.Length > 0)
        {
            Host.DataPath = args[0];
        }
        Console.WriteLine("data folder: " + Host.DataPath);
        Host.AddScene("Launch", Scenes.LaunchScene);
        Host.AddScene("Main", Scenes.MainScene);
        Host.LoadScene("Launch");
        Show();
        var mask = (RectTransform)GameObject.Find("Canvas/LaunchScreen/Progress").transform;
        float width = -1;
        Host.RunUntil(() =>
        {
            if (Host.ActiveScene == "Launch" && mask.sizeDelta.x != width)
            {
                width = mask.sizeDelta.x;
                Console.WriteLine($"loading: progress mask {width} wide");
            }
            return Host.ActiveScene == "Main";
        }, 10);
        Host.Run(Step);
        Show();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            Console.WriteLine("> " + line);
            if (line == "quit")
            {
                break;
            }
            try
            {
                Do(line);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("bad command: " + line);
            }
            Host.Run(Step);
        }
        // Quitting destroys every object, as the player does on exit.
        Host.Reset();
    }

    static void Do(string line)
    {
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "show":
                Show();
                return;
            case "wait":
                Host.Run(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
                return;
            case "tap":
                var target = Resolve(words[1]);
                var blocker = Blocker(target);
                if (target == null || blocker != null || !Host.Click(target))
                {
                    Console.WriteLine(target == null ? "no such object" : "not tappable" + (blocker != null ? ": popup " + blocker + " is open" : ""));
                }
                return;
            case "swipe":
                // A flick on a paged list: the drag ends with that speed.
                var list = Resolve(words[1])?.GetComponent<SuperScrollView.LoopListView2>();
                if (list == null || words.Length < 3)
                {
                    Console.WriteLine("no such list");
                    return;
                }
                list.ScrollRect.velocity = new Vector2(words[2] == "left" ? -500 : 500, 0);
                list.mOnEndDragAction?.Invoke();
                list.ScrollRect.velocity = Vector2.zero;
                return;
            case "type":
                var field = Resolve(words[1])?.GetComponent<InputField>();
                if (field == null)
                {
                    Console.WriteLine("no such input field");
                    return;
                }
                field.text = words.Length > 2 ? words[2] : "";
                return;
        }
        var receiver = GameObject.Find(words[0]);
        if (receiver == null || words.Length < 2)
        {
            Console.WriteLine("unknown command or object: " + words[0]);
            return;
        }
        receiver.SendMessage(words[1], words.Length > 2 ? words[2] : null);
    }

    /// <summary>
    /// Objects on screen (active) in hierarchy order, each with its path and its number among the objects of its name.
    /// </summary>
    static List<(GameObject go, string path, int n)> Active()
    {
        var list = new List<(GameObject, string, int)>();
        var counts = new Dictionary<string, int>();
        void Walk(Transform t, string path)
        {
            // A page of a scrolled list that lies outside the list's view is not on screen.
            var page = t.GetComponent<SuperScrollView.LoopListViewItem2>();
            if (!t.gameObject.activeSelf || page != null && Mathf.Abs(t.localPosition.x) >= ((RectTransform)t).rect.width / 2)
            {
                return;
            }
            counts[t.name] = counts.TryGetValue(t.name, out var c) ? c + 1 : 1;
            list.Add((t.gameObject, path, counts[t.name]));
            foreach (Transform child in t)
            {
                Walk(child, path + "/" + child.name);
            }
        }
        foreach (var root in Host.Roots)
        {
            Walk(root.transform, root.name);
        }
        return list;
    }

    static GameObject Resolve(string spec)
    {
        // Without a number, the objects of that name in the top popup come first, then buttons before other objects.
        var parts = spec.Split('#');
        var matches = Active().Where(a => a.path == parts[0] || a.path.EndsWith("/" + parts[0])).Select(a => a.go).ToList();
        if (parts.Length == 1)
        {
            return matches.OrderBy(go => Blocker(go) == null ? 0 : 1).ThenBy(go => go.GetComponent<Button>() != null ? 0 : 1).FirstOrDefault();
        }
        int n = int.TryParse(parts[1], out var k) ? k : 0;
        return n >= 1 && matches.Count >= n ? matches[n - 1] : null;
    }

    /// <summary>
    /// The open popup on top covers everything but itself, as its full-screen background does.
    /// </summary>
    static string Blocker(GameObject target)
    {
        var top = Popups().LastOrDefault();
        if (top == null || target == null)
        {
            return null;
        }
        for (var t = target.transform; t != null; t = t.parent)
        {
            if (t == top.transform)
            {
                return null;
            }
        }
        return top.id;
    }

    static List<Popup> Popups()
    {
        var manager = PopupManager.Instance;
        if (manager == null)
        {
            return new List<Popup>();
        }
        return manager.transform.Cast<Transform>().Select(t => t.GetComponent<Popup>()).Where(p => p != null && p.gameObject.activeSelf).ToList();
    }

    static void Show()
    {
        var all = Active();
        var screen = ScreenManager.Instance?.CurrentScreen;
        var roots = new List<(string title, Transform root)>();
        if (Host.ActiveScene == "Launch")
        {
            roots.Add(("launch", GameObject.Find("Canvas").transform));
        }
        else if (screen != null)
        {
            var bg = GameObject.Find("Canvas/Background")?.GetComponent<RawImage>();
            roots.Add(($"screen {screen.Id} (background {bg?.texture?.name})", screen.transform));
        }
        roots.AddRange(Popups().Select(p => ($"popup {p.id}", p.transform)));
        var tip = GameObject.Find("Canvas/Tips/Tip");
        if (tip != null && tip.activeSelf)
        {
            roots.Add(("tip", tip.transform));
        }
        foreach (var (title, root) in roots)
        {
            Console.WriteLine("[" + title + "]");
            var prefix = all.First(a => a.go == root.gameObject).path;
            foreach (var (go, path, n) in all.Where(a => a.path == prefix || a.path.StartsWith(prefix + "/")))
            {
                var what = Describe(go);
                if (what != "")
                {
                    var name = path == prefix ? go.name : path.Substring(prefix.Length + 1);
                    Console.WriteLine("  " + name + (all.Count(a => a.go.name == go.name) > 1 ? "#" + n : "") + what);
                }
            }
        }
    }

    static string Describe(GameObject go)
    {
        if (go.GetComponent<RemovedPairGroup>() != null || go.GetComponent<MahjongGroup>() != null)
        {
            return $" {go.GetComponentsInChildren<MahjongImage>().Length} tiles";
        }
        // A tile on the board is one line, read from its images; tiles on their way to the tray or in it are counted.
        var tile = go.GetComponentInParent<MahjongImage>();
        if (tile != null)
        {
            if (tile.gameObject != go || go.transform.parent.GetComponent<MahjongGroup>() == null)
            {
                return "";
            }
            Image Part(string name) => go.transform.Find(name).GetComponent<Image>();
            return $" tile layer {tile.layer} x {tile.x} y {tile.y} {Part("Suit").sprite?.name}" + (Part("Bg").color.r < 1 ? " dim" : "")
                + (Part("HintMark").gameObject.activeSelf ? " hint" : "")
                + (go.transform.Find("Selected").GetComponent<Spine.Unity.SkeletonGraphic>().enabled ? " selected" : "");
        }
        var s = "";
        var text = go.GetComponent<Text>()?.text ?? go.GetComponent<TextMeshProUGUI>()?.text;
        if (!string.IsNullOrEmpty(text))
        {
            s += " \"" + text.Replace("\n", "\\n") + "\"";
        }
        var input = go.GetComponent<InputField>();
        if (input != null)
        {
            s += " input \"" + input.text + "\"";
        }
        var image = go.GetComponent<Image>();
        if (image != null && image.enabled && image.sprite != null)
        {
            s += " image " + image.sprite.name + (image.color.r < 1 ? " grey" : "");
        }
        var raw = go.GetComponent<RawImage>();
        if (raw != null && raw.enabled && raw.texture != null)
        {
            s += " image " + raw.texture.name + (raw.color.r < 1 ? " grey" : "");
        }
        var button = go.GetComponent<Button>();
        if (button != null)
        {
            s += button.enabled && button.IsInteractable() ? " [tap]" : " [off]";
        }
        return s;
    }
}
