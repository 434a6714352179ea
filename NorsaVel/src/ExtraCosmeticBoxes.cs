using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace NorsaVel.Features;

/// <summary>
/// Extra cosmetic boxes each level. SetupHost's coroutine is transpiled so that, right
/// before the host broadcasts the cosmetic-box target (the IsMultiplayer check ahead of
/// the "CosmeticWorldObjectTargetSetRPC" call), N extra boxes are spawned into the same
/// volumes, so clients receive the raised count.
/// Each extra's rarity is picked evenly among the available types
/// (Common / Uncommon / Rare / UltraRare).
///
/// ExtractRPC's level-loop clamp is raised to at least
/// <c>cosmeticWorldObjectTargetAmount - 1</c>, so boxes past the vanilla limit still give coins.
/// </summary>
[HarmonyPatch]
internal static class ExtraCosmeticBoxes
{
    public static ConfigEntry<int> ExtraBoxesPerLevel;

    public static void Bind(ConfigFile cfg)
    {
        ExtraBoxesPerLevel = HostGate.BindHostOnly(cfg, "Cosmetic Boxes",
            "ExtraBoxesPerLevel", 10,
            "Extra cosmetic boxes spawned in every level, on top of the game's normal roll. " +
            "Each extra's rarity is an even split (25% Common/Uncommon/Rare/UltraRare). " +
            "0 = vanilla. Applies from the next level.",
            new AcceptableValueRange<int>(0, 50));
    }

