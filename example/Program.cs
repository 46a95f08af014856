// The console host: plays the mod loader's and the game's part for Custom Holsters. It loads the
// mod as the loader does, loads the stand-in level, runs frames on its own clock, shows the current
// BoneMenu page and takes one command a line (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using CustomHolsters.Holsters;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace CustomHolsters.Host
{
    public static class Program
    {
        /// <summary>
        /// Invariant culture, so numbers typed in commands are read and shown with a dot as the
        /// decimal separator whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Set by --fusion; when false the Fusion assembly is never passed to Loader.Load, and
        /// Lobby refuses to touch LabFusion.
        /// </summary>
        private static bool _fusion;
        /// <summary>
        /// Counts guns spawned by PutItem; it is pre-incremented, so the first gun is numbered 1,
        /// and it grows only when a gun is actually spawned.
        /// </summary>
        private static int _guns;

        /// <summary>
        /// Returns 2 with a usage line for any unknown argument, and also for a trailing --userdata
        /// with no directory after it, since that falls through to the last branch; returns 0 once
        /// input ends or "quit" is read.
        /// </summary>
        public static int Main(string[] args)
        {
            string userData = "UserData";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--userdata" && i + 1 < args.Length) userData = args[++i];
                else if (args[i] == "--fusion") _fusion = true;
                else { Console.Error.WriteLine("usage: CustomHolsters.Host [--userdata DIR] [--fusion]"); return 2; }
            }
            // Set before Loader.Load, because MelonPreferences builds its file path from this
            // directory when the mods create their categories and when Load saves.
            MelonEnvironment.UserDataDirectory = Path.GetFullPath(userData);
            // Created before loading so that Page.Root is not null while the mods initialize.
            Page.Root = new Page("BoneMenu", new Color(1f, 1f, 1f));
            // Loader.Load creates and initializes mods in array order, so with --fusion the Fusion
            // mod is set up before Core.
            var mods = _fusion ? new[] { typeof(LabFusion.FusionMod).Assembly, typeof(Core).Assembly } : new[] { typeof(Core).Assembly };
            Loader.Load(mods);
            // Loaded after the mods, so any handler they added to Hooking.OnLevelLoaded during
            // initialization sees this first level.
            StandIn.Level.Load();
            // Looks for the link to the mod's page on the root page; if none is found the menu
            // opens on the root instead.
            var page = Page.Root.Elements.OfType<PageLinkElement>().FirstOrDefault(l => l.Target.Name == "Custom Holsters");
            BoneLib.BoneMenu.Menu.OpenPage(page != null ? page.Target : Page.Root);
            ShowPage();

            string line;
            // Console.ReadLine gives null at the end of input, which ends the session the same way
            // "quit" does.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Echoes a piped command so that the output reads as a transcript.
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                if (line == "quit") break;
                // Any exception from a command, such as a missing word or a word that is not a
                // number, is printed, and the loop goes on with the next line.
                try { Run(line); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            // Runs every mod's OnApplicationQuit and then saves preferences, whether input ended
            // or "quit" was typed.
            Loader.Quit();
            return 0;
        }

        /// <summary>
        /// Commands that change the menu or the world break out of the switch, run one frame and
        /// redraw the page; queries and "hand" return early, so they run no frame and redraw
        /// nothing.
        /// </summary>
        private static void Run(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Taken before the command, so that only a dialog opened by this command is announced
            // at the end.
            var dialog = BoneLib.BoneMenu.Menu.OpenDialog;
            switch (w[0])
            {
                case "back":
                    var parent = BoneLib.BoneMenu.Menu.CurrentPage.Parent;
                    // The root page has no parent, so "back" there keeps the same page.
                    if (parent != null) BoneLib.BoneMenu.Menu.OpenPage(parent);
                    break;
                case "yes":
                case "no":
                    if (dialog == null) { Console.WriteLine("no dialog is open"); return; }
                    // Answer clears the dialog before running its confirm or deny action, so that
                    // action may open a new one.
                    BoneLib.BoneMenu.Menu.Answer(w[0] == "yes");
                    break;
                case "wait":
                    // RunFor turns seconds into whole frames of 1/60 s, e.g. "wait 0.5" runs 30
                    // frames.
                    Loader.RunFor(Number(w[1]));
                    break;
                case "avatar":
                    // An optional build factor follows the height when the last two words are numbers.
                    int build = w.Length > 3 && float.TryParse(w[^2], NumberStyles.Float, Inv, out _) ? 1 : 0;
                    // Example: "avatar Tall Guy 1.9 1.2" has five words and the second to last
                    // parses, so build is 1, the title is "Tall Guy", the height is 1.9 and the
                    // factor is 1.2; "avatar Bob 1.8" has only three words, so build is 0, the
                    // title is "Bob" and the factor defaults to 1.
                    StandIn.Level.Rig.SwitchAvatar(StandIn.Level.CreateAvatar(string.Join(" ", w.Skip(1).Take(w.Length - 2 - build)), Number(w[^(1 + build)]), build == 1 ? Number(w[^1]) : 1f));
                    break;
                case "level":
                    StandIn.Level.Load();
                    break;
                case "hand":
                    // Any word other than "left" picks the right hand.
                    var hand = w[1] == "left" ? Player.LeftHand : Player.RightHand;
                    hand.transform.position = new Vector3(Number(w[2]), Number(w[3]), Number(w[4]));
                    Console.WriteLine(w[1] + " hand at " + hand.transform.position);
                    // Returns before the frame, so mod code first sees the new position on the
                    // next command that runs one.
                    return;
                case "item":
                    PutItem(w[1]);
                    return;
                case "holsters":
                    ListHolsters();
                    return;
                case "scene":
                    // Each root's tree is printed depth-first, indented two more spaces per level.
                    foreach (var root in GameObject.Roots.ToList()) PrintTree(root.transform, "");
                    return;
                case "lobby":
                    // With no word after "lobby", only the current state is reported.
                    Lobby(w.Length > 1 ? w[1] : null);
                    return;
                default:
                    if (!int.TryParse(w[0], out int n)) { Console.WriteLine("unknown command: " + w[0]); return; }
                    // The text is everything after the first '=' in the raw line, so "4 = My Name"
                    // types "My Name" with its space kept; with fewer than three words the text is
                    // null, and "4 =" on a float fails in Number and is printed as an error.
                    Use(n, w.Length > 1 ? w[1] : null, w.Length > 2 ? line.Substring(line.IndexOf('=') + 1).Trim() : null);
                    break;
            }
            // One frame after each menu action lets per-frame mod code react before the page is
            // drawn.
            Loader.Frame();
            ShowPage();
            // A dialog that was already open before the command is not repeated; after "yes" or
            // "no" one is shown only if the answer opened another.
            if (BoneLib.BoneMenu.Menu.OpenDialog != null && BoneLib.BoneMenu.Menu.OpenDialog != dialog)
                Console.WriteLine($"[Dialog] {BoneLib.BoneMenu.Menu.OpenDialog.Title}: {BoneLib.BoneMenu.Menu.OpenDialog.Message} (yes/no)");
        }

        /// <summary>
        /// n counts from 1, matching ShowPage's numbering; links, functions and bools ignore op,
        /// floats need "+", "-" or "=", strings need "=", and any other case prints the usage line.
        /// </summary>
        private static void Use(int n, string op, string text)
        {
            var elements = BoneLib.BoneMenu.Menu.CurrentPage.Elements;
            if (n < 1 || n > elements.Count) { Console.WriteLine("no element " + n); return; }
            switch (elements[n - 1])
            {
                case PageLinkElement link: BoneLib.BoneMenu.Menu.OpenPage(link.Target); break;
                case FunctionElement f: f.Press(); break;
                case BoolElement b: b.Flip(); break;
                // Step goes through Set, so the value is clamped to the element's range and
                // rounded to four decimals before the callback runs.
                case FloatElement f when op == "+" || op == "-": f.Step(op == "+" ? 1 : -1); break;
                case FloatElement f when op == "=": f.Set(Number(text)); break;
                case StringElement s when op == "=": s.Type(text); break;
                default: Console.WriteLine("use: " + n + " +, " + n + " - or " + n + " = VALUE"); break;
            }
        }

        private static void ShowPage()
        {
            var page = BoneLib.BoneMenu.Menu.CurrentPage;
            Console.WriteLine("== " + page.Name + " ==");
            int i = 0;
            foreach (var e in page.Elements)
            {
                // "0.0##" keeps one to three decimals: 2 shows as "2.0" and 0.12345 as "0.123".
                string shown = e switch
                {
                    PageLinkElement _ => "> " + e.ElementName,
                    BoolElement b => (b.Value ? "[x] " : "[ ] ") + e.ElementName,
                    FloatElement f => e.ElementName + " = " + f.Value.ToString("0.0##", Inv),
                    StringElement s => e.ElementName + ": \"" + s.Value + "\"",
                    _ => e.ElementName
                };
                // Numbered from 1 by pre-increment, the same numbers Use takes.
                Console.WriteLine(++i + ". " + shown);
            }
        }

        /// <summary>
        /// Fills the first receiver of the named holster that has no slotted weapon; an unknown id
        /// reports "no holster", a holster without an empty receiver reports "is full", and in both
        /// cases no gun is spawned.
        /// </summary>
        private static void PutItem(string id)
        {
            var slot = HolsterRegistry.Find(id);
            // Null entries in Receivers are skipped rather than taken as empty.
            var receiver = slot?.Receivers.FirstOrDefault(r => r != null && r._slottedWeapon == null);
            if (receiver == null) { Console.WriteLine(slot == null ? "no holster " + id : id + " is full"); return; }
            // SpawnGun prefixes "Gun ", so guns come out as "Gun 1", "Gun 2" and so on.
            var gun = StandIn.Level.SpawnGun((++_guns).ToString(Inv));
            receiver.InsertInSlot(gun);
            Console.WriteLine(gun.name + " put into " + id);
        }

        private static void ListHolsters()
        {
            foreach (var s in HolsterRegistry.Slots)
            {
                // A slot that is no longer valid prints "(gone)" and no trigger radii, since its
                // Target is then never read.
                string where = s.IsValid ? s.Target.position.ToString() : "(gone)";
                string held = string.Join(", ", s.Receivers.Where(r => r != null && r._weaponHost != null)
                    .Select(r => r._weaponHost.name + " at " + r._weaponHost.transform.position));
                // Includes colliders on inactive children, keeps only triggers and joins their
                // radii with "/", e.g. "0.120/0.120".
                string triggers = !s.IsValid ? "" : string.Join("/", s.Target.GetComponentsInChildren<SphereCollider>(true)
                    .Where(c => c.isTrigger).Select(c => c.radius.ToString("0.000", Inv)));
                Console.WriteLine($"{s.Id} \"{s.Name}\" at {where}" + (held.Length > 0 ? " holds " + held : "") + (triggers.Length > 0 ? " | trigger " + triggers : ""));
            }
        }

        /// <summary>
        /// Recursive, so every descendant prints in child order under its parent.
        /// </summary>
        private static void PrintTree(Transform t, string indent)
        {
            Console.WriteLine(indent + t.gameObject.name + " " + t.position);
            for (int i = 0; i < t.childCount; i++) PrintTree(t.GetChild(i), indent + "  ");
        }

        private static void Lobby(string what)
        {
            if (!_fusion) { Console.WriteLine("Fusion is not loaded (start with --fusion)"); return; }
            // "join" and "leave" act first; any other word, or none, only reports.
            if (what == "join") LabFusion.Lobby.Join();
            else if (what == "leave") LabFusion.Lobby.Leave();
            Console.WriteLine("Fusion: " + (LabFusion.Lobby.InLobby ? "in a lobby" : "not in a lobby"));
            foreach (var message in LabFusion.Lobby.Sent) Console.WriteLine("  sent " + message);
            // Cleared after printing, so each lobby command lists only messages sent since the
            // previous one.
            LabFusion.Lobby.Sent.Clear();
            // Only entries updated within the last 0.5 s of the loader's clock are shown, that is
            // 30 frames of 1/60 s, since Loader.Frame advances realtimeSinceStartup.
            foreach (var kv in LabFusion.Lobby.Streamed.Where(kv => Time.realtimeSinceStartup - kv.Value.Time < 0.5f))
                Console.WriteLine("  streaming " + kv.Key + " at " + kv.Value.Position);
        }

        /// <summary>
        /// Throws on text that is not a number, which the loop in Main prints as an error.
        /// </summary>
        private static float Number(string s) => float.Parse(s, NumberStyles.Float, Inv);
    }
}
