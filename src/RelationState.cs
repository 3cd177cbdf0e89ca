/*
 * Keeps the mod's per-save state in one object that is written as JSON to a sidecar file beside
 * the game save. Harmony patches tie it to the game: just before a save is captured the sidecar is
 * written, and just before a game starts other modules are reset and the state is either loaded
 * for the save being opened or cleared. The static accessors hand out the live collections of the
 * current object, and Clear and Load replace that object whole, so a list reference kept by a
 * caller stops being the saved one after either call. The file also carries two guards that drop
 * broken speech bubbles and key-less speech requests.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using HarmonyLib;
using UnityEngine;
namespace SodRelaciones;

[HarmonyPatch(typeof(SaveStateController), nameof(SaveStateController.CaptureSaveStateAsync))]
static class SavePatch
{
  /// <summary>
  /// Runs with the same path the game saves to; write failures are logged inside Save and do not
  /// stop the game's own save.
  /// </summary>
  static void Prefix(string path) => RelationState.Save(path);
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.StartGame))]
static class StartGamePatch
{
  static void Prefix()
  {
    Aliases.ResetTraderLog();
    Gossip.Reset();
    Mails.Reset();
    IdentityDialog.ResetReferred();
    var restart = RestartSafeController.Instance;
    // A save is loaded only when the restart controller asks to load one and has its file;
    // otherwise this is a new game and the state is emptied.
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
    // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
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

[HarmonyPatch(typeof(SpeechController), nameof(SpeechController.Speak), new System.Type[]
{
  typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(bool),
  typeof(Color), typeof(Human), typeof(bool), typeof(bool), typeof(SideJob), typeof(DialogPreset),
  typeof(AIActionPreset.AISpeechPreset), typeof(Interactable), typeof(Human.InteractionDialogInstance)
})]
static class NullSpeechGuard
{
  // Returning false skips the original Speak; the stack trace in the warning shows which caller
  // sent the empty key.
  static bool Prefix(string dictionary, string speechEntryRef)
  {
    if (!string.IsNullOrEmpty(dictionary) && !string.IsNullOrEmpty(speechEntryRef)) return true;
    Plugin.Logger.LogWarning($"Frase descartada sin clave (diccionario '{dictionary}', clave '{speechEntryRef}'):\n{System.Environment.StackTrace}");
    return false;
  }
}

public static class RelationState
{
    /// <summary>
    /// Stamped into every save; Load does not compare it.
    /// </summary>
    private const int Version = 4;

    /// <summary>
    /// Serialized by System.Text.Json through its public properties; the initializers apply only
    /// when a property is absent from the JSON, while an explicit null overrides them, which Load
    /// repairs.
    /// </summary>
    private class SaveFile
    {
        public int Version { get; set; }
        public Dictionary<int, CitizenRecord> Citizens { get; set; } = new();
        public int PendingFines { get; set; }
        public bool Wanted { get; set; }
        public bool HistorySeeded { get; set; }
        public bool FeudsSeeded { get; set; }
        public List<Report> Reports { get; set; } = new();
        public List<Alias> Aliases { get; set; } = new();
        public List<Rumour> Rumours { get; set; } = new();
        public List<Mail> Mails { get; set; } = new();
        public int NextMailId { get; set; } = 1;
        public List<Feud> Feuds { get; set; } = new();
        public Dictionary<int, List<Arrival>> Arrivals { get; set; } = new();
    }

    /// <summary>
    /// Replaced outright by Clear and by a successful Load, never merged.
    /// </summary>
    private static SaveFile _data = new();

    public static List<Report> Reports => _data.Reports;
    public static List<Alias> Aliases => _data.Aliases;
    public static List<Rumour> Rumours => _data.Rumours;
    public static List<Mail> Mails => _data.Mails;
    public static List<Feud> Feuds => _data.Feuds;
    public static Dictionary<int, List<Arrival>> Arrivals => _data.Arrivals;
    public static bool FeudsSeeded { get => _data.FeudsSeeded; set => _data.FeudsSeeded = value; }
    public static bool HistorySeeded { get => _data.HistorySeeded; set => _data.HistorySeeded = value; }
    public static int NextMailId { get => _data.NextMailId; set => _data.NextMailId = value; }
    public static int PendingFines { get => _data.PendingFines; set => _data.PendingFines = value; }

    /// <summary>
    /// Marks every filed report paid and leaves unfiled ones alone, which empties the open list the
    /// fines HUD uses.
    /// </summary>
    public static void ClearFines()
    {
        _data.PendingFines = 0;
        _data.Wanted = false;
        foreach (var report in _data.Reports)
            if (report.Filed)
                report.Paid = true;
    }

    public static void ClearSuspicion()
    {
        foreach (var record in _data.Citizens.Values)
            record.Suspicious = false;
    }

    public static bool Wanted { get => _data.Wanted; set => _data.Wanted = value; }
    public static int FiledReports
    {
        // Counts paid filed reports as well.
        get { var n = 0; foreach (var r in _data.Reports) if (r.Filed) n++; return n; }
    }

    /// <summary>
    /// Registra un ciudadano la primera vez que se le ve
    /// Registers a citizen the first time they're seen.
    /// </summary>
    public static CitizenRecord Get(Human human)
    {
        // Records are keyed by humanID and created on first lookup, so TrustScope and AddTrust
        // never find a citizen without a record.
        if (!_data.Citizens.TryGetValue(human.humanID, out var rec))
        {
            rec = new CitizenRecord { Trust = InitialTrust(human), Identity = IdentityGiven.Unknown };
            _data.Citizens[human.humanID] = rec;
            Plugin.Debug($"Nuevo registro: {human.GetCitizenName()} (id {human.humanID}) amabilidad={human.agreeableness:0.00} " +
                      $"extraversión={human.extraversion:0.00} → confianza inicial {rec.Trust:0.00}");
        }
        return rec;
    }

    public static bool TryGet(Human human, out CitizenRecord rec)
        => _data.Citizens.TryGetValue(human.humanID, out rec);

    public static void AddTrust(Human human, float delta, string reason)
    {
        var rec = Get(human);
        var before = rec.Trust;
        // Trust stays within 0 to 1, so 0.95 plus 0.2 stores 1.
        rec.Trust = System.Math.Clamp(rec.Trust + delta, 0f, 1f);
        Plugin.Debug($"Confianza de {human.GetCitizenName()}: {before:0.00} -> {rec.Trust:0.00} ({reason})");
    }

    /// <summary>
    /// La confianza inicial depende de la personalidad, con una pequeña variación particular de
    /// cada ciudadano que puede empujarlo a cualquiera de los dos lados ligeramente.
    /// Initial trust depends on personality, with a small per-citizen offset that can
    /// nudge them either way slightly.
    /// </summary>
    private static float InitialTrust(Human human)
    {
        // Seeding with humanID gives the same offset, between -0.05 and 0.05, every time;
        // agreeableness 0.5 and extraversion 0.5 give 0.3 + 0.15 + 0.05 = 0.5 plus that offset,
        // then clamped to 0.1–0.9.
        var offset = (float)(new System.Random(human.humanID).NextDouble() - 0.5) * 0.1f;
        return System.Math.Clamp(0.3f + (human.agreeableness * 0.3f) + (human.extraversion * 0.1f) + offset,
            0.1f,
            0.9f);
    }

    /// <summary>
    /// After this, the next Get creates a fresh record with the initial trust.
    /// </summary>
    public static void Forget(Human human) => _data.Citizens.Remove(human.humanID);

    public static void Clear()
    {
        _data = new SaveFile();
        Plugin.Debug("Estado de relaciones reiniciado");
    }

    /// <summary>
    /// The save's extension is dropped, so "slot.sod" maps to "slot.sodrel.json".
    /// </summary>
    private static string SidecarPath(string savePath) => Path.ChangeExtension(savePath, null) + ".sodrel.json";

    /// <summary>
    /// El juego suele añadir su propia extensión a la ranura ya elegida (".sod" o ".sodb").
    /// The game usually adds its own extension to the chosen slot (".sod" or ".sodb").
    /// </summary>
    private static IEnumerable<string> LegacySidecarPaths(string savePath)
    {
        // For "slot.sod" these are "slot.sod.sodrel.json" and "slot.sodb.sodrel.json".
        var basePath = Path.ChangeExtension(savePath, null);
        yield return basePath + ".sod.sodrel.json";
        yield return basePath + ".sodb.sodrel.json";
    }

    public static void Save(string savePath)
    {
        try
        {
            _data.Version = Version;
            // Overwrites any sidecar already at that path.
            File.WriteAllText(SidecarPath(savePath), JsonSerializer.Serialize(_data));
            Plugin.Debug($"Guardadas {_data.Citizens.Count} relaciones y {_data.Reports.Count} denuncias en {SidecarPath(savePath)}");
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError("No se pudo guardar el estado de relaciones: " + e);
        }
    }

    public static void Load(string savePath)
    {
        // Clearing first means a missing or unreadable file leaves an empty state instead of the
        // previous session's data.
        Clear();
        var path = SidecarPath(savePath);
        // The current name is preferred; legacy names are tried in order and the first existing
        // one is used.
        if (!File.Exists(path))
            foreach (var legacy in LegacySidecarPaths(savePath))
            {
                if (!File.Exists(legacy)) continue;
                path = legacy;
                break;
            }
        if (!File.Exists(path))
        {
            Plugin.Debug($"La partida {Path.GetFileName(savePath)} no tiene datos de relaciones; se empieza de cero");
            return;
        }
        try
        {
            var data = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path));
            // A JSON literal null deserializes to null, in which case the cleared state is kept.
            if (data != null)
            {
                // Restores collections that the JSON set to null, so the accessors and the
                // reports' extra crimes are never null for callers.
                data.Citizens ??= new Dictionary<int, CitizenRecord>();
                data.Reports ??= new List<Report>();
                data.Aliases ??= new List<Alias>();
                data.Rumours ??= new List<Rumour>();
                data.Mails ??= new List<Mail>();
                data.Feuds ??= new List<Feud>();
                data.Arrivals ??= new Dictionary<int, List<Arrival>>();
                foreach (var report in data.Reports)
                    report.ExtraCrimes ??= new List<string>();
                _data = data;
            }
            Plugin.Debug($"Cargadas {_data.Citizens.Count} relaciones y {_data.Reports.Count} denuncias de {path}");
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError("No se pudo cargar el estado de relaciones: " + e);
        }
    }
}
