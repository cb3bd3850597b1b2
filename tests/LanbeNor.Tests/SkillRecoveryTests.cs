/*
 * Tests that the local player's death keeps a share of each skill's highest recorded level, that
 * skills below that peak then rise faster, and that the peaks go through save and load as JSON in
 * the player's custom data under Key. The static import of ExperienceTests supplies AsLocal,
 * NewPlayer and Gained. The last two tests call SkillRecoveryRules and SkillPeaks directly.
 */
using System.Linq;
using Xunit;
using static LanbeNor.Tests.ExperienceTests;
using S = Skills.SkillType;

namespace LanbeNor.Tests;

[Collection("Host")]
public sealed class SkillRecoveryTests
{
    /// <summary>
    /// The custom-data key that holds the peak JSON; the tests read it and also write broken JSON
    /// into it.
    /// </summary>
    private const string Key = "evtetia.sysaro.tweaks.skill-peaks.v1";
    private readonly HostFixture host;
    public SkillRecoveryTests(HostFixture host) => this.host = host;

    /// <summary>
    /// Sets the level and the accumulator directly, without a normal raise, and returns the skill
    /// for further checks.
    /// </summary>
    private static Skills.Skill Set(Player player, S type, float level, float accumulator = 0f)
    {
        var skill = player.GetSkills().GetSkill(type);
        (skill.m_level, skill.m_accumulator) = (level, accumulator);
        return skill;
    }

    /// <summary>
    /// Raises the skill by 1 and returns the level gained, as measured by ExperienceTests.Gained.
    /// </summary>
    private static float Raise(Player player, S type) => Gained(player, type, () => player.GetSkills().RaiseSkill(type, 1f));

    // Death of a local player with Swords 60, saved as the game saves the profile.
    private static ZPackage DiedAt60()
    {
        var pkg = new ZPackage();
        // A fresh package over pkg's bytes is returned for the tests to Load.
        AsLocal(player => { Set(player, S.Swords, 60f); player.OnDeath(); player.Save(pkg); });
        return new ZPackage(pkg.GetArray());
    }

    [Fact]
    public void LocalPlayerDeathRetainsShareOfPeaks()
    {
        AsLocal(player =>
        {
            // Swords 60 with accumulator 0.3 and WoodCutting 40 keep 35 percent, so 21 and 14, and
            // the accumulator drops to 0.
            Set(player, S.Swords, 60f, 0.3f);
            Set(player, S.WoodCutting, 40f);
            player.OnDeath();
            Assert.True(player.IsDead());
            var swords = player.GetSkills().GetSkill(S.Swords);
            Assert.Equal(21f, swords.m_level, 2);
            Assert.Equal(0f, swords.m_accumulator);
            Assert.Equal(14f, player.GetSkills().GetSkillLevel(S.WoodCutting), 2);
            // Dying at 50 while the peak is still 60 is expected to leave Swords at 50 instead of
            // cutting it to 21.
            Set(player, S.Swords, 50f);
            player.OnDeath();
            Assert.Equal(50f, player.GetSkills().GetSkillLevel(S.Swords));
        });
        // A player other than the local one loses Swords completely and gets no peak record.
        var other = NewPlayer();
        try
        {
            Set(other, S.Swords, 60f);
            other.OnDeath();
            Assert.Equal(0f, other.GetSkills().GetSkillLevel(S.Swords));
            Assert.False(other.m_customData.ContainsKey(Key));
        }
        finally { UnityEngine.Object.DestroyImmediate(other.gameObject); }
    }

    [Fact]
    public void RelearningAfterDeathIsFasterUpToThePeak()
    {
        var pkg = DiedAt60();
        AsLocal(player =>
        {
            player.Load(pkg);
            Assert.Equal(21f, player.GetSkills().GetSkillLevel(S.Swords), 2);
            // Axes, which has no peak, gains 2 per raise, so Swords' 20 at level 21, 4 at 57 and 2
            // at 60 are 10, 2 and 1 times that.
            Assert.Equal(20f, Raise(player, S.Swords), 2);
            Set(player, S.Swords, 57f);
            Assert.Equal(4f, Raise(player, S.Swords), 2);
            Set(player, S.Swords, 60f);
            Assert.Equal(2f, Raise(player, S.Swords), 2);
            Assert.Equal(2f, Raise(player, S.Axes), 2);
        });
    }

