// Plays the host for the tests as the example does: the mod is found through its assembly's MelonInfo and loaded
// once per run, in a folder of its own, and time is moved forward by hand, frame by frame.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AvatarStatsChanger.Tests
{
    [CollectionDefinition("Mod")]
    public sealed class ModCollection : ICollectionFixture<Host>
    {
    }

    public sealed class Host
    {
        private const float Frame = 0.05f;
        private static MelonMod _mod;
        private static float _now;

        public static readonly StringWriter Log = new StringWriter();

        /// <summary>
        /// What the first start and the first avatar wrote to the log.
        /// </summary>
        public static string StartLog;

        public Host()
        {
            string folder = Path.Combine(Path.GetTempPath(), "AvatarStatsChanger.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Console.SetOut(Log);
            Player.PhysicsRig = new PhysicsRig();
            Player.RemapRig = new RemapRig();
            Player.ControllerRig = new ControllerRig();
            Start();
            Spawn("First");
            Advance(3f);
            StartLog = Log.ToString();
        }

        /// <summary>
        /// A start of the game: a fresh menu and hooks, and a new mod object initialised.
        /// </summary>
        public static void Start()
        {
            Page.Root.Elements.Clear();
            Hooking.OnSwitchAvatarPostfix = null;
            Hooking.OnLevelLoaded = null;
            MelonInfoAttribute info = Assembly.Load("AvatarStatsChanger").GetCustomAttribute<MelonInfoAttribute>();
            _mod = (MelonMod)Activator.CreateInstance(info.ModType);
            _mod.OnInitializeMelon();
        }

        public static void Advance(float seconds)
        {
            for (int i = 0; i < (int)Math.Round(seconds / Frame); i++)
            {
                _now += Frame;
                Time.unscaledTime = _now;
                Time.realtimeSinceStartup = _now;
                _mod.OnUpdate();
            }
        }

        /// <summary>
        /// A new avatar with every number 2 but a total mass of 20, switched to as the game does.
        /// </summary>
        public static Avatar Spawn(string name)
        {
            Avatar avatar = new Avatar(name);
            foreach (PropertyInfo property in typeof(Avatar).GetProperties().Where(p => p.PropertyType == typeof(float)))
            {
                property.SetValue(avatar, 2f);
            }
            avatar._massTotal = 20f;
            Player.Avatar = avatar;
            Hooking.OnSwitchAvatarPostfix?.Invoke(avatar);
            return avatar;
        }

        /// <summary>
        /// Every toggle on, Reset everything, a new avatar settled in, and the log emptied.
        /// </summary>
        public static Avatar Begin(string name)
        {
            foreach (BoolElement toggle in Menu().Elements.OfType<BoolElement>().Where(b => !b.Value))
            {
                toggle.Toggle();
            }
            Find<FunctionElement>(Menu(), "Reset everything").Press();
            Avatar avatar = Spawn(name);
            Advance(3f);
            Log.GetStringBuilder().Clear();
            return avatar;
        }

        // ---------------------------------------------------------------
        // MENU
        // ---------------------------------------------------------------

        public static Page Menu(params string[] path)
        {
            Page page = Find<Page>(Page.Root, "AvatarStatsChanger");
            foreach (string name in path)
            {
                page = Find<Page>(page, name);
            }
            return page;
        }

        public static T Find<T>(Page page, string name) where T : Element
        {
            return page.Elements.OfType<T>().Single(e => e.ElementName == name);
        }

        /// <summary>
        /// The rows of a stat page, one per step.
        /// </summary>
        public static FloatElement[] Rows(Page page)
        {
            return page.Elements.OfType<FloatElement>().ToArray();
        }

        public static void Toggle(string name)
        {
            Find<BoolElement>(Menu(), name).Toggle();
        }
    }
}
