// The rules under the jobs: what a stored preset may hold, and what the menu does with no avatar.
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.VRMK;
using Xunit;

namespace AvatarStatsChanger.Tests
{
    [Collection("Mod")]
    public class RuleTests
    {
        [Fact]
        public void StoredPreset_ReadLeniently()
        {
            Avatar avatar = Host.Begin("Stored");
            Settings.Value[3].Value = 6f;
            Settings.Slots[5].Value = "x:1;-5:1;200000:2";

            Host.Find<FunctionElement>(Host.Menu("Presets", "Preset 6"), "Load this preset").Press();

            // No bar: the whole text is values. An unreadable number is 1, a number out of range is clamped, and
            // only a flag of "1" marks the stat changed.
            Assert.Equal(new[] { 1f, 0f, 100000f }, new[] { Settings.Value[0].Value, Settings.Value[1].Value, Settings.Value[2].Value });
            Assert.Equal(new[] { true, true, false }, new[] { Settings.Touched[0].Value, Settings.Touched[1].Value, Settings.Touched[2].Value });
            Assert.Equal(0f, avatar._strengthUpper);
            Assert.Equal(2f, avatar._strengthLower);
            // Fewer values than stats: the rest stay as they were.
            Assert.Equal(6f, Settings.Value[3].Value);
            Assert.False(Settings.Touched[3].Value);
        }

        [Fact]
        public void NoAvatar_LoadFromAvatarChangesNothing()
        {
            Host.Begin("Gone");
            Page page = Host.Menu("Avatar Stats", "Agility");
            Host.Rows(page)[1].Step(1);
            Player.Avatar = null;

            Host.Find<FunctionElement>(page, "Load from avatar's loaded value").Press();

            Assert.True(Settings.Touched[0].Value);
            Assert.All(Host.Rows(page), r => Assert.Equal(12f, r.Value));
        }
    }
}
