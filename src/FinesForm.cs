using Il2CppSystem.Collections.Generic;
using System.Linq;

namespace SodRelaciones;

// FORMULARIO DE MULTAS: las bandejas de caso llevan la acción "Pagar multas pendientes" mientras
// queden multas sin pagar. Abre un PopupMessage que lista las multas y permite pagarlas con un botón.
public static partial class FinesForm
{
    public const string ActionName = "SodRel_FinesForm"; // código invariable de la acción
    public const string PopupKey = "sodrel_fines";
    private const string PayButton = "sodrel_pay";
    private static bool _formOpen;

    // Cobro único de todas las multas pendientes; "where" sólo sirve para el log.
    public static bool PayAll(string where)
    {
        int total = RelationState.PendingFines;
        // Nothing is charged unless the whole total is affordable; fines are never paid in part.
        if (total <= 0 || GameplayController.Instance.money < total) return false;
        GameplayController.Instance.AddMoney(-total, true, "Fines");
        // Read before ClearFines, so the log shows whether a warrant was in force when paying.
        bool wanted = RelationState.Wanted; // si estaba en busca y captura te quitan la orden
        RelationState.ClearFines();
        Plugin.Debug($"Multas pagadas ({where}): {total} (orden de búsqueda anulada: {wanted})");
        return true;
    }

    // Presets ya parcheados (las bandejas comparten InteractablePreset).
    private static readonly System.Collections.Generic.HashSet<string> PatchedPresets = new();

    private static void AddActionToTrays()
    {
        var trays = CityData.Instance.caseTrays;
        for (int i = 0; i < trays.Count; i++)
        {
            var tray = trays[i];
            if (tray == null || tray.preset == null) continue;
            var preset = tray.preset;
            // Trays share presets, so the action is added once per preset name. Each tray still
            // refreshes its own actions.
            if (PatchedPresets.Add(preset.name)) AddAction(preset);
            tray.UpdateCurrentActions();
        }
    }

    // La acción del formulario en el preset de la bandeja; su texto sale de ui.interaction.
    private static void AddAction(InteractablePreset preset)
    {
        preset.actions.Add(new InteractablePreset.InteractionAction { interactionName = ActionName });
    }

    private static void OpenForm()
    {
        string cur = CityControls.Instance.cityCurrency;
        float now = SessionData.Instance.gameTime;
        int total = RelationState.PendingFines;
        // When this is false the pay button is disabled, while the list is still shown.
        bool canPay = total > 0 && GameplayController.Instance.money >= total;

        var sb = new System.Text.StringBuilder();
        // Las presentadas y sin pagar
        var all = RelationState.Reports.Where(r => r.Filed && !r.Paid).ToList();
        if (all.Count == 0) sb.AppendLine(Texts.Get("form_empty"));
        foreach (var r in all)
        {
            sb.Append($"• {r.WitnessName}: {Reports.Describe(r)}");
            if (!string.IsNullOrEmpty(r.Address)) sb.Append($" ({r.Address})");
            sb.Append($" — {cur}{r.Fine}");
            if (r.Surcharged && r.StolenValue > 0) sb.Append(' ' + Texts.Get("form_surcharge"));
            sb.AppendLine();
            // Rounded up, so 0.2 remaining shows as 1.
            if (now < r.DueAt) sb.AppendLine("   " + string.Format(Texts.Get("form_due"),
                (int)System.Math.Ceiling(r.DueAt - now)));
            else sb.AppendLine("   " + Texts.Get("form_overdue"));
        }
        sb.AppendLine();
        sb.AppendLine(string.Format(Texts.Get("form_total"), cur + total));
        if (RelationState.Wanted) sb.AppendLine(Texts.Get("form_wanted"));
        if (total > 0 && !canPay) sb.AppendLine(Texts.Get("form_no_money"));

        // El texto del botón lleva el total en el momento de abrir
        StringsPatch.Inject("ui.popups", PayButton, string.Format(Texts.Get("form_pay"), cur + total));
        // Set before opening so ButtonPatch treats the next button press as belonging to this
        // form.
        _formOpen = true;
        PopupMessageController.Instance.PopupMessage(PopupKey, true, canPay, "Cancel", PayButton,
            true, PopupMessageController.AffectPauseState.gameTime, false, "", false, false, false, false, "", "",
            false, "", false, "", sb.ToString(), false);
    }

    // Al empezar la partida, añade la acción a las bandejas de caso.
    [HarmonyLib.HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.StartGame))]
    private static class AddOnStartPatch
    {
        private static void Postfix()
        {
            try { AddActionToTrays(); }
            catch (System.Exception e) { Plugin.Logger.LogError("Error añadiendo el formulario de multas: " + e); }
        }
    }

    // La acción sólo se ve y se puede usar mientras queden multas sin pagar.
    [HarmonyLib.HarmonyPatch(typeof(Interactable), nameof(Interactable.UpdateCurrentActions))]
    private static class AvailabilityPatch
    {
        private static void Postfix(Interactable __instance)
        {
            // Only interactables whose preset is flagged as a tray are touched.
            if (__instance.preset == null || __instance.preset.specialCaseFlag != InteractablePreset.SpecialCase.tray) return;
            foreach (var kv in __instance.currentActions)
            {
                var ca = kv.Value;
                if (ca?.currentAction == null || ca.currentAction.interactionName != ActionName) continue;
                bool has = RelationState.PendingFines > 0;
                // With no pending fines the action is both hidden and disabled.
                ca.display = has; ca.enabled = has;
            }
        }
    }

    // Nuestra acción abre el formulario en lugar de la interacción nativa.
    [HarmonyLib.HarmonyPatch(typeof(Interactable), nameof(Interactable.OnInteraction),
        new System.Type[] { typeof(InteractablePreset.InteractionAction), typeof(Actor), typeof(bool), typeof(float) })]
    private static class InteractionPatch
    {
        private static bool Prefix(InteractablePreset.InteractionAction action)
        {
            // Any other action returns true and runs natively; returning false skips the game's
            // own handling.
            if (action == null || action.interactionName != ActionName) return true;
            OpenForm();
            return false;
        }
    }

    // Pulsar nuestro botón del formulario = pagar; los otros popups siguen su curso normal
    [HarmonyLib.HarmonyPatch(typeof(PopupMessageController), nameof(PopupMessageController.OnButtonPress))]
    private static class ButtonPatch
    {
        private static void Prefix(PopupMessageController __instance, int buttonVal)
        {
            if (!_formOpen || !__instance.active) return;
            // Guards against an index outside the popup's button list.
            if (buttonVal < 0 || buttonVal >= __instance.buttonActions.Count) return;
            var action = __instance.buttonActions[buttonVal];
            // Cleared on any button, Cancel included, so later popups are left alone.
            _formOpen = false;
            if (action != PayButton) return;
            if (PayAll("formulario del ayuntamiento")) Reports.Notify(Texts.Get("msg_fines_paid_form"));
        }
    }
}
