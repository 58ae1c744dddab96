// Stand-in for the game: its managers and the day loop that the plugin patches, printing what a
// player would see.
using System;
using System.Collections.Generic;
using SuperFantasyKingdom.Spawner;
using UnityEngine;

namespace SuperFantasyKingdom {
    public enum GameState { DAY, EVENING, NIGHT }

    internal static class Screen {
        internal static void Print(string line) => Console.WriteLine($"[{Time.time:0.00}] {line}");
    }

    public class Monster {
        public string name;
        public bool boss, miniBoss;
        public bool IsBoss() => boss;
        public bool IsMiniBoss() => miniBoss;
    }

    public class GameManager : MonoBehaviour {
        public static GameManager Instance;
        public static event Action OnGameInit, OnGameOver;
        public GameState state;
        internal float phaseStart;
        private bool over;

        private void Awake() { Instance = this; }
        public void NewGame() {
            over = false;
            DaytimeManager.Instance.day = 1;
            ChangeState(GameState.DAY);
            OnGameInit?.Invoke();
        }
        public void ChangeState(GameState next) {
            (state, phaseStart) = (next, Time.time);
            Screen.Print($"{next} of day {DaytimeManager.Instance.day}");
        }
        public void EndDay() { Screen.Print("The kingdom goes to the tavern"); ChangeState(GameState.NIGHT); }
        public bool IsGameOver() => over;
        public void GameOver() { over = true; Screen.Print("Game over"); OnGameOver?.Invoke(); }
    }

    public class DaytimeManager : MonoBehaviour {
        public static DaytimeManager Instance;
        public static event Action<int> OnSunsetStart, BeforeMorningStart;
        private static readonly float[] phaseLength = { 5f, 10f, 2f };
        public int day = 1, dayLimit = 6, specialDay, bossDay;

        private void Awake() { Instance = this; }
        public int CurrentDay() => day;
        public int GetDayLimit() => dayLimit;
        public bool IsSpecialDay() => day == specialDay;
        public bool IsBossDay() => day == bossDay;
        public bool IsEvening() => GameManager.Instance.state == GameState.EVENING;

        private void Update() {
            var game = GameManager.Instance;
            if (game.IsGameOver()) { return; }
            // The tavern prompt: an evening with nothing left to spawn and no enemy alive ends at once.
            if (IsEvening() && MonsterSpawner.Instance.GetMonstersToSpawn() == 0 &&
                CombatManager.Instance.CurrentMonstersAmount() == 0) { game.EndDay(); }
            if (Time.time - game.phaseStart >= phaseLength[(int)game.state]) { SwitchState(); }
        }

        public void SwitchState() {
            var game = GameManager.Instance;
            if (game.state == GameState.DAY) {
                game.ChangeState(GameState.EVENING);
                MonsterSpawner.Instance.StartWave(day);
                OnSunsetStart?.Invoke(day);
            } else if (game.state == GameState.EVENING) {
                // Midnight: the night clears only once no enemy is alive; until then this is called each frame.
                if (CombatManager.Instance.CurrentMonstersAmount() == 0) { game.ChangeState(GameState.NIGHT); }
            } else if (day >= dayLimit) {
                game.GameOver();
            } else {
                day++;
                BeforeMorningStart?.Invoke(day);
                game.ChangeState(GameState.DAY);
            }
        }
    }

    // The kingdom's defence: beats one enemy Beat seconds after the last one or after the field was empty.
    public class CombatManager : MonoBehaviour {
        private const float Beat = 1.5f;
        public static CombatManager Instance;
        internal readonly List<Monster> living = new List<Monster>();
        private float nextBeat;

        private void Awake() { Instance = this; }
        public int CurrentMonstersAmount() => living.Count;
        public bool IsCombatOver() => MonsterSpawner.Instance.GetMonstersToSpawn() == 0 && living.Count == 0;
        public Vector2 GetCombatZone() => new Vector2(8f, 5f);

        private void Update() {
            if (living.Count > 0 && Time.time >= nextBeat) {
                Screen.Print($"{living[0].name} is beaten");
                living.RemoveAt(0);
            }
            if (living.Count == 0 || Time.time >= nextBeat) { nextBeat = Time.time + Beat; }
        }
    }

    public class AlertManager : MonoBehaviour {
        public static AlertManager Instance;
        private Transform container = new Transform();
        private int shown;

        private void Awake() { Instance = this; }
        public void DisplayMessage(string title, string message) {
            var alert = new Transform { name = title + ": " + message };
            new RectTransform { name = "Message" }.SetParent(alert);
            alert.SetParent(container);
        }

        private void Update() {
            for (; shown < container.childCount; shown++) {
                var alert = container.GetChild(shown);
                Screen.Print($"Alert {alert.name} at {((RectTransform)alert.Find("Message")).anchoredPosition}");
            }
        }
    }
}

namespace SuperFantasyKingdom.Spawner {
    public class MonsterSpawner : MonoBehaviour {
        public static MonsterSpawner Instance;
        public Wave[] waves;
        private int m_MinMonstersToSpawn, toSpawn;
        private float nextSpawn;

        public class Wave { public Monster monster; }

        private void Awake() { Instance = this; }
        public int GetCurrentDifficulty() => DaytimeManager.Instance.CurrentDay();
        public int GetMonstersToSpawn() => toSpawn;
        internal void StartWave(int day) { m_MinMonstersToSpawn = toSpawn = 3 + day; }

        // Spawns the evening's wave half a second apart, from the wave of the current difficulty.
        private void Update() {
            if (toSpawn == 0 || !DaytimeManager.Instance.IsEvening() || Time.time < nextSpawn) { return; }
            toSpawn--;
            nextSpawn = Time.time + 0.5f;
            var wave = Math.Min(GetCurrentDifficulty(), waves.Length - 1);
            var zone = CombatManager.Instance.GetCombatZone();
            SpawnMonster(waves[wave].monster, wave + 1, new Vector3(UnityEngine.Random.Range(-zone.x, zone.x), zone.y, 0f));
        }

        private void SpawnMonster(Monster monster, int tier, Vector3 position) {
            CombatManager.Instance.living.Add(monster);
            Screen.Print($"{monster.name} of tier {tier} spawns at {position}");
        }
    }
}
