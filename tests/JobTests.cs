// One test for each thing the mod does, through the menu as a player uses it.
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.VRMK;
using Xunit;

namespace AvatarStatsChanger.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another. These share the static host,
    /// Settings and the preference file, so they must not overlap.
    /// </summary>
    [Collection("Mod")]
    public class JobTests
    {
        /// <summary>
        /// The same relative path the preference code writes, so the tests read what the mod saved.
        /// </summary>
        private const string Prefs = "UserData/MelonPreferences.cfg";

        [Fact]
        public void Load_LogsAndBuildsTheMenu()
        {
            Assert.Contains("AvatarStatsChanger loaded. Open BoneMenu -> AvatarStatsChanger.", Host.StartLog);
            Assert.DoesNotContain("stat not found", Host.StartLog);
            Assert.Equal(new[] { "Avatar Stats", "Avatar Mass", "Presets", "Enabled", "Apply on avatar change", "Refresh body after change", "Reset everything" },
                Host.Menu().Elements.Select(e => e.ElementName));
            Assert.Equal(new[] { "Agility", "Strength Upper", "Strength Lower", "Vitality", "Speed", "Intelligence" },
                Host.Menu("Avatar Stats").Elements.Select(e => e.ElementName));
            Assert.Equal(new[] { "Chest Mass", "Pelvis Mass", "Head Mass", "Arm Mass", "Leg Mass" },
                Host.Menu("Avatar Mass").Elements.Select(e => e.ElementName));
            Assert.Equal(Enumerable.Range(1, 6).Select(i => "Preset " + i), Host.Menu("Presets").Elements.Select(e => e.ElementName));
        }

        [Fact]
        public void EditStat_MovesByTheRowsStepWithinRange()
        {
            Avatar avatar = Host.Begin("Edit");
            FloatElement[] rows = Host.Rows(Host.Menu("Avatar Stats", "Agility"));

            // The avatar's own value is 2, as the load and reset tests show. Stepping rows[1] up
            // gives 12, a step of 10, and every row of the stat follows. Touched[0] belongs to
            // Agility, the first stat listed.
            rows[1].Step(1);

            Assert.All(rows, r => Assert.Equal(12f, r.Value));
            Assert.Equal(12f, avatar._agility);
            Assert.True(Settings.Touched[0].Value);

            // One step down from 12 is expected to stop at 0 rather than go below it.
            rows[3].Step(-1);

            Assert.All(rows, r => Assert.Equal(0f, r.Value));
            Assert.Equal(0f, avatar._agility);
        }

        [Fact]
        public void EditPartMass_TotalFollowsThePartsThenComesBack()
        {
            Avatar avatar = Host.Begin("Mass");
            FloatElement[] rows = Host.Rows(Host.Menu("Avatar Mass", "Leg Mass"));

            // While a part is changed the total is expected to be rebuilt with arms and legs
            // counted twice: 2 + 2 + 2 + 2·2 + 2·3 = 16.
            rows[0].Step(1);

            Assert.Equal(3f, avatar._massLeg);
            Assert.Equal(2f + 2f + 2f + 2f * 2f + 2f * 3f, avatar._massTotal);

            rows[0].Step(-1);

            // Stepping back restores the avatar's own total of 20, not a rebuilt 2 + 2 + 2 + 4 + 4
            // = 14.
            Assert.Equal(20f, avatar._massTotal);
        }

        [Fact]
        public void SetToOne_SetsValueRowsAndAvatar()
        {
            Avatar avatar = Host.Begin("One");
            Page page = Host.Menu("Avatar Stats", "Vitality");

            Host.Find<FunctionElement>(page, "Set to 1.0").Press();

            Assert.All(Host.Rows(page), r => Assert.Equal(1f, r.Value));
            Assert.Equal(1f, avatar._vitality);
        }

        [Fact]
        public void LoadFromAvatar_BringsBackTheFirstSeenNumber()
        {
            Avatar avatar = Host.Begin("Own");
            Page page = Host.Menu("Avatar Stats", "Speed");
            // The step moves the value away from 2. The button must then bring back 2 and clear
            // Touched[4], Speed's flag.
            Host.Rows(page)[2].Step(1);

            Host.Find<FunctionElement>(page, "Load from avatar's loaded value").Press();

            Assert.All(Host.Rows(page), r => Assert.Equal(2f, r.Value));
            Assert.Equal(2f, avatar._speed);
            Assert.False(Settings.Touched[4].Value);
        }

        [Fact]
        public void Enabled_OffRestoresAndBlocksEdits_OnAppliesAgain()
        {
            Avatar avatar = Host.Begin("Enabled");
            FloatElement[] rows = Host.Rows(Host.Menu("Avatar Mass", "Chest Mass"));
            rows[0].Step(1);

            // Advancing first lets pending work finish, so the cleared log holds only what turning
            // the switch off causes.
            Host.Advance(0.5f);
            Host.Log.GetStringBuilder().Clear();
            Host.Toggle("Enabled");
            Host.Advance(0.5f);
            // With the mod off, this step is expected to change neither the chest nor the total (2
            // and 20). It still marks Touched[6], the chest entry that follows the six stats.
            // Turning the mod on again writes 4.
            rows[0].Step(1);

            Assert.Contains("PhysicsRig.SetBodyMassDistribution", Host.Log.ToString());
            Assert.Equal(2f, avatar._massChest);
            Assert.Equal(20f, avatar._massTotal);
            Assert.True(Settings.Touched[6].Value);

            Host.Toggle("Enabled");

            Assert.Equal(4f, avatar._massChest);
        }

        [Fact]
        public void ApplyOnAvatarChange_ReachesSwitchedAndReloadedAvatars()
        {
            Host.Begin("Before");
            Host.Rows(Host.Menu("Avatar Stats", "Intelligence"))[1].Step(1);
            Avatar switched = Host.Spawn("Switched");
            // Set before any update runs, so the mod is expected to treat 7 as the new avatar's
            // own number and show it in the rows it has not touched.
            switched._strengthUpper = 7f;

            Host.Advance(3f);

            Assert.Equal(12f, switched._intelligence);
            Assert.All(Host.Rows(Host.Menu("Avatar Stats", "Strength Upper")), r => Assert.Equal(7f, r.Value));

            // A new object under the same name, announced only through the level hook. The changed
            // Intelligence must still reach it within 0.2 s.
            Avatar reloaded = new Avatar("Switched");
            Player.Avatar = reloaded;
            Hooking.OnLevelLoaded(new LevelInfo());
            Host.Advance(0.2f);

            Assert.Equal(12f, reloaded._intelligence);
        }

        [Fact]
        public void RefreshBody_OnceAfterTheLastWrite_NoneWhenOff()
        {
            Avatar avatar = Host.Begin("Body");
            FloatElement[] rows = Host.Rows(Host.Menu("Avatar Stats", "Strength Lower"));
            rows[0].Step(1);
            Host.Advance(0.2f);
            rows[0].Step(1);
            // Two writes 0.2 s apart, then 0.3 s of quiet: nothing may be logged yet.
            Host.Advance(0.3f);

            Assert.Equal("", Host.Log.ToString());

            // At 0.4 s after the last write, one refresh runs for both writes, in this fixed order
            // of rig calls.
            Host.Advance(0.1f);

            Assert.Equal(new[] { "PhysicsRig.SetAvatar Body", "RemapRig.SetAvatar Body", "ControllerRig.SetAvatar Body", "PhysicsRig.CalibrateJoints Body",
                "PhysicsRig.SetBodyMassDistribution", "PhysicsRig.UpdateTotalDerivatives" }, Host.Log.ToString().Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd()));

            Host.Toggle("Refresh body after change");
            Host.Log.GetStringBuilder().Clear();
            // With refresh off, the value still moves, 2 + 1 + 1 + 1 = 5, but no rig call may
            // happen.
            rows[0].Step(1);
            Host.Advance(1f);

            Assert.DoesNotContain("Rig.", Host.Log.ToString());
            Assert.Equal(5f, avatar._strengthLower);
        }

        [Fact]
        public void ResetEverything_GivesTheAvatarItsOwnNumbersBack()
        {
            Avatar avatar = Host.Begin("Reset");
            Host.Rows(Host.Menu("Avatar Stats", "Agility"))[0].Step(1);
            Host.Rows(Host.Menu("Avatar Mass", "Head Mass"))[0].Step(1);

            Host.Find<FunctionElement>(Host.Menu(), "Reset everything").Press();

            Assert.DoesNotContain(Settings.Touched, t => t.Value);
            Assert.Equal(2f, avatar._agility);
            Assert.Equal(20f, avatar._massTotal);
            Assert.All(Host.Rows(Host.Menu("Avatar Mass", "Head Mass")), r => Assert.Equal(2f, r.Value));
        }

        [Fact]
        public void Presets_SaveLoadClear()
        {
            Avatar avatar = Host.Begin("Presets");
            Page stat = Host.Menu("Avatar Stats", "Agility");
            Page page = Host.Menu("Presets", "Preset 1");
            Host.Rows(stat)[0].Step(1);

            // The expected label shows "|" as a space and ends with the result of the last action.
            Host.Find<StringElement>(page, "Name").Type("Fast|One");
            Host.Find<FunctionElement>(page, "Save current values here").Press();
            // Loading the avatar's value first puts the stat back to 2, so the 3 afterwards can
            // only have come from the preset.
            Host.Find<FunctionElement>(stat, "Load from avatar's loaded value").Press();
            Host.Find<FunctionElement>(page, "Load this preset").Press();

            Assert.Equal("Slot 1: Fast One  (loaded)", page.Elements[0].ElementName);
            Assert.True(Settings.Touched[0].Value);
            Assert.All(Host.Rows(stat), r => Assert.Equal(3f, r.Value));
            Assert.Equal(3f, avatar._agility);

            Host.Find<FunctionElement>(page, "Clear this slot").Press();
            Assert.Equal("Slot 1: (empty)  (cleared)", page.Elements[0].ElementName);
            Host.Find<FunctionElement>(page, "Load this preset").Press();
            Assert.Equal("Slot 1: (empty)  (nothing to load)", page.Elements[0].ElementName);

            // An empty name is expected to save under the slot's default "Preset 1".
            Host.Find<StringElement>(page, "Name").Type("");
            Host.Find<FunctionElement>(page, "Save current values here").Press();
            Assert.Equal("Slot 1: Preset 1  (saved)", page.Elements[0].ElementName);
        }

        [Fact]
        public void Settings_SavedOnce1_5sAfterTheLastChange_ReadAtTheNextStart()
        {
            Host.Begin("Saved");
            FloatElement[] rows = Host.Rows(Host.Menu("Avatar Mass", "Pelvis Mass"));
            // Turned off here and read back as off after the restart.
            Host.Toggle("Apply on avatar change");
            // 103 is the avatar's 2 plus 100 from one step of rows[3] plus 1 from rows[0].
            rows[3].Step(1);
            Host.Advance(1f);
            rows[0].Step(1);
            Host.Advance(1f);

            // One second after the last change the file must not hold the new value yet.
            Assert.DoesNotContain("Value_PelvisMass = 10", File.ReadAllText(Prefs));

            // 1.6 s after the last change, past the 1.5 s delay, the single save has been written.
            Host.Advance(0.6f);

            Assert.Contains("Value_PelvisMass = 103.0", File.ReadAllText(Prefs));
            Assert.Contains("Override_PelvisMass = true", File.ReadAllText(Prefs));

            // Starting again rebuilds the mod, which reads the values back from the file.
            Host.Start();
            Avatar avatar = Host.Spawn("Restarted");
            Host.Advance(1f);

            Assert.False(Host.Find<BoolElement>(Host.Menu(), "Apply on avatar change").Value);
            Assert.All(Host.Rows(Host.Menu("Avatar Mass", "Pelvis Mass")), r => Assert.Equal(103f, r.Value));
            Assert.Equal(103f, avatar._massPelvis);
        }

        [Fact]
        public void ChangesStayOn_WrittenAgainWhenTheGameMovesThem()
        {
            Host.Begin("Kept");
            Host.Toggle("Apply on avatar change");
            Host.Rows(Host.Menu("Avatar Mass", "Arm Mass"))[0].Step(1);
            Avatar avatar = Host.Spawn("Unapplied");

            // Even with "Apply on avatar change" off, the changed arm mass is expected on the new
            // avatar within a second.
            Host.Advance(1f);

            Assert.Equal(3f, avatar._massArm);

            // A value the game moves is expected to be written back to 3 on a later update.
            avatar._massArm = 9f;
            Host.Advance(1f);

            Assert.Equal(3f, avatar._massArm);
        }
    }
}
