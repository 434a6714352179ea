/*
 * Registers a BepInEx plugin under the Guid constant; its only runtime behavior is logging one
 * info line in Awake.
 */
using BepInEx;
using UnityEngine;

namespace GalriNor;

[BepInPlugin(Guid, "ExtractionPointConfirmButton (NorsaVel companion)", "1.0.0")]
public class CompanionPlugin : BaseUnityPlugin
{
    public const string Guid = "minotro.repo.confirmbutton.companion";

    private void Awake()
    {
        Logger.LogInfo("Confirm-button companion assembly loaded (host for the bundle's ConfirmButton script).");
    }
}
