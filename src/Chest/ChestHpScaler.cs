/*
 * Sets a chest creature's max HP and worth from ChestScaling, and does it again whenever the
 * player count changes, synced settings change, or the highest unlocked island changes. It writes
 * the private _maxHp and _worth fields by reflection and refreshes the damage tint. Then, on the
 * server only, it rescales current HP so the chest keeps the same share of its new maximum.
 * Subscriptions are made in Start and removed in OnDestroy.
 */
using System.Reflection;
using BuriedTreasures.Items;
using BuriedTreasures.Loot;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Chest
{
    internal sealed class ChestHpScaler : MonoBehaviour
    {
        /// <summary>
        /// AccessTools.Field gives null when a field is not found; a missing _maxHp disables the
        /// component, while a missing _worth only skips the worth write.
        /// </summary>
        private static readonly FieldInfo MaxHpField = AccessTools.Field(typeof(Creature), "_maxHp");
        private static readonly FieldInfo WorthField = AccessTools.Field(typeof(Item), "_worth");

        private Creature _creature;
        private ChestDamageTint _tint;
        private OnlineIslandManager _islands;

        private void Start()
        {
            _creature = GetComponent<Creature>();
            if (_creature == null || MaxHpField == null)
            {
                enabled = false;
                return;
            }

            _tint = GetComponentInChildren<ChestDamageTint>(true);
            PlayerManager.OnPlayerAmountChange += Apply;
            SettingsSync.ValuesChanged += Apply;
            _islands = OnlineIslandManager.Instance;
            if (_islands != null)
            {
                _islands._maxIslandUnlocked.OnChange += OnUnlockedChange;
            }

            Apply();
        }

        private void OnDestroy()
        {
            PlayerManager.OnPlayerAmountChange -= Apply;
            SettingsSync.ValuesChanged -= Apply;
            if (_islands != null)
            {
                _islands._maxIslandUnlocked.OnChange -= OnUnlockedChange;
            }
        }

        private void OnUnlockedChange(byte previous, byte next, bool asServer)
        {
            Apply();
        }

        private void Apply()
        {
            if (_creature == null)
            {
                return;
            }

            // Worth is rewritten on every Apply, even when max HP turns out to be unchanged.
            WorthField?.SetValue(_creature, ChestScaling.Reward().Dollars);

            int target = ChestScaling.BaseMaxHp();
            // Compares the raw field with the target; when they are equal nothing else needs to
            // change.
            if ((int)MaxHpField.GetValue(_creature) == target)
            {
                return;
            }

            // MaxHp is read before and after the write, so the rescale uses the values the
            // property reports.
            int oldMax = _creature.MaxHp;
            MaxHpField.SetValue(_creature, target);
            int newMax = _creature.MaxHp;
            if (_tint != null)
            {
                // Keep the colour matched to the value the chest is actually at.
                _tint.Refresh();
            }

            // Only the server sets HP; a dead chest stays dead, and a non-positive max would break
            // the ratio.
            if (!_creature.IsServerInitialized || _creature.IsDead || oldMax <= 0 || newMax <= 0)
            {
                return;
            }

            int oldHp = _creature._hp.Value;
            // For example, 30/40 with a new max of 60 becomes 45/60; the lower bound of 1 keeps a
            // living chest alive through the rescale.
            int newHp = Mathf.Clamp(Mathf.RoundToInt(oldHp * (float)newMax / oldMax), 1, newMax);
            _creature._hp.Value = newHp;
            Plugin.Log.LogDebug($"[Chest] Chest {_creature.ObjectId} HP {oldHp}/{oldMax} -> {newHp}/{newMax} ({ChestScaling.Describe()}).");
        }
    }
}
