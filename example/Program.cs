// The host's part, played in a console: the mod loader finds and drives the mod, the game spawns avatars and raises
// its hooks, and BoneMenu is drawn as numbered text. Commands are read on a thread of their own and carried out
// between frames, so the mod runs on one thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host is a single loop on the main thread, and the mod is driven only from that loop. The
    /// one other thread only queues the text it reads. The menu position is kept as a stack of
    /// pages.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Written by the reader thread and drained by the main loop, so it must be a concurrent
        /// queue. Lines wait here, in order, until the loop takes them one per frame.
        /// </summary>
        private static readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        /// <summary>
        /// The bottom entry is always the root page. "back" never pops it, so Peek, used by Show
        /// and by the number commands, always has a page.
        /// </summary>
        private static readonly Stack<Page> _open = new Stack<Page>();
        /// <summary>
        /// The words of the last avatar command: what "level" spawns again.
        /// </summary>
        private static string[] _spawn;
        /// <summary>
        /// An absolute time on the host clock before which no command is taken. The mod's OnUpdate
        /// keeps running in the meantime, so a "wait" lets the mod's own timers advance.
        /// </summary>
        private static float _waitUntil;

        private static void Main()
        {
            Player.PhysicsRig = new PhysicsRig();
            Player.RemapRig = new RemapRig();
            Player.ControllerRig = new ControllerRig();

            // The mod class comes from the assembly-level MelonInfo attribute of the assembly
            // loaded by name. Activator.CreateInstance needs it to have a parameterless
            // constructor.
            MelonInfoAttribute info = Assembly.Load("AvatarStatsChanger").GetCustomAttribute<MelonInfoAttribute>();
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.ModType);
            mod.OnInitializeMelon();
            // The stack starts at the root page only after OnInitializeMelon has run.
            _open.Push(Page.Root);

            // A background thread does not keep the process alive, so returning from Main ends the
            // host even while ReadLine is still blocked.
            Thread reader = new Thread(ReadInput);
            reader.IsBackground = true;
            reader.Start();

            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                // Each frame sets both clock values to the seconds since start, so the mod
                // measures time on the same clock that "wait" uses.
                float now = (float)clock.Elapsed.TotalSeconds;
                Time.unscaledTime = now;
                Time.realtimeSinceStartup = now;
                mod.OnUpdate();
                string line;
                // OnUpdate runs before the command of the same frame. At most one line is taken
                // per frame. The wait check comes first, so during a wait lines stay queued
                // instead of being dropped.
                if (now >= _waitUntil && _lines.TryDequeue(out line) && !Run(line.Trim(), now))
                {
                    return;
                }
                // About 16 ms per frame, roughly 60 updates a second plus the time the frame
                // itself takes.
                Thread.Sleep(16);
            }
        }

        private static void ReadInput()
        {
            string line;
            // ReadLine gives null at the end of the input, such as a redirected file or a closed
            // console. The queued "quit" then ends the host after every earlier line has run.
            while ((line = Console.ReadLine()) != null)
            {
                _lines.Enqueue(line);
            }
            _lines.Enqueue("quit");
        }

        // ---------------------------------------------------------------
        // COMMANDS
        // ---------------------------------------------------------------

        /// <summary>
        /// Returns false when the host should stop.
        /// </summary>
        private static bool Run(string line, float now)
        {
            // RemoveEmptyEntries makes runs of spaces count as one separator. A blank line gives
            // no words and only redraws the page.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int number;
            float seconds;
            if (words.Length == 0)
            {
                Show();
            }
            else if (words[0] == "quit")
            {
                return false;
            }
            else if (words[0] == "back")
            {
                if (_open.Count > 1)
                {
                    _open.Pop();
                }
                Show();
            }
            else if (words[0] == "avatar" && words.Length > 1)
            {
                // All the words are kept, name and property=value pairs alike, so a later "level"
                // can build an equal avatar again.
                _spawn = words;
                Spawn();
                // The switch hook gets the avatar just spawned. "level" below raises the level
                // hook instead, and it falls through to the help text if no avatar was ever
                // spawned.
                Hooking.OnSwitchAvatarPostfix?.Invoke(Player.Avatar);
            }
            else if (words[0] == "level" && _spawn != null)
            {
                Spawn();
                Hooking.OnLevelLoaded?.Invoke(new LevelInfo());
            }
            else if (words[0] == "stats")
            {
                Console.WriteLine(Player.Avatar == null ? "(no avatar)" : Player.Avatar.name + ":" + Describe(Player.Avatar));
            }
            else if (words[0] == "wait" && words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                // Example: "wait 2" at now = 5 holds every later command until the clock reads 7.
                // A negative number gives no wait.
                _waitUntil = now + seconds;
            }
            else if (int.TryParse(words[0], out number) && number >= 1 && number <= _open.Peek().Elements.Count)
            {
                // N counts from 1, as Show prints it, so N selects Elements[N - 1]. The text is
                // what follows the first word: "3 Fast One" passes "Fast One", and "3" alone
                // passes "".
                Use(_open.Peek().Elements[number - 1], words, line.Substring(words[0].Length).Trim());
            }
            else
            {
                Console.WriteLine("? Commands: (empty line), N, N +, N -, N text, back, avatar NAME [property=value ...], level, stats, wait SECONDS, quit");
            }
            return true;
        }

        /// <summary>
        /// A new Avatar object from the spawn words: every float property 1 unless given.
        /// </summary>
        private static void Spawn()
        {
            // Every float property is first set to 1, then each name=value word overrides one of
            // them. Names match without regard to case. A word like "a=b=c" splits into three
            // parts and is reported, not applied.
            Avatar avatar = new Avatar(_spawn[1]);
            foreach (PropertyInfo property in typeof(Avatar).GetProperties())
            {
                if (property.PropertyType == typeof(float))
                {
                    property.SetValue(avatar, 1f);
                }
            }
            for (int i = 2; i < _spawn.Length; i++)
            {
                string[] pair = _spawn[i].Split('=');
                PropertyInfo property = typeof(Avatar).GetProperty(pair[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                float value;
                if (property == null || pair.Length != 2 || !float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    Console.WriteLine("? not a property=value: " + _spawn[i]);
                    continue;
                }
                property.SetValue(avatar, value);
            }
            // The avatar becomes the player's only after all its values are set. The caller raises
            // the hook that tells the mod.
            Player.Avatar = avatar;
        }

        private static string Describe(Avatar avatar)
        {
            string text = "";
            foreach (PropertyInfo property in typeof(Avatar).GetProperties())
            {
                if (property.PropertyType == typeof(float))
                {
                    // Float properties are listed in the order reflection returns them, each
                    // formatted by Number.
                    text += " " + property.Name + "=" + Number((float)property.GetValue(avatar));
                }
            }
            return text;
        }

        // ---------------------------------------------------------------
        // MENU
        // ---------------------------------------------------------------

        private static void Use(Element element, string[] words, string text)
        {
            // A page opens by being pushed onto the stack. A float row moves only with exactly "N
            // +" or "N -". A string row takes the rest of the line, which may be empty. Anything
            // else prints a hint and skips the redraw.
            if (element is Page)
            {
                _open.Push((Page)element);
            }
            else if (element is FunctionElement)
            {
                ((FunctionElement)element).Press();
            }
            else if (element is BoolElement)
            {
                ((BoolElement)element).Toggle();
            }
            else if (element is FloatElement && words.Length == 2 && (words[1] == "+" || words[1] == "-"))
            {
                ((FloatElement)element).Step(words[1] == "+" ? 1 : -1);
            }
            else if (element is StringElement)
            {
                ((StringElement)element).Type(text);
            }
            else
            {
                Console.WriteLine("? a float row takes N + or N -");
                return;
            }
            Show();
        }

        private static void Show()
        {
            Page page = _open.Peek();
            Console.WriteLine("== " + page.ElementName + " ==");
            for (int i = 0; i < page.Elements.Count; i++)
            {
                Element element = page.Elements[i];
                string value = "";
                if (element is Page)
                {
                    value = " >";
                }
                else if (element is BoolElement)
                {
                    value = ((BoolElement)element).Value ? ": on" : ": off";
                }
                else if (element is FloatElement)
                {
                    value = ": " + Number(((FloatElement)element).Value);
                }
                else if (element is StringElement)
                {
                    value = ": \"" + ((StringElement)element).Value + "\"";
                }
                // Rows are printed from 1 so that the number typed is the number shown.
                Console.WriteLine("  " + (i + 1).ToString() + ". " + element.ElementName + value);
            }
        }

        private static string Number(float value)
        {
            // At most three decimals, invariant culture: 1.23456 prints as "1.235", 2 as "2", and
            // 0.5 as "0.5".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
