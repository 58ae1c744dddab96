/*
 * Checks the plugin by what reaches the screen while the host plays day 1's evening. The
 * constructor sends the console to a StringWriter, and Seen reads back the timestamped game lines
 * so that the times of spawns, beats, alerts and state changes can be compared. Load writes the
 * config file before loading the plugin, and Dispose destroys every behaviour and lifts the
 * patches made under the "tests" id. Other tests call DuskPool and Reinforcement directly, or make
 * a hook or a spawn fail through Harmony.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using NightsOfTerror;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;
using UnityEngine;
using Xunit;

// One class, so xunit runs the tests one at a time: patches and managers are global. Day 1's quota is 4.
public sealed class Tests : IDisposable {
    /// <summary>
    /// Static because Harmony calls the Fail prefix with no test instance; it is set only around
    /// the steps that must fail.
    /// </summary>
    private static bool failing;
    private readonly StringWriter screen = new StringWriter();
    private readonly Host host = new Host();

    public Tests() { Console.SetOut(screen); }
    public void Dispose() { host.Destroy(); new Harmony("tests").UnpatchSelf(); }

    private void Load(string config = "") {
        Directory.CreateDirectory("BepInEx/config");
        // The path is the one BaseUnityPlugin builds from the GUID, and the header puts every
        // given line in Reinforcements; an empty config leaves all settings at their defaults.
        File.WriteAllText("BepInEx/config/calsatro.nightsofterror.cfg", "[Reinforcements]\n" + config);
        host.Load();
    }
    private void Night() { host.game.NewGame(); host.Step(() => host.game.state == GameState.NIGHT); }
    /// <summary>
    /// Only Screen.Print lines have a digit right after the bracket, as in "[12.35] ...", so log
    /// lines are skipped and the time between the brackets can be parsed.
    /// </summary>
    private List<(float Time, string Text)> Seen(string text) =>
        screen.ToString().Split('\n').Where(line => line.Contains(text) && char.IsDigit(line[1])).Select(line => (float.Parse(line[1..line.IndexOf(']')]), line)).ToList();
    private void AssertNative() {
        Assert.Empty(Seen("Alert"));
        // Native means no alert and a night that starts within one frame of the last beat:
        // CombatManager updates after DaytimeManager, so the tavern check sees the empty field one
        // 0.05 s step later.
        Assert.InRange(Seen("NIGHT")[0].Time - Seen("is beaten").Last().Time, 0f, 0.06f);
    }

    [Fact]
    public void MidnightGroupArrivesAfterTheEveningAndHoldsTheNight() {
        Load();
        Night();
        var spawns = Seen(" spawns ");
        // Day 1's quota is 3 + 1 = 4, and the group adds 2.
        Assert.Equal(4 + 2, spawns.Count);
        // EVENING lasts 10 s, so only the group's spawns come at or after midnight.
        Assert.Equal(2, spawns.Count(spawn => spawn.Time >= Seen("EVENING")[0].Time + 10f));
        Assert.Equal(6, Seen("is beaten").Count);
    }

    [Theory]
    [InlineData(1, 0, 6, "")]
    [InlineData(0, 1, 6, "")]
    [InlineData(0, 0, 1, "")]
    [InlineData(0, 0, 6, "WavePercent = 0")]
    public void NightsLeftNative(int specialDay, int bossDay, int dayLimit, string config) {
        host.daytime.specialDay = specialDay;
        host.daytime.bossDay = bossDay;
        host.daytime.dayLimit = dayLimit;
        Load(config);
        Night();
        AssertNative();
    }

    [Fact]
    public void SettingsComeFromTheConfigFile() {
        Load("RushedArrival = false\nWavePercent = 30");
        Night();
        var group = Seen(" spawns ").Skip(4).ToList();
        Assert.Equal(2, group.Count);
        // 30% of 4 is 1.2, rounded up to 2 foes, which arrive one second apart, give or take a
        // frame.
        Assert.InRange(group[1].Time - group[0].Time, 1f, 1.06f);
    }

    [Theory]
    [InlineData("WavePercent = 25", "1</color> foe ")]
    [InlineData("", "2</color> foes ")]
    public void AlertsAnnounceTheGroupOnceEach(string config, string count) {
        Load(config);
        Night();
        var alerts = Seen("Alert");
        Assert.Equal(2, alerts.Count);
        Assert.Contains(count + "at midnight at (0.0, 224.0)", alerts[0].Text);
        Assert.Contains(count + "arriving at (0.0, 224.0)", alerts[1].Text);
    }

    [Theory]
    [InlineData("dawn")]
    [InlineData("game over")]
    [InlineData("new game")]
    public void ResetLeavesTheGatesNative(string reset) {
        Load();
        Night();
        if (reset == "dawn") { host.Step(() => host.game.state == GameState.DAY); }
        else if (reset == "game over") { host.game.GameOver(); }
        else { host.game.NewGame(); }
        // Day 1's evening must then end straight in NIGHT, so no group survives the reset to hold
        // the gates.
        host.daytime.day = 1;
        host.game.ChangeState(GameState.EVENING);
        host.game.EndDay();
        Assert.Equal(GameState.NIGHT, host.game.state);
    }

    [Fact]
    public void UnloadLeavesTheGameNative() {
        Load();
        MonoBehaviour.Destroy(host.plugin);
        Assert.False(Harmony.HasAnyPatches("calsatro.nightsofterror"));
        Night();
        AssertNative();
    }

    [Fact]
    public void DuskPoolTakesOrdinaryWavesBelowTheDifficulty() {
        MonsterSpawner.Wave Wave(Monster monster) => new MonsterSpawner.Wave { monster = monster };
        Monster first = new Monster(), second = new Monster(), third = new Monster();
        var waves = new[] {
            Wave(first), null, Wave(null), Wave(new Monster { boss = true }), Wave(new Monster { miniBoss = true }),
            Wave(second), Wave(third), Wave(new Monster()),
        };
        var pool = new DuskPool(waves, 7);
        Assert.Equal(3, pool.Count);
        // Only ordinary waves with a monster below index 7 count: first, second and third, at
        // indices 0, 5 and 6. The tier is the index plus 1.
        Assert.Equal((third, 7), pool.Pick(0.5));
        Assert.Equal((second, 6), pool.Pick(0.3));
        Assert.Equal((first, 1), pool.Pick(0.2));
        Assert.Equal(4, new DuskPool(waves, 99).Count);
        Assert.Equal(0, new DuskPool(null, 7).Count);
    }

    [Theory]
    [InlineData(7, 50, 4)]
    [InlineData(-300, 50, 0)]
    [InlineData(int.MaxValue, 100, int.MaxValue)]
    public void GroupSizeIsRoundedUp(int quota, int percent, int size) {
        // 7 at 50% is 3.5, rounded up to 4. A negative quota gives 0, and int.MaxValue at 100%
        // does not overflow.
        Assert.Equal(size, Reinforcement.SizeFromQuota(quota, percent));
    }

    [Fact]
    public void ArrivalsAreSpacedAndClearanceWaitsForTheRest() {
        var group = new Reinforcement(2);
        Assert.True(group.IsDue(0f));
        // While arrivals are owed, an empty field still counts as 1 for clearance, and a field of
        // 3 stays 3.
        Assert.Equal((1, 3), (group.ForClearance(0), group.ForClearance(3)));
        group.Arrived(1f, true);
        // After a rushed arrival at 1 s, the next one is due 0.075 s later, not 0.07.
        Assert.False(group.IsDue(1.07f));
        Assert.True(group.IsDue(1.075f));
        group.Arrived(2f, true);
        Assert.False(group.IsDue(9f));
        Assert.Equal(0, group.ForClearance(0));
    }

    [Fact]
    public void GatesLetTheOwnedNightThroughOnceCombatIsOver() {
        Load();
        host.game.NewGame();
        host.Step(() => host.combat.CurrentMonstersAmount() > 0);
        host.game.ChangeState(GameState.NIGHT);
        Assert.Equal(GameState.EVENING, host.game.state);
        host.Step(() => Seen("is beaten").Count == 4 + 2);
        host.daytime.SwitchState();
        // Once all 6 are beaten, the same midnight switch that held the night back now lets it
        // through.
        Assert.Equal(GameState.NIGHT, host.game.state);
        host.game.ChangeState(GameState.EVENING);
        host.game.ChangeState(GameState.NIGHT);
        var tavern = Seen("tavern").Count;
        host.game.EndDay();
        Assert.Equal(GameState.EVENING, host.game.state);
        Assert.Equal(tavern, Seen("tavern").Count);
    }

    [Fact]
    public void FailedHookLeavesTheGameNative() {
        new Harmony("tests").Patch(AccessTools.Method(typeof(DaytimeManager), "Update"), transpiler: new HarmonyMethod(typeof(Tests), nameof(CountTwice)));
        Load();
        Assert.Contains("Could not install the native wave hooks", screen.ToString());
        Assert.False(Harmony.HasAnyPatches("calsatro.nightsofterror"));
        Night();
        AssertNative();
    }
    private static IEnumerable<CodeInstruction> CountTwice(IEnumerable<CodeInstruction> code) {
        var count = AccessTools.Method(typeof(CombatManager), nameof(CombatManager.CurrentMonstersAmount));
        // Dup copies the CombatManager reference already on the stack. The extra call uses that
        // copy and Pop drops its count, so Update acts as before but with different IL.
        return code.SelectMany(instruction => instruction.Calls(count) ?
            new[] { new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Call, count), new CodeInstruction(OpCodes.Pop), instruction } :
            new[] { instruction });
    }

    [Fact]
    public void FailedSpawnCancelsTheRestOfTheGroup() {
        new Harmony("tests").Patch(AccessTools.Method(typeof(MonsterSpawner), "SpawnMonster"), prefix: new HarmonyMethod(typeof(Tests), nameof(Fail)));
        Load();
        host.game.NewGame();
        host.Step(() => Seen("arriving").Count > 0);
        failing = true;
        host.Step(() => screen.ToString().Contains("Reinforcement interrupted"));
        failing = false;
        host.Step(() => host.game.state == GameState.NIGHT);
        // This is day 1's 4, plus the one foe that arrived before the failure. The rest of the
        // group is cancelled.
        Assert.Equal(4 + 1, Seen(" spawns ").Count);
    }
    private static void Fail() { if (failing) { throw new InvalidOperationException("The spawn fails."); } }
}
