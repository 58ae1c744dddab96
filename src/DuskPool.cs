/*
 * Collects the ordinary enemies from the spawner's waves up to the current difficulty, tagging
 * each with a tier one above its wave index, and picks one from a random roll that favours the
 * highest tier.
 */
using System;
using System.Collections.Generic;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;

namespace NightsOfTerror;

internal sealed class DuskPool {
    private readonly List<(Monster Monster, int Tier)> enemies = new List<(Monster, int)>();

    internal DuskPool(MonsterSpawner.Wave[] waves, int currentDifficulty) {
        if (waves == null) {
            return;
        }

        // Clamping to the wave count stops a difficulty above the number of waves from indexing
        // past the array.
        var highestAvailableTier = Math.Min(currentDifficulty, waves.Length);
        for (var wave = 0; wave < highestAvailableTier; wave++) {
            var monster = waves[wave]?.monster;
            if (monster != null && !monster.IsBoss() && !monster.IsMiniBoss()) {
                enemies.Add((monster, wave + 1));
            }
        }
    }

    internal int Count => enemies.Count;

    /// <summary>
    /// Starting at the last entry, each step back halves the chance, so the last entry gets half of
    /// all rolls, the one before a quarter, and the first keeps the remainder; for example, with
    /// three entries a roll of 0.3 doubles to 0.6 and picks index 1.
    /// </summary>
    internal (Monster Monster, int Tier) Pick(double roll) {
        var index = enemies.Count - 1;
        while (index > 0 && roll < 0.5) {
            index--;
            roll *= 2;
        }
        return enemies[index];
    }
}
