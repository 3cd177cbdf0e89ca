/*
 * Marks which citizen a dialog is addressed to while the game runs that dialog, and while that
 * mark is set adjusts the dialog success chance by the citizen's trust and cooperation bonus. The
 * prefix sets the shared Current field, the postfix logs the result and clears it, so only chance
 * lookups made during ExecuteDialog are affected.
 */
using HarmonyLib;
namespace SodRelaciones;

[HarmonyPatch(typeof(DialogController), nameof(DialogController.ExecuteDialog))]
static class TrustScopePatch
{
  internal static Citizen Current;

  static void Prefix(Interactable saysTo)
  {
    // Null when the target is not an actor or the actor is not a Citizen.
    Current = saysTo?.isActor != null ? saysTo.isActor.TryCast<Citizen>() : null;
  }

  static void Postfix(EvidenceWitness.DialogOption dialog, bool __result)
  {
    // Logs only success-tested questions that are not the identity dialog's own; reading trust
    // here creates a record if the citizen had none.
    if (Current != null && dialog?.preset != null && dialog.preset.useSuccessTest && !IdentityDialog.IsOurs(dialog.preset))
      Plugin.Debug($"Pregunta '{dialog.preset.name}' a {Current.GetCitizenName()}: " +
                   $"{(__result ? "éxito" : "fallo")} (confianza {RelationState.Get(Current).Trust:0.00})");
    Current = null;
  }
}

[HarmonyPatch(typeof(UpgradeEffectController), nameof(UpgradeEffectController.GetUpgradeEffect))]
static class TrustChancePatch
{
  static void Postfix(SyncDiskPreset.Effect effect, ref float __result)
  {
    var c = TrustScopePatch.Current;
    if (c == null || effect != SyncDiskPreset.Effect.dialogSuccess) return;
    float trust = RelationState.Get(c).Trust;
    // Trust 0.5 adds nothing; with influence 0.2, trust 0.75 adds 0.1 and trust 0 subtracts 0.2.
    __result += (trust - 0.5f) * 2f * Plugin.TrustInfluence.Value;
    __result += Detective.CooperationBonus(c);
  }
}
