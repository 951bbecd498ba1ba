// The start: plays the engine's part so the game runs in a console. It boots the scene (Stage), then reads typed
// commands from standard input, one a line, and answers on standard output. `-batchmode` makes it the headless
// dedicated server, as in Unity. Commands:
//   press KEY | hold KEY | release KEY        a key by its name (a, space, esc, leftShift, f1 ...) or a mouse button
//                                             (leftButton, rightButton, middleButton); press is a tap
//   click TEXT | click TEXT #N                the first (N-th) shown element whose text is TEXT (else contains it)
//   type TEXT | type N TEXT                   into the first (or N-th) shown text field
//   slide VALUE | slide N VALUE               the first (or N-th) shown slider dragged to VALUE (screen shows it as <v>)
//   mouse X Y | lclick X Y | rclick X Y       the pointer at a screen point (pixels, y up), and a click there
//   look DX DY                                the mouse moved by (DX, DY) counts for one frame: turns the view
//   wclick X Z [right]                        a click at the world point (X, ground, Z) as Camera.main sees it
//   frames N | wait SECONDS                   run frames (1/30 s each)
//   screen                                    the visible text of every shown UI document (an icon: its picture's name), then the IMGUI labels
//   log                                       the log lines since the last `log` (DRAVOLIN_STACKS=1: whole stacks)
//   quit                                      (also the end of the input)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace DRAVOLIN.Host
{
    public static class Program
    {
        private static readonly List<string> _log = new List<string>();

        public static int Main(string[] args)
        {
            // -server alone is no batch mode in Unity: the window stays, GameServer starts the server itself.
            bool server = args.Contains("-batchmode");
            EngineLoop.LogToConsole = false;
            Application.logMessageReceived += (text, stack, type) => _log.Add(LogLine(text, stack, type));
            Stage.Boot(server);
            NetProbe.ApplyArgs(args);
            Stage.Frames(1);
            string line;
            while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null)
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
                    Console.Write(Run(line));
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
            }
            Application.Quit();
            return 0;
        }

        // An exception keeps the first line of its stack, which says where it came from.
        public static string LogLine(string text, string stack, LogType type)
        {
            if (type == LogType.Log)
            {
                return text;
            }
            string at = type == LogType.Exception ? (Environment.GetEnvironmentVariable("DRAVOLIN_STACKS") == "1" ? stack : stack.Split('\n')[0].Trim()) : "";
            return "[" + type + "] " + text + (at.Length > 0 ? " (" + at + ")" : "");
        }

        // One command; what it prints comes back as text.
        public static string Run(string line)
        {
            string[] w = line.Split(' ', 2);
            string verb = w[0].ToLowerInvariant(), rest = w.Length > 1 ? w[1].Trim() : "";
            switch (verb)
            {
                case "press":
                    Tap(Key(rest));
                    return "";
                case "hold":
                    Key(rest).Press();
                    Stage.Frames(1);
                    return "";
                case "release":
                    Key(rest).Release();
                    Stage.Frames(1);
                    return "";
                case "click":
                    VisualElement target = FindByText(rest);
                    if (target == null)
                    {
                        return "! nothing shown reads \"" + rest + "\"\n";
                    }
                    UiDriver.Click(target);
                    Stage.Frames(1);
                    return "";
                case "type":
                    return TypeInto(rest);
                case "slide":
                    string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Slider slider = Shown().Select(x => x.element).OfType<Slider>().Skip(a.Length > 1 ? int.Parse(a[0], CultureInfo.InvariantCulture) - 1 : 0).FirstOrDefault();
                    if (slider == null)
                    {
                        return "! no such slider is shown\n";
                    }
                    slider.value = Num(a[a.Length - 1]);
                    Stage.Frames(1);
                    return "";
                case "mouse":
                    UiDriver.Hover(null); // a pointer put on a point leaves the panel it was over (the UI is clicked by text)
                    Mouse.current.SetPosition(Point(rest));
                    Stage.Frames(1);
                    return "";
                case "look":
                    Mouse.current.delta.Set(Point(rest));
                    Stage.Frames(1);
                    return "";
                case "lclick":
                case "rclick":
                    UiDriver.Hover(null);
                    Mouse.current.SetPosition(Point(rest));
                    Tap(Mouse.current.FindButton(verb == "lclick" ? "left" : "right"));
                    return "";
                case "wclick":
                    string[] p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Vector3 world = GameMap.OnGround(new Vector3(Num(p[0]), 0f, Num(p[1])));
                    Vector3 screen = Camera.main.WorldToScreenPoint(world);
                    UiDriver.Hover(null);
                    Mouse.current.SetPosition(new Vector2(screen.x, screen.y));
                    Tap(Mouse.current.FindButton(p.Length > 2 && p[2] == "right" ? "right" : "left"));
                    return "";
                case "frames":
                    Stage.Frames(int.Parse(rest, CultureInfo.InvariantCulture));
                    return "";
                case "wait":
                    Stage.Frames(Mathf.CeilToInt(Num(rest) / Stage.FrameTime));
                    return "";
                case "screen":
                    return Screen();
                case "log":
                    string text = string.Concat(_log.Select(l => l + "\n"));
                    _log.Clear();
                    return text;
                default:
                    return "! unknown command: " + verb + "\n";
            }
        }

        // Pressed for one frame, released for the next: both the press and the held state are seen.
        private static void Tap(ButtonControl button)
        {
            button.Press();
            Stage.Frames(1);
            button.Release();
            Stage.Frames(1);
        }

        // A mouse button (left, right, middle) holds too, for a drag.
        private static ButtonControl Key(string name) => Keyboard.current.FindKey(name) ?? Mouse.current.FindButton(name) ?? throw new ArgumentException("no key named " + name);

        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static Vector2 Point(string rest)
        {
            string[] p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return new Vector2(Num(p[0]), Num(p[1]));
        }

        // ---- the UI tree ----

        // Every shown element of every live document, in tree order.
        public static IEnumerable<(VisualElement element, int depth)> Shown()
        {
            foreach (UIDocument doc in UiDriver.Documents)
            {
                foreach (var e in Walk(doc.rootVisualElement, 0))
                {
                    yield return e;
                }
            }
        }

        private static IEnumerable<(VisualElement, int)> Walk(VisualElement e, int depth)
        {
            if (!e.IsShown())
            {
                yield break;
            }
            yield return (e, depth);
            foreach (VisualElement child in e.Children())
            {
                foreach (var x in Walk(child, depth + 1))
                {
                    yield return x;
                }
            }
        }

        public static string TextOf(VisualElement e)
        {
            switch (e)
            {
                case TextElement t: return t.text;
                case Toggle t: return "[" + (t.value ? "x" : " ") + "] " + t.text;
                case TextField f: return "[" + f.value + "]";
                case Slider s: return "<" + s.value.ToString("0.##", CultureInfo.InvariantCulture) + ">";
                // An icon reads as its picture's name, so an icon-only button can be seen and clicked.
                default: return e.style.backgroundImage.value.texture?.name;
            }
        }

        // "TEXT #N" is the N-th of the elements reading TEXT.
        public static VisualElement FindByText(string text)
        {
            int n = 1, hash = text.LastIndexOf(" #", StringComparison.Ordinal);
            if (hash > 0 && int.TryParse(text.Substring(hash + 2), out int given))
            {
                n = given;
                text = text.Substring(0, hash);
            }
            var all = Shown().Select(x => x.element).ToList();
            return all.Where(e => string.Equals(TextOf(e)?.Trim(), text, StringComparison.OrdinalIgnoreCase)).Skip(n - 1).FirstOrDefault()
                ?? all.Where(e => TextOf(e)?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).Skip(n - 1).FirstOrDefault();
        }

        private static string TypeInto(string rest)
        {
            string[] w = rest.Split(' ', 2);
            int n = 1;
            if (w.Length == 2 && int.TryParse(w[0], out int given))
            {
                n = given;
                rest = w[1];
            }
            TextField field = Shown().Select(x => x.element).OfType<TextField>().Skip(n - 1).FirstOrDefault();
            if (field == null)
            {
                return "! no text field " + n + " is shown\n";
            }
            UiDriver.Type(field, rest);
            Stage.Frames(1);
            return "";
        }

        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach ((VisualElement e, int depth) in Shown())
            {
                string text = TextOf(e);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    sb.Append(' ', depth).Append(text.Replace("\n", " / ")).Append('\n');
                }
            }
            foreach (string label in GUI.Labels)
            {
                sb.Append("gui: ").Append(label.Replace("\n", " / ")).Append('\n');
            }
            return sb.ToString();
        }
    }
}