    [Fact]
    public void PeaksAreSavedReloadedAndBadJsonFallsBack()
    {
        var pkg = new ZPackage();
        AsLocal(player =>
        {
            Set(player, S.Swords, 60f);
            player.Save(pkg);
            // Swords is stored under its skill id 1, with the level as a float.
            Assert.Equal("{\"1\":60.0}", player.m_customData[Key]);
        });
        AsLocal(player =>
        {
            // Load then restores the peak of 60 from pkg, so level 21 gains 20 again, the same as
            // after the death.
            Raise(player, S.Swords);
            player.Load(new ZPackage(pkg.GetArray()));
            Set(player, S.Swords, 21f);
            Assert.Equal(20f, Raise(player, S.Swords), 2);
        });
        AsLocal(player =>
        {
            // On save, unreadable JSON is logged and rebuilt from the current skills, which gives
            // Swords 30.
            player.m_customData[Key] = "{not json";
            Set(player, S.Swords, 30f);
            // Mark and LogSince limit the log check to lines written after this point.
            int mark = host.Mark();
            player.Save(new ZPackage());
            Assert.Contains(host.LogSince(mark), line => line.Contains("Could not read saved skill peaks; initializing from current skills."));
            Assert.Equal("{\"1\":30.0}", player.m_customData[Key]);
        });
    }

    [Fact]
    public void RecoveryRulesFollowTheCurve()
    {
        // A peak of 60 keeps 35 percent, which is 21; a NaN or negative peak keeps 0.
        Assert.Equal(21f, SkillRecoveryRules.RetainedLevel(60f, 35f), 4);
        Assert.Equal(0f, SkillRecoveryRules.RetainedLevel(float.NaN, 35f));
        Assert.Equal(0f, SkillRecoveryRules.RetainedLevel(-5f, 35f));
        // Fixes the peak at 60 and the retained share at 35; the expected points are 10 at 15, 6.5
        // at 37.5, 2 at 57, and 1 at the peak and for NaN, with 5.5 at 40.5 when the last argument
        // is 35.
        float Curve(float position, float knee = 90f) => SkillRecoveryRules.Multiplier(position, 60f, 35f, 10f, 3f, knee);
        Assert.Equal(10f, Curve(15f), 4);
        Assert.Equal(6.5f, Curve(37.5f), 4);
        Assert.Equal(2f, Curve(57f), 4);
        Assert.Equal(1f, Curve(60f), 4);
        Assert.Equal(1f, Curve(float.NaN), 4);
        Assert.Equal(5.5f, Curve(40.5f, 35f), 4);
    }

    [Fact]
    public void SkillPeaksKeepValidHighestLevelsThroughJson()
    {
        var peaks = new SkillPeaks();
        // Ids 0 and 999, level 0, levels above 100, NaN and infinity are all dropped; for id 1 the
        // higher 40 beats 30, and id 3 keeps 100.
        foreach (var (id, level) in new[] { (0, 5f), (999, 5f), (2, 0f), (2, 100.5f), (2, float.NaN), (2, float.PositiveInfinity), (1, 40f), (1, 30f), (3, 100f) })
            peaks.Observe(id, level);
        Assert.Equal(new[] { (1, 40f), (3, 100f) }, peaks.Levels.OrderBy(e => e.Key).Select(e => (e.Key, e.Value)));
        // Serialize followed by Read returns the same levels.
        Assert.Equal(peaks.Levels, SkillPeaks.Read(peaks.Serialize()).Levels);
        // JSON null reads as no peaks, and Read applies the same limits: id 0 and level 150 are
        // dropped, which leaves id 2.
        Assert.Empty(SkillPeaks.Read("null").Levels);
        Assert.Equal(new[] { 2 }, SkillPeaks.Read("{\"0\":5,\"1\":150,\"2\":30}").Levels.Keys);
    }
}
