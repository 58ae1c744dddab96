// The host's part: builds the stand-in game, loads the plugin as BepInEx would and plays the days.
using System;
using NightsOfTerror;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;
using UnityEngine;

var host = new Host();
host.daytime.specialDay = 3;
host.daytime.bossDay = 4;
host.Load();
host.game.NewGame();
// Runs frames until GameManager.GameOver, which DaytimeManager calls on the night of day dayLimit
// (6 by default).
host.Step(() => host.game.IsGameOver());
host.Destroy();

public sealed class Host {
    /// <summary>
    /// Create runs Awake at once, so each manager's static Instance points at this host's copy; a
    /// newer Host replaces them all.
    /// </summary>
    public readonly GameManager game = MonoBehaviour.Create<GameManager>();
    public readonly DaytimeManager daytime = MonoBehaviour.Create<DaytimeManager>();
    public readonly MonsterSpawner spawner = MonoBehaviour.Create<MonsterSpawner>();
    public readonly CombatManager combat = MonoBehaviour.Create<CombatManager>();
    public readonly AlertManager alerts = MonoBehaviour.Create<AlertManager>();
    public Plugin plugin;

    public Host() {
        // MonsterSpawner spawns from waves[Math.Min(day, 5)], so day 1 uses Skeleton, day 3 Ogre,
        // day 4 Dragon, and days 5 and 6 Orc.
        spawner.waves = new[] { Wave("Goblin"), Wave("Skeleton"), Wave("Wolf"), Wave("Ogre", miniBoss: true), Wave("Dragon", boss: true), Wave("Orc") };
    }

    private static MonsterSpawner.Wave Wave(string name, bool boss = false, bool miniBoss = false) =>
        new MonsterSpawner.Wave { monster = new Monster { name = name, boss = boss, miniBoss = miniBoss } };

    // As BepInEx does: the constructor reads the config file, then Awake runs.
    public void Load() { plugin = MonoBehaviour.Create<Plugin>(); }

    public void Step(Func<bool> done) {
        for (var frame = 0; !done(); frame++) {
            // 20000 frames of 0.05 s give up after 1000 s of game time.
            if (frame == 20000) { throw new TimeoutException(); }
            MonoBehaviour.Frame(0.05f);
        }
    }

    public void Destroy() {
        // Destroyed in reverse order of creation, the plugin first.
        foreach (var behaviour in new MonoBehaviour[] { plugin, alerts, combat, spawner, daytime, game }) {
            MonoBehaviour.Destroy(behaviour);
        }
    }
}
