/*
 * Registers a BepInEx plugin that, on eligible nights, schedules a midnight group of extra enemies
 * sized from the ordinary wave's spawn quota. It releases them one at a time through the game's
 * own spawn method. Awake resolves the private spawn method and quota field and applies the
 * patches, publishing the instance through Active only if all of that succeeds. Dusk schedules the
 * day's clock, pool and group, and EveningExpired spawns due members from the patched phase
 * switch. Dawn and game init or over clear that state, and Owns ties it to one day manager and day
 * number.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;
using UnityEngine;

namespace NightsOfTerror;

[BepInPlugin("calsatro.nightsofterror", "Nights of Terror", "0.1.5")]
public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Read by the patches through null checks; it stays null if setup fails and is cleared on
    /// destroy.
    /// </summary>
    internal static Plugin Active;

    private Harmony patches;
    private ConfigEntry<bool> rushed;
    private ConfigEntry<int> wavePercent;
    /// <summary>
    /// Together with night and group, identifies the day the scheduled group belongs to.
    /// </summary>
    private DaytimeManager clock;
    private DuskPool pool;
    /// <summary>
    /// Reads the spawner's private minimum-spawn field, used at dusk as the ordinary wave quota.
    /// </summary>
    private AccessTools.FieldRef<MonsterSpawner, int> ordinaryQuota;
    private int night;
    private Reinforcement group;
    private Action<MonsterSpawner, Monster, int, Vector3> spawn;

    /// <summary>
    /// Set by the first BeginSettlement after a reset and cleared only by ResetNight.
    /// </summary>
    internal bool Settled { get; private set; }

    private void Awake() {
        BindReinforcements(Config);
        patches = new Harmony("calsatro.nightsofterror");
        // A missing spawn method or field, or a transpiler that throws, unpatches everything and
        // leaves Active null, so no hooks fire.
        try {
            MethodInfo spawnMonster = AccessTools.DeclaredMethod(
                typeof(MonsterSpawner),
                "SpawnMonster",
                new[] { typeof(Monster), typeof(int), typeof(Vector3) });
            spawn = AccessTools.MethodDelegate<Action<MonsterSpawner, Monster, int, Vector3>>(spawnMonster);
            ordinaryQuota = AccessTools.FieldRefAccess<MonsterSpawner, int>("m_MinMonstersToSpawn");
            patches.PatchAll(typeof(Plugin).Assembly);
        } catch (Exception error) {
            patches.UnpatchSelf();
            Logger.LogError("Could not install the native wave hooks. " + error);
            return;
        }
        // Events are subscribed only after every hook is installed.
        Active = this;
        GameManager.OnGameInit += ResetNight;
        GameManager.OnGameOver += ResetNight;
        DaytimeManager.BeforeMorningStart += Dawn;
        DaytimeManager.OnSunsetStart += Dusk;
    }
    private void BindReinforcements(ConfigFile config) {
        rushed = config.Bind("Reinforcements", "RushedArrival", true, "Use the native Rush spacing for this group. When disabled, its members arrive one second apart.");
        // A value of 0 makes SizeFromQuota return 0, so Schedule declines every night.
        wavePercent = config.Bind("Reinforcements", "WavePercent", 50, new ConfigDescription("Percent of the ordinary wave's original spawn quota, rounded up. Set to 0 to disable midnight reinforcements.", new AcceptableValueRange<int>(0, 100)));
    }
    private void OnDestroy() {
        Active = null;
        GameManager.OnGameInit -= ResetNight;
        GameManager.OnGameOver -= ResetNight;
        DaytimeManager.BeforeMorningStart -= Dawn;
        DaytimeManager.OnSunsetStart -= Dusk;
        patches?.UnpatchSelf();
    }
    private void Dawn(int day) { ResetNight(); }
    private void ResetNight() {
        clock = null;
        pool = null;
        night = 0;
        Settled = false;
        group = null;
    }
    /// <summary>
    /// Returns true only once per night; later calls report false.
    /// </summary>
    internal bool BeginSettlement() {
        if (Settled) { return false; }
        Settled = true;
        return true;
    }

    private void Dusk(int day) {
        var spawner = MonsterSpawner.Instance;
        if (spawner == null) { return; }
        var quota = ordinaryQuota(spawner);
        if (!Schedule(DaytimeManager.Instance, spawner, day, quota)) { return; }

        // Group and pool are set here because Schedule succeeded.
        Logger.LogInfo($"Night {day}: dusk quota {quota}, remaining {spawner.GetMonstersToSpawn()}, midnight group {group.Count}, eligible enemy tiers {pool.Count}.");
        ShowReinforcementAlert("Nights of Terror", "at midnight");
    }

    private bool Schedule(DaytimeManager today, MonsterSpawner spawner, int day, int quota) {
        // Declines an already-owned day, special and boss days, the day limit or later, and a
        // finished game, leaving earlier state untouched.
        if (today == null || spawner == null || Owns(today) || today.IsSpecialDay() ||
            today.IsBossDay() || day >= today.GetDayLimit() || GameManager.Instance.IsGameOver()) {
            return false;
        }
        // For example, a quota of 7 at 50 percent gives a group of 4.
        var size = Reinforcement.SizeFromQuota(quota, wavePercent.Value);
        if (size == 0) { return false; }
        var candidates = new DuskPool(spawner.waves, spawner.GetCurrentDifficulty());
        if (candidates.Count == 0) { return false; }

        // State is written only after every check passes.
        clock = today;
        night = day;
        group = new Reinforcement(size);
        pool = candidates;
        return true;
    }
    internal bool Owns(DaytimeManager today) {
        // A different day manager instance or a new day number makes this false even without a
        // reset.
        return group != null && ReferenceEquals(today, clock) && night == today.CurrentDay();
    }
    internal int ForClearance(int living) => Owns(DaytimeManager.Instance) ? group.ForClearance(living) : living;

    internal void EveningExpired(DaytimeManager today) {
        // Members spawn only in the evening and only once the group's spacing delay has passed.
        if (!Owns(today) || !today.IsEvening() || !group.IsDue(Time.time)) { return; }

        var spawner = MonsterSpawner.Instance;
        // The zone is widened by 0.1 on each axis; for a zone of (10, 5) the spawn x falls in
        // -10.1 to 10.1 at y 5.1.
        var zone = CombatManager.Instance.GetCombatZone() + Vector2.one * 0.1f;
        var position = new Vector3(UnityEngine.Random.Range(-zone.x, zone.x), zone.y, 0f);
        // Captured before Arrived lowers Remaining, so the alert shows only for the first member.
        var firstArrival = group.Remaining == group.Count;
        try {
            var chosen = pool.Pick(UnityEngine.Random.value);
            spawn(spawner, chosen.Monster, chosen.Tier, position);
            group.Arrived(Time.time, rushed.Value);
        } catch (Exception error) {
            // Zeroing the remainder ends the hold on clearance and stops further spawns this
            // night.
            group.Cancel();
            Logger.LogError("Reinforcement interrupted. Native combat will settle surviving enemies. " + error);
            return;
        }
        if (firstArrival) { ShowReinforcementAlert("Midnight", "arriving"); }
    }

    private void ShowReinforcementAlert(string title, string timing) {
        var manager = AlertManager.Instance;
        if (manager == null) { return; }
        // Counts the private container's children before the alert, so the new alert can be told
        // apart.
        var container = AccessTools.Field(typeof(AlertManager), "container")?.GetValue(manager) as Transform;
        var before = container == null ? 0 : container.childCount;
        var count = group.Count;
        var foes = count == 1 ? "foe" : "foes";
        manager.DisplayMessage("<sprite name=IconDemon> " + title, $"<color=#FFD27A>{count}</color> {foes} {timing}");

        // Only when exactly one child was added is it taken as this alert and its message raised
        // by 224 units; otherwise the position is left as is.
        if (container != null && container.childCount == before + 1 &&
            container.GetChild(before).Find("Message") is RectTransform message) {
            message.anchoredPosition += Vector2.up * 224f;
        }
    }
}
