/*
 * After the game loads its text files, registers the mod's texts as a dictionary of their own and
 * adds two entries to the game's interaction and popup dictionaries. The postfix runs after each
 * load, so the entries are rebuilt whenever the game reloads its text. All keys are stored in
 * lower case.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSystem.IO;
using UnityEngine;
namespace SodRelaciones;

[HarmonyPatch(typeof(Strings), nameof(Strings.LoadTextFiles))]
static class StringsPatch
{
  static void Postfix()
  {
    // A new table each time, so it replaces any earlier one under the mod's dictionary name.
    var dict = new Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>();
    foreach (var kv in Texts.All)
    {
      var ds = new Strings.DisplayString { displayStr = kv.Value, alternateStr = kv.Value };
      dict[kv.Key.ToLower()] = ds;
    }
    Strings.stringTable[Texts.Dictionary] = dict;
    Inject("ui.interaction", "SodRel_FinesForm", Texts.Get("action_fines_form"));
    Inject("ui.popups", "sodrel_fines_title", Texts.Get("form_title"));
    Plugin.Debug("Textos inyectados (" + Game.Instance?.language + ")");
  }

  /// <summary>
  /// Creates the target dictionary if it is absent and overwrites any existing entry with the same
  /// key.
  /// </summary>
  internal static void Inject(string dictionary, string key, string value)
  {
    if (!Strings.stringTable.ContainsKey(dictionary))
      Strings.stringTable[dictionary] = new Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>();
    Strings.stringTable[dictionary][key.ToLower()] = new Strings.DisplayString
    { displayStr = value, alternateStr = value };
  }
}
