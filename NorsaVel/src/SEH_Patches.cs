/*
 * Harmony postfixes keep enemy health bars on non-host clients in step with network RPCs, with all
 * bar state held by SEH_Manager. When a hurt RPC arrives, the damage is subtracted from the
 * locally tracked health and a floating number is shown. The bar is then refreshed, or removed
 * once health reaches zero or the enemy is marked dead. Explosion and despawn RPCs only remove the
 * bar. Each postfix catches and logs its own exceptions, so a failure is not thrown out of the
 * patched RPC.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NorsaVel.Features
{
    [HarmonyPatch(typeof(EnemyHealth), "HurtRPC")]
    internal static class SEH_OnHurtRPC
    {
        /// <summary>
        /// Harmony binds _damage and _hurtDirection by name to HurtRPC's arguments, and __instance
        /// to the EnemyHealth receiving the RPC.
        /// </summary>
        private static void Postfix(int _damage, Vector3 _hurtDirection, EnemyHealth __instance)
        {
            // Only show real damage on clients
            if (SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Zero or negative damage shows no number and leaves the bar untouched.
            if (_damage <= 0) return;

            try
            {
                Enemy enemy = SEH_Manager.GetEnemy(__instance);
                if (enemy == null) return;

                EnemyParent parent = enemy.EnemyParent;
                string name = parent != null ? parent.enemyName : "Enemy";
                Vector3 pos = SEH_Manager.GetEnemyPosition(enemy, __instance);

                int hpBefore = SEH_Manager.GetHealthCurrent(__instance);
                // Clamped at zero: an enemy at 30 hit for 50 stores 0, not -20, and so counts as
                // done below.
                int hpAfter = Math.Max(0, hpBefore - _damage);
                SEH_Manager.SetHealthCurrent(__instance, hpAfter);

                // Floating damage number
                SEH_Manager.CreateDamageUI(_damage, pos, enemy, __instance);

                // The dead flag ends the bar even while the tracked health is still above zero.
                bool done = hpAfter <= 0 || SEH_Manager.GetDead(__instance);

                Plugin.Log.LogDebug(
                    $"[ShowEnemyHealth] {name} hurt by {_damage}, was {hpBefore}, now {hpAfter}, willDie:{done}");

                if (done)
                {
                    SEH_Manager.RemoveHealthUI(__instance);
                }
                else
                {
                    SEH_Manager.CreateHealthUI(__instance, pos);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[ShowEnemyHealth] OnHurtRPC failed:\n{ex}");
            }
        }
    }

    [HarmonyPatch(typeof(EnemyBang), "ExplodeRPC")]
    internal static class SEH_OnBangerExplode
    {
        private static void Postfix(EnemyBang __instance)
        {
            try
            {
                if (__instance == null) return;
                Enemy enemy = __instance.enemy;
                if (enemy == null) return;
                // An exploding enemy gets no hurt RPC that drops it to zero, so its bar is removed
                // here.
                SEH_Manager.RemoveHealthUI(enemy.Health);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[ShowEnemyHealth] OnBangerExplode failed:\n{ex}");
            }
        }
    }

    [HarmonyPatch(typeof(EnemyParent), "DespawnRPC")]
    internal static class SEH_OnDespawn
    {
        private static void Postfix(EnemyParent __instance)
        {
            try
            {
                if (__instance == null) return;
                // Fall back to a child Enemy component. Don't use (__instance.Enemy ?? ...) on Unity objects.
                Enemy? enemy = __instance.Enemy;
                if (enemy == null)
                    enemy = __instance.gameObject.GetComponentInChildren<Enemy>(true);
                if (enemy == null) return;
                SEH_Manager.RemoveHealthUI(enemy.Health);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[ShowEnemyHealth] OnDespawn failed:\n{ex}");
            }
        }
    }
}