    private static MethodBase TargetMethod()
    {
        // SetupHost is a coroutine, so its body runs in the enumerator's MoveNext; patching
        // SetupHost itself would only reach the method that creates the iterator.
        return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ValuableDirector), "SetupHost"));
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        MethodInfo isMultiplayer = AccessTools.Method(typeof(SemiFunc), "IsMultiplayer");

        // Find the broadcast: the "IsMultiplayer" call right before the
        // "CosmeticWorldObjectTargetSetRPC" ldstr.
        int ldstr = list.FindIndex(ci => ci.opcode == OpCodes.Ldstr && (ci.operand as string) == "CosmeticWorldObjectTargetSetRPC");
        int insertAt = -1;
        // Walks backwards so the IsMultiplayer call nearest before the ldstr is picked. If the
        // ldstr is missing (-1), the loop never runs and insertAt stays -1.
        for (int i = ldstr; i >= 0; i--)
        {
            if (list[i].Calls(isMultiplayer)) { insertAt = i; break; }
        }
        // Either anchor missing leaves SetupHost unchanged, so vanilla generation still runs.
        if (ldstr < 0 || insertAt < 0)
        {
            Plugin.Log.LogWarning("[ExtraCosmeticBoxes] cosmetic-box broadcast not found in SetupHost — extra boxes disabled (did the game update?).");
            return list;
        }

        // Ldarg_0 pushes the iterator and the void call consumes it, so the stack is the same
        // before and after the hook.
        var hook = new CodeInstruction(OpCodes.Ldarg_0); // the iterator
        // Branches that targeted the IsMultiplayer call now land on the hook, so every path to the
        // broadcast runs SpawnExtras first.
        hook.MoveLabelsFrom(list[insertAt]);
        list.InsertRange(insertAt, new[]
        {
            hook,
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ExtraCosmeticBoxes), nameof(SpawnExtras)))
        });
        return list;
    }

    // Called from inside SetupHost, before the broadcast, so the extras are part of
    // the count everyone receives.
    private static void SpawnExtras(object iterator)
    {
        try
        {
            int extra = ExtraBoxesPerLevel.Value;
            var vd = ValuableDirector.instance;
            if (extra <= 0 || vd == null || !SemiFunc.RunIsLevel()) return;
            // A non-zero debug value means the level's boxes are forced, so extras are not added
            // on top.
            if (vd.cosmeticWorldObjectDebug != 0) return; // testing overrides own the level gen

            int[] volumeIndexes = null;
            List<ValuableVolume>[] volumes = null;
            // SetupHost's locals live on the iterator as fields with angle-bracket names, so they
            // are matched by prefix rather than exact name.
            foreach (var field in iterator.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.Name.StartsWith("<_volumeIndex>")) volumeIndexes = field.GetValue(iterator) as int[];
                else if (field.Name.StartsWith("<_volumes>")) volumes = field.GetValue(iterator) as List<ValuableVolume>[];
            }
            if (volumeIndexes == null || volumes == null)
            {
                Plugin.Log.LogWarning("[ExtraCosmeticBoxes] SetupHost volume lists not found — no extra boxes.");
                return;
            }

            // Rarity is cast from 0..3, so at most four setups are used; fewer setups narrow the
            // choice to the first ones.
            int entryTotal = Mathf.Min(vd.cosmeticWorldObjectSetups.Count, 4);
            int before = vd.cosmeticWorldObjectTargetAmount;
            var byType = new int[entryTotal]; // rarity order Common, Uncommon, Rare, UltraRare

            for (int i = 0; i < extra; i++)
            {
                // Even split across the types.
                int rarity = UnityEngine.Random.Range(0, entryTotal);
                int beforeSpawn = vd.cosmeticWorldObjectTargetAmount;
                vd.SpawnCosmeticWorldObject((SemiFunc.Rarity)rarity, volumeIndexes, volumes);
                // A rarity only counts if the target amount actually rose.
                if (vd.cosmeticWorldObjectTargetAmount > beforeSpawn) byType[rarity]++; // no free volume of that type → skipped
            }

            // For example, extra 10 with before 6 and after 14 gives spawned 8, logged as "+8/10".
            int spawned = vd.cosmeticWorldObjectTargetAmount - before;
            Plugin.Log.LogInfo($"[ExtraCosmeticBoxes] +{spawned}/{extra} extra boxes (vanilla rolled {before}): " +
                string.Join(", ", Array.ConvertAll(byType, n => n.ToString())) +
                " (Common, Uncommon, Rare, UltraRare)" +
                (spawned < extra ? " — rest skipped, no free volume of that type" : ""));
        }
        catch (Exception ex) { Plugin.Log.LogError("[ExtraCosmeticBoxes] " + ex); }
    }

    /// <summary>
    /// For example, a vanilla clamp of 5 with a target of 16 gives Max(5, 15) = 15.
    /// </summary>
    private static int ExtractCap(ValuableDirector vd) =>
        Mathf.Max(vd.CosmeticWorldObjectLevelLoopsClampedGet(), vd.cosmeticWorldObjectTargetAmount - 1);

    /// <summary>
    /// Swap ExtractRPC's first call to <c>CosmeticWorldObjectLevelLoopsClampedGet</c>
    /// for <c>Max(CosmeticWorldObjectLevelLoopsClampedGet(), cosmeticWorldObjectTargetAmount - 1)</c>,
    /// so extra boxes past the vanilla limit still give coins.
    /// </summary>
    [HarmonyPatch(typeof(CosmeticWorldObject), "ExtractRPC")]
    private static class ExtractCapPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo vanilla = AccessTools.Method(typeof(ValuableDirector), nameof(ValuableDirector.CosmeticWorldObjectLevelLoopsClampedGet));
            MethodInfo ours = AccessTools.Method(typeof(ExtraCosmeticBoxes), nameof(ExtractCap));
            bool patched = false;
            foreach (var ci in instructions)
            {
                // Only the first call is swapped. The ValuableDirector already on the stack
                // becomes ExtractCap's argument, and the opcode must be Call because ExtractCap is
                // static.
                if (!patched && ci.Calls(vanilla))
                {
                    ci.opcode = OpCodes.Call;
                    ci.operand = ours;
                    patched = true;
                }
                yield return ci;
            }
            if (!patched)
                Plugin.Log.LogWarning("[ExtraCosmeticBoxes] extraction cap not found in CosmeticWorldObject.ExtractRPC — extra boxes past the vanilla limit may not give coins (did the game update?).");
        }
    }
}
