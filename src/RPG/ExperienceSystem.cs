/*
 * Turns XP pickups into levels and a queue of upgrade choices. AddXP scales each gain by the stats
 * multiplier and strips whole thresholds off CurrentXP on a linear curve, adding one level and one
 * pending choice per threshold. TryOpenChoice switches the GameManager to LevelUp and announces
 * which level the oldest pending choice belongs to. Whoever handles the choice must call
 * CompleteLevelUp, which either announces the next queued choice or returns to Playing. While
 * choices are pending and the game is Playing, Update keeps retrying the open.
 */
using System;
using UnityEngine;
using Firewall.Player;
using Firewall.Systems;
using Firewall.Core;

namespace Firewall.RPG
{
    /// <summary>Опыт с кривой: xpStep за уровень сверх базового.</summary>
    public class ExperienceSystem : MonoBehaviour
    {
        /// <summary>
        /// Cost of going from level 1 to 2; each later level costs xpStep more.
        /// </summary>
        [SerializeField] private float baseXp = 10f;
        [SerializeField] private float xpStep = 5f;
        /// <summary>
        /// With no stats assigned, XP gains use a multiplier of 1.
        /// </summary>
        [SerializeField] private EmberStats stats;
        [SerializeField] private EmberLight emberLight;

        public int Level         { get; private set; } = 1;
        public float CurrentXP   { get; private set; }
        /// <summary>
        /// With the defaults, level 1 needs 10, level 2 needs 15 and level 3 needs 20.
        /// </summary>
        public float XPToNextLevel => baseXp + xpStep * (Level - 1);
        public int PendingLevelUps { get; private set; }   // накопленные выборы улучшений

        public event Action<float, float> OnXPChanged;
        public event Action<float> OnXPGained;
        public event Action<int> OnLevelUp;
        public event Action<int> OnLevelUpChoice;

        /// <summary>
        /// Subscribed only while enabled, so a disabled component collects no XP.
        /// </summary>
        private void OnEnable()  => Pickup.OnAnyCollected += HandlePickup;
        private void OnDisable() => Pickup.OnAnyCollected -= HandlePickup;
        /// <summary>
        /// Publishes the starting values so listeners can draw the initial bar before any XP
        /// arrives.
        /// </summary>
        private void Start()     => OnXPChanged?.Invoke(CurrentXP, XPToNextLevel);

        private void HandlePickup(Pickup p)
        {
            if (p.Type == PickupType.XP)
                AddXP(p.Value);
        }

        public void AddXP(float amount)
        {
            // Zero or negative amounts are ignored before any event fires.
            if (amount <= 0f) return;
            float gained = amount * (stats != null ? stats.XpMultiplier : 1f);
            CurrentXP += gained;
            OnXPGained?.Invoke(gained);

            bool any = false;
            while (CurrentXP >= XPToNextLevel)
            {
                // The old threshold is subtracted before Level++, and XPToNextLevel then reads the
                // new level. At level 1 with 8 XP, a gain of 20 gives 28, then 18 at level 2, then
                // 3 at level 3, where 3 is below 20, so two levels and two pending choices.
                CurrentXP -= XPToNextLevel;
                Level++;
                PendingLevelUps++;
                any = true;
                var gmObj = GameManager.Instance;
                // Copies the new level into the run statistics when a GameManager exists.
                if (gmObj != null) gmObj.Stats.Level = Level;
                // Поднялся на уровень — зажёг немного своего огня.
                if (emberLight != null)
                    emberLight.Restore(emberLight.Max *
                        (emberLight.Balance != null ? emberLight.Balance.levelUpRestore : 0.2f), true);
                // Raised once per level gained, inside the loop; the level-up restore above is the
                // ember's Max times levelUpRestore, or times 0.2 without Balance data, so a Max of
                // 100 gives 20 per level.
                OnLevelUp?.Invoke(Level);
            }

            // Sent once after all levels are processed, carrying the leftover XP and the new
            // threshold.
            OnXPChanged?.Invoke(CurrentXP, XPToNextLevel);

            // Был подъём уровня — пробуем открыть выбор.
            if (any) TryOpenChoice();
        }

        /// <summary>Открыть ожидающий выбор улучшения, если идёт игра и забег не завершается.</summary>
        private void TryOpenChoice()
        {
            var gm = GameManager.Instance;
            // Leaves the choices queued when the game isn't Playing or the run is finishing;
            // Update calls this again later.
            if (PendingLevelUps <= 0 || gm == null || gm.CurrentState != GameState.Playing || gm.RunFinishing) return;
            gm.SetState(GameState.LevelUp);
            // Announces the level the oldest queued choice belongs to: at level 3 with 2 pending,
            // this is 3 − 2 + 1 = 2.
            OnLevelUpChoice?.Invoke(Level - PendingLevelUps + 1);
        }

        /// <summary>Закрыли выбор: если есть ещё очередь — сразу следующий, иначе играть.</summary>
        public void CompleteLevelUp()
        {
            // Clamped at zero, so extra calls cannot drive the queue negative.
            PendingLevelUps = Mathf.Max(0, PendingLevelUps - 1);
            var gm = GameManager.Instance;
            if (gm == null) return;
            // Once the run is finishing, the remaining choices are not shown, and the state is set
            // back to Playing only if the LevelUp screen is still active.
            if (PendingLevelUps > 0 && !gm.RunFinishing)
                OnLevelUpChoice?.Invoke(Level - PendingLevelUps + 1);
            else if (gm.CurrentState == GameState.LevelUp)
                gm.SetState(GameState.Playing);
        }

        /// <summary>
        /// While a choice is open the state is LevelUp, so this retry does not open a second choice
        /// over it.
        /// </summary>
        private void Update()
        {
            // Если открыть не удалось сразу — повторяем, когда снова идёт игра.
            if (PendingLevelUps > 0 && GameManager.Instance != null
                && GameManager.Instance.CurrentState == GameState.Playing)
                TryOpenChoice();
        }
    }
}
