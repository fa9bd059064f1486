/*
 * Lets the player override the current avatar's stat and part-mass floats from BoneMenu and keeps
 * those overrides in MelonPreferences. AvatarEditor finds the avatar's float properties by
 * reflection once, snapshots each avatar's values the first time it is seen (keyed by native
 * pointer), and writes back either the overridden settings or that snapshot, recomputing total
 * mass when part masses differ. A write that changes anything arms a rig refresh 0.35 s later,
 * which Tick runs; it calls SetAvatar and calibration methods on the rigs by reflection and then
 * re-applies the values. Main hooks avatar switches and level loads to ScheduleApply and drives
 * both Tick methods every frame. Settings owns the preference entries, the menu rows that mirror
 * them, a debounced save and six string-encoded preset slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

[assembly: MelonInfo(typeof(AvatarStatsChanger.Main), "AvatarStatsChanger", "1.0.0", "ModAuthor", null)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace AvatarStatsChanger
{
    // =====================================================================
    // AVATAR STAT CHANGER
    //
    // Lets the stats and part masses of the current avatar be set by hand
    // from BoneMenu. Properties are found on the avatar by reflection, the
    // avatar's own values are remembered so they can be restored, and the
    // rigs can be told to pick the avatar up again after a change.
    // =====================================================================
    internal static class AvatarEditor
    {
        // ---------------------------------------------------------------
        // CONSTANTS
        // ---------------------------------------------------------------

        public const int Count = 11;

        /// <summary>
        /// Index order here is shared by Names, Tokens, PrefIds and the Settings arrays; indices
        /// 0–5 are stats and 6–10 are part masses, ranges that ApplyTo and BuildMenu hard-code.
        /// </summary>
        public static readonly string[] Labels = new string[Count]
        {
            "Agility", "Strength Upper", "Strength Lower", "Vitality", "Speed", "Intelligence",
            "Chest Mass", "Pelvis Mass", "Head Mass", "Arm Mass", "Leg Mass",
        };

        // Property names, lower case and without leading underscores.
        private static readonly string[] Names = new string[Count]
        {
            "agility", "strengthupper", "strengthlower", "vitality", "speed", "intelligence",
            "masschest", "masspelvis", "masshead", "massarm", "massleg",
        };

        // Words used to find a stat when its exact name is not present.
        private static readonly string[][] Tokens = new string[Count][]
        {
            new string[] { "agility" },
            new string[] { "strength", "upper" },
            new string[] { "strength", "lower" },
            new string[] { "vitality" },
            new string[] { "speed" },
            new string[] { "intelligence" },
            new string[] { "mass", "chest" },
            new string[] { "mass", "pelvis" },
            new string[] { "mass", "head" },
            new string[] { "mass", "arm" },
            new string[] { "mass", "leg" },
        };

        // ---------------------------------------------------------------
        // LOOKUPS
        // ---------------------------------------------------------------

        private static readonly PropertyInfo[] _loaded = new PropertyInfo[Count];
        /// <summary>
        /// For each index, the first readable float whose lowercased name matches Names without a
        /// leading underscore; reads and writes go through _loaded instead, which holds the
        /// writable underscore-prefixed match or the token fallback.
        /// </summary>
        private static readonly PropertyInfo[] _computed = new PropertyInfo[Count];
        /// <summary>
        /// Writable float named "_masstotal" (case-insensitive, underscore included); null disables
        /// total-mass handling in ApplyTo and leaves the extra originals slot NaN.
        /// </summary>
        private static PropertyInfo _massTotalProp;
        /// <summary>
        /// Set before the scan starts, so the property scan runs at most once per process.
        /// </summary>
        private static bool _resolved;

        // The values each avatar had the first time it was seen, keyed by
        // the native pointer so two wrappers over one object count as one
        // avatar.
        private static readonly Dictionary<long, float[]> _orig = new Dictionary<long, float[]>();

        /// <summary>
        /// Only readable, non-indexed float properties qualify; writability is checked by callers
        /// because the derived match only needs to be readable.
        /// </summary>
        private static bool IsFloat(PropertyInfo pi)
        {
            return pi.PropertyType == typeof(float) && pi.CanRead && pi.GetIndexParameters().Length == 0;
        }

        /// <summary>
        /// Exact matching lowercases a name, strips every leading underscore and compares with
        /// Names, so "_StrengthUpper" becomes "strengthupper" and matches index 1; when the name
        /// had an underscore and is writable it fills _loaded, otherwise it fills _computed, first
        /// hit winning in each case.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }
            _resolved = true;

            PropertyInfo[] props = typeof(Avatar).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo pi in props)
            {
                // The comparison keeps the underscore, so a property called "MassTotal" would not
                // be picked up here.
                if (pi.CanWrite && IsFloat(pi) && pi.Name.ToLowerInvariant() == "_masstotal")
                {
                    _massTotalProp = pi;
                    break;
                }
            }

            for (int i = 0; i < Count; i++)
            {
                PropertyInfo matched = null;
                PropertyInfo derived = null;

                foreach (PropertyInfo pi in props)
                {
                    if (!IsFloat(pi))
                    {
                        continue;
                    }
                    string name = pi.Name.ToLowerInvariant();
                    bool storage = name.StartsWith("_");
                    // TrimStart removes all leading underscores, so "__agility" and "agility" both
                    // reach this comparison as "agility".
                    if (name.TrimStart('_') != Names[i])
                    {
                        continue;
                    }

                    if (storage && pi.CanWrite && matched == null)
                    {
                        matched = pi;
                    }
                    if (!storage && derived == null)
                    {
                        derived = pi;
                    }
                }

                // Unknown spelling: take the shortest writable float that
                // contains every word of the label.
                if (matched == null)
                {
                    // Fallback picks the shortest writable float whose lowercased name contains
                    // every token in any order; for Arm Mass a 8-letter "_massarm" beats any
                    // longer name containing both "mass" and "arm", and ties keep the earlier
                    // property because the test is strictly less-than.
                    int bestLen = int.MaxValue;
                    foreach (PropertyInfo pi in props)
                    {
                        if (!IsFloat(pi) || !pi.CanWrite)
                        {
                            continue;
                        }
                        string name = pi.Name.ToLowerInvariant();
                        bool all = true;
                        foreach (string token in Tokens[i])
                        {
                            if (!name.Contains(token))
                            {
                                all = false;
                            }
                        }
                        if (all && name.Length < bestLen)
                        {
                            bestLen = name.Length;
                            matched = pi;
                        }
                    }
                }

                // Stored even when null; a null entry makes OriginalsFor record NaN and ApplyTo
                // skip that index.
                _loaded[i] = matched;
                _computed[i] = derived;

                // Because Resolve runs once, each missing stat is warned about once per process.
                if (matched == null)
                {
                    MelonLogger.Warning("[AvatarStatsChanger] stat not found on the avatar: " + Labels[i]);
                }
            }
        }

        /// <summary>
        /// Any exception from reading Player.Avatar is treated the same as having no avatar.
        /// </summary>
        private static Avatar CurrentAvatar()
        {
            try
            {
                return Player.Avatar;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The snapshot is taken on the first call for an avatar and returned unchanged afterwards,
        /// so later edits never overwrite it; ApplyTo calls this before writing, which is what
        /// makes the cached numbers the avatar's own values. Slot Count holds total mass, and NaN
        /// marks any value that could not be read.
        /// </summary>
        private static float[] OriginalsFor(Avatar av)
        {
            Resolve();

            // The native pointer identifies the underlying object, so different managed wrappers
            // around one avatar share one entry.
            long key = av.Pointer.ToInt64();
            float[] stored;
            if (_orig.TryGetValue(key, out stored))
            {
                return stored;
            }

            float[] values = new float[Count + 1];
            for (int i = 0; i < Count; i++)
            {
                values[i] = float.NaN;
                if (_loaded[i] != null)
                {
                    try
                    {
                        values[i] = (float)_loaded[i].GetValue(av, null);
                    }
                    catch (Exception) { }
                }
            }
            values[Count] = float.NaN;
            if (_massTotalProp != null)
            {
                try
                {
                    values[Count] = (float)_massTotalProp.GetValue(av, null);
                }
                catch (Exception) { }
            }
            // Keeps the cache bounded by dropping every entry once it grows past 20; any avatar
            // seen afterwards is snapshotted again from whatever values it holds at that moment.
            if (_orig.Count > 20)
            {
                _orig.Clear();
            }
            _orig[key] = values;

            return values;
        }

        /// <summary>
        /// Returns NaN when there is no avatar or the read fails; callers use NaN to mean
        /// "unknown". A cache hit returns without calling Resolve.
        /// </summary>
        public static float GetOriginal(int index)
        {
            Avatar av = CurrentAvatar();
            if (av == null)
            {
                return float.NaN;
            }
            float[] stored;
            if (_orig.TryGetValue(av.Pointer.ToInt64(), out stored))
            {
                return stored[index];
            }
            try
            {
                return OriginalsFor(av)[index];
            }
            catch (Exception)
            {
                return float.NaN;
            }
        }

        // ---------------------------------------------------------------
        // APPLY
        // ---------------------------------------------------------------

        public static void ApplyToCurrent()
        {
            // A write that changed something pushes _refreshAt to 0.35 s from now, so a burst of
            // edits ends in a single rig refresh after the last one.
            Avatar av = CurrentAvatar();
            if (av == null)
            {
                return;
            }
            if (!Settings.Enabled.Value)
            {
                return;
            }
            try
            {
                if (ApplyTo(av, false))
                {
                    _refreshAt = Time.unscaledTime + 0.35f;
                }
            }
            catch (Exception e)
            {
                MelonLogger.Error("[AvatarStatsChanger] apply failed: " + e);
            }
        }

        /// <summary>
        /// Unlike ApplyToCurrent this ignores Enabled, since it is what switching the mod off
        /// calls.
        /// </summary>
        public static void RestoreOriginals()
        {
            Avatar av = CurrentAvatar();
            if (av == null)
            {
                return;
            }
            try
            {
                if (ApplyTo(av, true))
                {
                    _refreshAt = Time.unscaledTime + 0.35f;
                }
            }
            catch (Exception e)
            {
                MelonLogger.Error("[AvatarStatsChanger] restore failed: " + e);
            }
        }

        private static bool AnyTouched()
        {
            for (int i = 0; i < Count; i++)
            {
                if (Settings.Touched[i].Value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With restore true every resolved index gets its snapshot; otherwise overridden indices
        /// get their setting and the rest get the snapshot. Only values that differ from what the
        /// avatar currently holds are written, and the return value reports whether any write
        /// happened, which decides whether a rig refresh is armed.
        /// </summary>
        private static bool ApplyTo(Avatar av, bool restore)
        {
            float[] originals = OriginalsFor(av);

            // Values to write. Anything untouched keeps whatever the avatar
            // had, so the mod only moves what someone actually changed.
            float[] values = new float[Count];
            bool wrote = false;

            for (int i = 0; i < Count; i++)
            {
                // Starting from the snapshot means a stat whose override was just cleared is
                // written back to the avatar's own number.
                values[i] = originals[i];
                if (_loaded[i] == null || float.IsNaN(originals[i]))
                {
                    continue;
                }
                if (!restore && Settings.Touched[i].Value)
                {
                    values[i] = Settings.Value[i].Value;
                }
                try
                {
                    if (Mathf.Approximately((float)_loaded[i].GetValue(av, null), values[i]))
                    {
                        continue;
                    }
                    _loaded[i].SetValue(av, values[i], null);
                    wrote = true;
                }
                catch (Exception e)
                {
                    // Note keys on the label, so a repeatedly failing setter is logged only the
                    // first time.
                    Note("set " + Labels[i], "[AvatarStatsChanger] could not set " + Labels[i] + ": " + e.Message);
                }
            }

            // Total mass is the sum of the part masses. Recompute it whenever
            // any part mass differs from the avatar's own.
            bool partKnown = _massTotalProp != null && !float.IsNaN(originals[Count]);
            // Total mass is handled only when the total property and all five part-mass snapshots
            // are known.
            for (int i = 6; i <= 10; i++)
            {
                if (float.IsNaN(originals[i]))
                {
                    partKnown = false;
                }
            }
            if (partKnown)
            {
                bool partChanged = false;
                for (int i = 6; i <= 10; i++)
                {
                    if (!Mathf.Approximately(values[i], originals[i]))
                    {
                        partChanged = true;
                    }
                }
                // Without part changes the total returns to the snapshot. Example: chest 10,
                // pelvis 8, head 5, arm 3 and leg 6 give 10 + 8 + 5 + 6 + 12 = 41.
                float total = originals[Count];
                if (partChanged)
                {
                    // chest + pelvis + head + 2 * arm + 2 * leg
                    total = values[6] + values[7] + values[8] + 2.0f * values[9] + 2.0f * values[10];
                }
                try
                {
                    // Like the stats, the total is written only when it differs, so an unchanged
                    // total does not count as a write.
                    if (!Mathf.Approximately((float)_massTotalProp.GetValue(av, null), total))
                    {
                        _massTotalProp.SetValue(av, total, null);
                        wrote = true;
                    }
                }
                catch (Exception e)
                {
                    Note("set masstotal", "[AvatarStatsChanger] could not set total mass: " + e.Message);
                }
            }

            return wrote;
        }

        /// <summary>
        /// Keys already logged, in the forms "set &lt;label&gt;", "set masstotal" and "invoke
        /// &lt;method&gt;".
        /// </summary>
        private static readonly HashSet<string> _noted = new HashSet<string>();

        private static void Note(string key, string message)
        {
            if (_noted.Add(key))
            {
                MelonLogger.Warning(message);
            }
        }

        /// <summary>
        /// Selects the first public instance method with the given name and argument count whose
        /// parameter types accept the runtime types of the arguments, then invokes it. Returns
        /// false when nothing matches or anything throws, including a null argument failing at
        /// GetType; failures are logged once per method name.
        /// </summary>
        private static bool TryInvoke(object target, string method, params object[] args)
        {
            try
            {
                Type[] types = new Type[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    types[i] = args[i].GetType();
                }
                MethodInfo found = null;
                foreach (MethodInfo mi in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (mi.Name != method)
                    {
                        continue;
                    }
                    ParameterInfo[] ps = mi.GetParameters();
                    if (ps.Length != args.Length)
                    {
                        continue;
                    }
                    bool ok = true;
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (!ps[i].ParameterType.IsAssignableFrom(types[i]))
                        {
                            ok = false;
                        }
                    }
                    if (ok)
                    {
                        found = mi;
                        break;
                    }
                }
                if (found == null)
                {
                    return false;
                }
                found.Invoke(target, args);
                return true;
            }
            catch (Exception e)
            {
                Note("invoke " + method, "[AvatarStatsChanger] " + target.GetType().Name + "." + method + " failed: " + e.Message);
                return false;
            }
        }

        // Make the rigs pick the avatar up again, then recalibrate the
        // physics rig.
        private static void Refresh(Avatar av)
        {
            // The three rig getters share one try block, so if any of them throws, SetAvatar is
            // called on none of them.
            if (Settings.RigRefresh.Value)
            {
                object[] rigs = null;
                try
                {
                    rigs = new object[] { Player.PhysicsRig, Player.RemapRig, Player.ControllerRig };
                }
                catch (Exception) { }
                if (rigs != null)
                {
                    foreach (object rig in rigs)
                    {
                        if (rig != null)
                        {
                            TryInvoke(rig, "SetAvatar", av);
                        }
                    }
                }
            }

            // The edits go back on after SetAvatar.
            try
            {
                // Passing !Enabled restores the snapshot while the mod is switched off and
                // re-applies overrides otherwise; the result is ignored so a refresh never arms
                // another refresh.
                ApplyTo(av, !Settings.Enabled.Value);
            }
            catch (Exception) { }

            if (Settings.RigRefresh.Value)
            {
                try
                {
                    object body = Player.PhysicsRig;
                    if (body != null)
                    {
                        // Each call is attempted on its own, so a missing or failing method does
                        // not stop the next.
                        TryInvoke(body, "CalibrateJoints", av);
                        TryInvoke(body, "SetBodyMassDistribution");
                        TryInvoke(body, "UpdateTotalDerivatives");
                    }
                }
                catch (Exception) { }
            }
        }

        // ---------------------------------------------------------------
        // PENDING WORK
        // ---------------------------------------------------------------

        // Scheduled applies run at a few delays after a change, and the menu
        // is refreshed once the last one has run.
        private static readonly List<float> _schedule = new List<float>();
        /// <summary>
        /// Time at which Refresh should run; -1 means none is pending.
        /// </summary>
        private static float _refreshAt = -1f;
        /// <summary>
        /// Set by ScheduleApply so the menu is re-synced once the last scheduled apply has run.
        /// </summary>
        private static bool _uiDirty;

        /// <summary>
        /// Each call appends three retries at 0.1, 0.8 and 2.5 s; calls in quick succession all
        /// stack, and every entry still runs.
        /// </summary>
        public static void ScheduleApply()
        {
            float t = Time.unscaledTime;
            _schedule.Add(t + 0.10f);
            _schedule.Add(t + 0.80f);
            _schedule.Add(t + 2.50f);
            _uiDirty = true;
        }

        public static void Tick()
        {
            float now = Time.unscaledTime;

            // Walks backwards because due entries are removed in place; several entries due in the
            // same frame each trigger an apply, though later ones find nothing left to write.
            for (int i = _schedule.Count - 1; i >= 0; i--)
            {
                if (_schedule[i] > now)
                {
                    continue;
                }
                _schedule.RemoveAt(i);
                if (Settings.AutoApply.Value)
                {
                    ApplyToCurrent();
                }
                // Re-syncing after the final apply lets rows for untouched stats show the new
                // avatar's snapshot.
                if (_uiDirty && _schedule.Count == 0)
                {
                    _uiDirty = false;
                    Settings.RefreshElements();
                }
            }

            // Clears the pending time before refreshing, so a failing refresh is not retried every
            // frame.
            if (_refreshAt > 0.0f && now >= _refreshAt)
            {
                _refreshAt = -1.0f;
                Avatar av = CurrentAvatar();
                if (av != null)
                {
                    try
                    {
                        Refresh(av);
                    }
                    catch (Exception e)
                    {
                        MelonLogger.Error("[AvatarStatsChanger] refresh failed: " + e);
                    }
                }
            }

            // Once a second, re-apply the edits when anything is touched.
            if (now >= _watchAt)
            {
                // The watch runs whether or not AutoApply is on; because ApplyTo writes only
                // differing values, it does nothing when the avatar already matches the settings.
                _watchAt = now + 1.0f;
                if (Settings.Enabled.Value && AnyTouched())
                {
                    ApplyToCurrent();
                }
            }
        }

        /// <summary>
        /// Starts at 0, so the first Tick runs the watch immediately.
        /// </summary>
        private static float _watchAt;
    }

    public class Main : MelonMod
    {
        /// <summary>
        /// Rate-limits tick error logging to one message per 5 s of real time; errors inside that
        /// window are not logged.
        /// </summary>
        private float _nextErrorLog;

        /// <summary>
        /// Init must run before BuildMenu and before any Tick, because both read the preference
        /// entries it creates.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Settings.Init();
            Hooking.OnSwitchAvatarPostfix += (_) => AvatarEditor.ScheduleApply();
            Hooking.OnLevelLoaded += (_) => AvatarEditor.ScheduleApply();
            Settings.BuildMenu();
            MelonLogger.Msg("AvatarStatsChanger loaded. Open BoneMenu -> AvatarStatsChanger.");
        }

        /// <summary>
        /// An exception in AvatarEditor.Tick skips Settings.Tick for that frame.
        /// </summary>
        public override void OnUpdate()
        {
            try
            {
                AvatarEditor.Tick();
                Settings.Tick();
            }
            catch (Exception e)
            {
                float t = Time.realtimeSinceStartup;
                if (t > _nextErrorLog)
                {
                    _nextErrorLog = t + 5.0f;
                    MelonLogger.Error("[AvatarStatsChanger] tick error: " + e);
                }
            }
        }
    }

    // ---------------------------------------------------------------------
    // SETTINGS
    //
    // MelonPreferences entries for every value, the BoneMenu pages and the
    // preset slots.
    // ---------------------------------------------------------------------
    public static class Settings
    {
        private static MelonPreferences_Category _cat;
        /// <summary>
        /// True while SyncRows sets row values, so OnRowChanged ignores any callback that
        /// programmatic writes produce and does not mark them as user edits.
        /// </summary>
        private static bool _suppress;
        /// <summary>
        /// Time of the next pending preferences save; -1 means none is pending.
        /// </summary>
        private static float _saveAt = -1f;

        public const int SlotCount = 6;

        // Increment steps shown on the stat pages.
        private static readonly float[] Steps = new float[] { 1f, 10f, 50f, 100f };

        /// <summary>
        /// Suffixes of the preference identifiers; renaming one leaves values saved under the old
        /// identifier unread.
        /// </summary>
        private static readonly string[] PrefIds = new string[AvatarEditor.Count]
        {
            "Agility", "StrengthUpper", "StrengthLower", "Vitality", "Speed", "Intelligence",
            "ChestMass", "PelvisMass", "HeadMass", "ArmMass", "LegMass",
        };

        /// <summary>
        /// Defaults to 1.0 and is applied only when the matching Touched flag is set.
        /// </summary>
        public static MelonPreferences_Entry<float>[] Value = new MelonPreferences_Entry<float>[AvatarEditor.Count];
        /// <summary>
        /// False means the avatar's own value is used for that stat.
        /// </summary>
        public static MelonPreferences_Entry<bool>[] Touched = new MelonPreferences_Entry<bool>[AvatarEditor.Count];
        /// <summary>
        /// Identifiers are "PresetV2_1" to "PresetV2_6"; an empty string marks an empty slot.
        /// </summary>
        public static MelonPreferences_Entry<string>[] Slots = new MelonPreferences_Entry<string>[SlotCount];

        public static MelonPreferences_Entry<bool> Enabled;
        public static MelonPreferences_Entry<bool> AutoApply;
        public static MelonPreferences_Entry<bool> RigRefresh;

        public static void Init()
        {
            _cat = MelonPreferences.CreateCategory("AvatarStatsChanger");
            Enabled = _cat.CreateEntry<bool>("Enabled", true);
            AutoApply = _cat.CreateEntry<bool>("ApplyOnAvatarChange", true);
            RigRefresh = _cat.CreateEntry<bool>("RefreshRigAfterChange", true);
            for (int i = 0; i < AvatarEditor.Count; i++)
            {
                Value[i] = _cat.CreateEntry<float>("Value_" + PrefIds[i], 1.0f);
                Touched[i] = _cat.CreateEntry<bool>("Override_" + PrefIds[i], false);
            }
            for (int i = 0; i < SlotCount; i++)
            {
                Slots[i] = _cat.CreateEntry<string>("PresetV2_" + (i + 1).ToString(), "");
            }
        }

        /// <summary>
        /// Debounces saving: each call moves the save to 1.5 s after the latest change, so a run of
        /// edits produces one write.
        /// </summary>
        public static void Dirty()
        {
            _saveAt = Time.realtimeSinceStartup + 1.5f;
        }

        public static void Tick()
        {
            if (_saveAt > 0.0f && Time.realtimeSinceStartup >= _saveAt)
            {
                _saveAt = -1.0f;
                MelonPreferences.Save();
            }
        }

        // ---------------------------------------------------------------
        // MENU
        // ---------------------------------------------------------------

        public static void BuildMenu()
        {
            Page root = Page.Root.CreatePage("AvatarStatsChanger", Color.cyan);

            Page stats = root.CreatePage("Avatar Stats", Color.green);
            // Indices 0–5 go on the stats page and 6–10 on the mass page, matching the Labels
            // order.
            for (int i = 0; i <= 5; i++)
            {
                BuildStatPage(stats, i);
            }
            Page mass = root.CreatePage("Avatar Mass", Color.red);
            for (int i = 6; i <= 10; i++)
            {
                BuildStatPage(mass, i);
            }
            Page presets = root.CreatePage("Presets", Color.magenta);
            for (int i = 0; i < SlotCount; i++)
            {
                BuildPresetPage(presets, i);
            }

            // Switching off writes the snapshot back immediately; switching on re-applies the
            // overrides.
            root.CreateBool("Enabled", Color.white, Enabled.Value, (bool v) =>
            {
                Enabled.Value = v;
                Dirty();
                if (v)
                {
                    AvatarEditor.ApplyToCurrent();
                }
                else
                {
                    AvatarEditor.RestoreOriginals();
                }
            });
            root.CreateBool("Apply on avatar change", Color.white, AutoApply.Value, (bool v) =>
            {
                AutoApply.Value = v;
                Dirty();
            });
            root.CreateBool("Refresh body after change", Color.white, RigRefresh.Value, (bool v) =>
            {
                RigRefresh.Value = v;
                Dirty();
            });
            root.CreateFunction("Reset everything", Color.yellow, ResetAll);

            // Brings every row into line with DisplayValue once all pages exist.
            RefreshElements();
        }

        /// <summary>
        /// Per stat, one row for each increment step; stays null until that stat's page has been
        /// built.
        /// </summary>
        private static readonly FloatElement[][] _rows = new FloatElement[AvatarEditor.Count][];

        private static void BuildStatPage(Page parent, int idx)
        {
            Page page = parent.CreatePage(AvatarEditor.Labels[idx], Color.white);

            // One row per increment step, so a number can be walked up by
            // 1, 10, 50 or 100 with single presses.
            _rows[idx] = new FloatElement[Steps.Length];
            // If no avatar is loaded at build time this falls back to the stored setting, and
            // RefreshElements corrects the rows later.
            float current = DisplayValue(idx);
            for (int s = 0; s < Steps.Length; s++)
            {
                // Every row edits the same value with a different increment, limited to 0–100000;
                // the label is the step truncated to an int, and OnRowChanged keeps sibling rows
                // in step.
                _rows[idx][s] = page.CreateFloat(((int)Steps[s]).ToString(), Color.white, current, Steps[s], 0.0f, 100000.0f, (float v) =>
                {
                    OnRowChanged(idx, v);
                });
            }

            page.CreateFunction("Set to 1.0", Color.white, () =>
            {
                SetValue(idx, 1.0f);
            });
            page.CreateFunction("Load from avatar's loaded value", Color.white, () =>
            {
                LoadOriginal(idx);
            });
        }

        /// <summary>
        /// Example: an untouched Speed whose avatar snapshot is 1.2 shows 1.2; with no avatar or an
        /// unreadable value it shows the stored setting instead.
        /// </summary>
        private static float DisplayValue(int idx)
        {
            if (Touched[idx].Value)
            {
                return Value[idx].Value;
            }
            float current = AvatarEditor.GetOriginal(idx);
            return float.IsNaN(current) ? Value[idx].Value : current;
        }

        /// <summary>
        /// The previous _suppress value is saved and restored, so nested calls keep the outer
        /// state; rows already approximately equal are left alone.
        /// </summary>
        private static void SyncRows(int idx, float v)
        {
            if (_rows[idx] == null)
            {
                return;
            }
            bool old = _suppress;
            _suppress = true;
            try
            {
                for (int s = 0; s < _rows[idx].Length; s++)
                {
                    FloatElement row = _rows[idx][s];
                    if (row != null && !Mathf.Approximately(row.Value, v))
                    {
                        row.Value = v;
                    }
                }
            }
            finally
            {
                _suppress = old;
            }
        }

        public static void RefreshElements()
        {
            for (int i = 0; i < AvatarEditor.Count; i++)
            {
                SyncRows(i, DisplayValue(i));
            }
        }

        /// <summary>
        /// Any user change turns the stat into an override, mirrors it to the other step rows,
        /// schedules a save and applies it at once.
        /// </summary>
        private static void OnRowChanged(int idx, float v)
        {
            if (_suppress)
            {
                return;
            }
            Value[idx].Value = v;
            Touched[idx].Value = true;
            SyncRows(idx, v);
            Dirty();
            AvatarEditor.ApplyToCurrent();
        }

        /// <summary>
        /// Same path as a row edit, used by the "Set to 1.0" button, without the suppression check.
        /// </summary>
        private static void SetValue(int idx, float v)
        {
            Value[idx].Value = v;
            Touched[idx].Value = true;
            SyncRows(idx, v);
            Dirty();
            AvatarEditor.ApplyToCurrent();
        }

        /// <summary>
        /// Does nothing when the snapshot is unknown; otherwise clears the override and keeps the
        /// snapshot in Value, so the preference holds that number and the apply writes it back.
        /// </summary>
        private static void LoadOriginal(int idx)
        {
            float current = AvatarEditor.GetOriginal(idx);
            if (float.IsNaN(current))
            {
                return;
            }
            Touched[idx].Value = false;
            Value[idx].Value = current;
            SyncRows(idx, current);
            Dirty();
            AvatarEditor.ApplyToCurrent();
        }

        /// <summary>
        /// Clears every override flag but keeps the stored values; the apply then writes each
        /// snapshot back and the rows switch to showing it.
        /// </summary>
        private static void ResetAll()
        {
            for (int i = 0; i < AvatarEditor.Count; i++)
            {
                Touched[i].Value = false;
            }
            Dirty();
            AvatarEditor.ApplyToCurrent();
            RefreshElements();
        }

        // ---------------------------------------------------------------
        // PRESETS
        // ---------------------------------------------------------------

        private static string[] _slotNameEdit = new string[SlotCount];
        /// <summary>
        /// Label element at the top of each preset page; its name is rewritten with a status suffix
        /// after each slot action.
        /// </summary>
        private static FunctionElement[] _slotInfo = new FunctionElement[SlotCount];

        /// <summary>
        /// The edited name lives only in _slotNameEdit until the slot is saved; the label's action
        /// is empty, so it serves only as text.
        /// </summary>
        private static void BuildPresetPage(Page parent, int s)
        {
            Page page = parent.CreatePage("Preset " + (s + 1).ToString(), Color.white);

            _slotNameEdit[s] = SlotName(s) ?? ("Preset " + (s + 1).ToString());
            _slotInfo[s] = page.CreateFunction(SlotLabel(s), Color.gray, () => { });
            page.CreateString("Name", Color.white, _slotNameEdit[s], (string v) =>
            {
                _slotNameEdit[s] = v;
            });
            page.CreateFunction("Save current values here", Color.green, () =>
            {
                SavePreset(s);
            });
            page.CreateFunction("Load this preset", Color.cyan, () =>
            {
                LoadPreset(s);
            });
            page.CreateFunction("Clear this slot", Color.red, () =>
            {
                ClearPreset(s);
            });
        }

        // A slot stores its name and the values as one string:
        // "name|value:touched;value:touched;...".
        private static string SlotName(int s)
        {
            string v = Slots[s].Value;
            if (string.IsNullOrEmpty(v))
            {
                return null;
            }
            // The name is everything before the first '|'; with no bar, or a bar at index 0, the
            // whole string is returned. Example: "Fast|1.5:1;..." gives "Fast".
            int bar = v.IndexOf('|');
            return bar > 0 ? v.Substring(0, bar) : v;
        }

        private static string SlotLabel(int s)
        {
            string name = SlotName(s);
            return "Slot " + (s + 1).ToString() + ": " + (name != null ? name : "(empty)");
        }

        /// <summary>
        /// A blank name becomes "Preset n", and any '|' in the name is replaced so it cannot end
        /// the name early.
        /// </summary>
        private static void SavePreset(int s)
        {
            string name = string.IsNullOrWhiteSpace(_slotNameEdit[s]) ? "Preset " + (s + 1).ToString() : _slotNameEdit[s].Replace("|", " ").Trim();
            string[] parts = new string[AvatarEditor.Count];
            for (int i = 0; i < AvatarEditor.Count; i++)
            {
                // Save what the menu is showing, so a value nobody has ever
                // touched comes out as the avatar's own number rather than 1.
                float v = DisplayValue(i);
                // Values use "0.####" in the invariant culture, so 2.5 is written as "2.5" and one
                // third as "0.3333", always with a dot; the flag records whether the stat was an
                // override.
                parts[i] = v.ToString("0.####", CultureInfo.InvariantCulture) + ":" + (Touched[i].Value ? "1" : "0");
            }
            Slots[s].Value = name + "|" + string.Join(";", parts);
            Dirty();
            if (_slotInfo[s] != null)
            {
                _slotInfo[s].ElementName = SlotLabel(s) + "  (saved)";
            }
        }

        /// <summary>
        /// Example: "Fast|2.5:1;1:0" makes Agility 2.5 as an override and Strength Upper 1 as not
        /// overridden, leaving the remaining stats unchanged because their fields are absent.
        /// </summary>
        private static void LoadPreset(int s)
        {
            string raw = Slots[s].Value;
            if (string.IsNullOrEmpty(raw))
            {
                if (_slotInfo[s] != null)
                {
                    _slotInfo[s].ElementName = SlotLabel(s) + "  (nothing to load)";
                }
                return;
            }
            int bar = raw.IndexOf('|');
            // Without a bar the whole string is read as values.
            string[] parts = (bar >= 0 ? raw.Substring(bar + 1) : raw).Split(';');
            for (int i = 0; i < AvatarEditor.Count && i < parts.Length; i++)
            {
                string[] p = parts[i].Split(':');
                float v;
                // An unparseable value becomes 1.0 instead of stopping the load.
                if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    v = 1.0f;
                }
                // Only the exact text "1" restores the override flag; a missing or different flag
                // loads the value without overriding.
                bool t = p.Length > 1 && p[1] == "1";
                // Clamped to the same 0–100000 range the menu rows allow.
                Value[i].Value = Mathf.Clamp(v, 0.0f, 100000.0f);
                Touched[i].Value = t;
            }
            Dirty();
            AvatarEditor.ApplyToCurrent();
            RefreshElements();
            if (_slotInfo[s] != null)
            {
                _slotInfo[s].ElementName = SlotLabel(s) + "  (loaded)";
            }
        }

        /// <summary>
        /// Only the stored string is cleared; the name typed on this page stays in _slotNameEdit
        /// and is used by the next save.
        /// </summary>
        private static void ClearPreset(int s)
        {
            Slots[s].Value = "";
            Dirty();
            if (_slotInfo[s] != null)
            {
                _slotInfo[s].ElementName = SlotLabel(s) + "  (cleared)";
            }
        }
    }
}
