using System.Text.Json;
using HarmonyLib;
using UnityEngine;
namespace SodRelaciones;

[HarmonyPatch(typeof(SaveStateController), nameof(SaveStateController.CaptureSaveStateAsync))]
static class SavePatch
{
  /// <summary>
  /// Runs as a prefix, so the add-on state is written for the same path before the game captures
  /// its save.
  /// </summary>
  static void Prefix(string path) => RelationState.Save(path);
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.StartGame))]
static class StartGamePatch
{
  static void Prefix()
  {
    // Session caches are reset before any load, so nothing carries over from the previous game.
    Aliases.ResetTraderLog();
    Gossip.Reset();
    Mails.Reset();
    IdentityDialog.ResetReferred();
    var restart = RestartSafeController.Instance;
    // State is loaded only when starting from a save with file info. Any other start clears it.
    if (restart != null && restart.loadSaveGame && restart.saveStateFileInfo != null)
      RelationState.Load(restart.saveStateFileInfo.FullName);
    else
      RelationState.Clear();
  }
}

[HarmonyPatch(typeof(InterfaceController), nameof(InterfaceController.UpdateAnchoredSpeechPositions))]
static class AnchoredSpeechGuard
{
  static void Prefix(InterfaceController __instance)
  {
    var list = __instance.anchoredSpeech;
    // Iterates backwards so RemoveAt does not shift unvisited items and skip one.
    for (int i = list.Count - 1; i >= 0; i--)
    {
      var s = list[i];
      if (s == null || s.bubbleRect == null)
      {
        list.RemoveAt(i);
        Plugin.Debug("Bocadillo de texto roto eliminado");
      }
    }
  }
}

/// <summary>
/// The full parameter list picks the one Speak overload to patch.
/// </summary>
[HarmonyPatch(typeof(SpeechController), nameof(SpeechController.Speak), new System.Type[]
{
  typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(bool),
  typeof(Color), typeof(Human), typeof(bool), typeof(bool), typeof(SideJob), typeof(DialogPreset),
  typeof(AIActionPreset.AISpeechPreset), typeof(Interactable), typeof(Human.InteractionDialogInstance)
})]
static class NullSpeechGuard
{
  static bool Prefix(string dictionary, string speechEntryRef)
  {
    // Returning false skips the game's Speak when the dictionary or key is null or empty. The
    // stack trace shows the caller.
    if (!string.IsNullOrEmpty(dictionary) && !string.IsNullOrEmpty(speechEntryRef)) return true;
    Plugin.Logger.LogWarning($"Frase descartada sin clave (diccionario '{dictionary}', clave '{speechEntryRef}'):\n{System.Environment.StackTrace}");
    return false;
  }
}
