// Stand-in for the game's conversations and interactions: interactables and their actions, the
// interaction and dialog controllers, dialog presets and options, speech and the string table.
// Each patched method does the game's plain part: SetDialog opens or closes a conversation,
// ExecuteDialog asks a game question with a success roll, Speak says a line from the table.
using System;
using UnityEngine;
using Il2CppSystem.Collections.Generic;

public class InteractablePreset : ScriptableObject
{
    public enum SpecialCase { none, tray, door }

    public class InteractionAction
    {
        public string interactionName;
    }

    public SpecialCase specialCaseFlag;
    public List<InteractionAction> actions = new();
}

public class Interactable : Il2CppSystem.Object
{
    public class InteractableCurrentAction
    {
        public InteractablePreset.InteractionAction currentAction;
        public bool display;
        public bool enabled;
    }

    public string name;
    public Actor isActor;
    public InteractablePreset preset;
    public float val;
    public Dictionary<string, InteractableCurrentAction> currentActions = new();

    /// <summary>Rebuilds the actions offered from the preset's list.</summary>
    public void UpdateCurrentActions()
    {
        currentActions.Clear();
        if (preset == null) return;
        foreach (var action in preset.actions)
            currentActions[action.interactionName] = new InteractableCurrentAction { currentAction = action, display = true, enabled = true };
    }

    public void OnInteraction(InteractablePreset.InteractionAction action, Actor who, bool allowDelays, float additionalDelay)
    {
        Console.WriteLine($"[game] you use {name}: {Strings.Get("ui.interaction", action.interactionName)}");
    }
}

public class InteractableController : MonoBehaviour
{
    public Interactable interactable;
}

public class Evidence : Il2CppSystem.Object
{
    public enum DataKey { name, photo, address, work }
    public enum Discovery { Custom, home, work }

    public string name;
    public List<Discovery> discoveries = new();

    public void AddDiscovery(Discovery discovery) => discoveries.Add(discovery);
}

public class EvidenceWitness : Evidence
{
    public class DialogOption
    {
        public DialogPreset preset;
    }

    public Dictionary<DataKey, List<DialogOption>> dialogOptions = new();

    public List<DialogOption> GetDialogOptions(DataKey key) =>
        dialogOptions.TryGetValue(key, out var list) ? list : new List<DialogOption>();

    public void AddDialogOption(DataKey key, DialogPreset newPreset, SideJob newSideJob, Interactable newRoom,
        Human newAbout, bool allowPresetDuplicates, bool notifyPlayer)
    {
        if (!dialogOptions.TryGetValue(key, out var list)) dialogOptions[key] = list = new List<DialogOption>();
        list.Add(new DialogOption { preset = newPreset });
    }
}

public class DialogPreset : ScriptableObject
{
    public enum SpecialCase { None, JobDetails, Telephone }
    public enum InputSetting { NoInput, Text }

    public string msgID;
    public int ranking;
    public Evidence.DataKey tiedToKey;
    public SpecialCase specialCase;
    public bool defaultOption, telephoneCallOption, hospitalDecisionOption, removeAfterSaying, dailyReplenish, isJobDetails;
    public int cost;
    public bool usePercentageCost, useAllWealthIfNotEnough, displayAsIllegal;
    public InputSetting inputBox;
    public string preceedingSyntax = string.Empty, followingSyntax = string.Empty;
    public bool useSuccessTest, requiresPassword;
    public List<string> responses = new();
    public List<DialogPreset> followUpDialogSuccess = new(), followUpDialogFail = new();
    public List<DialogPreset> removeDialog = new(), removeDialogOnSuccess = new(), removeDialogOnFail = new();
}

public class SideJob { }

public class AIActionPreset
{
    public class AISpeechPreset { }
}

public class InteractionController
{
    public enum ConversationType { Normal, Telephone }

    public static InteractionController Instance;
    public bool dialogMode;
    public Interactable talkingTo;
    public bool isRemote;
    public ConversationType dialogType;
    public InteractableController currentLookingAtInteractable;
    /// <summary>A line that ends the conversation was said; the conversation closes after it.</summary>
    public bool endAfterSpeech;

    public void SetDialog(bool val, Interactable newTalkingTo, bool newIsRemote = false,
        ConversationType newConvoType = ConversationType.Normal)
    {
        dialogMode = val;
        talkingTo = val ? newTalkingTo : null;
        isRemote = val && newIsRemote;
        dialogType = newConvoType;
        endAfterSpeech = false;
        if (val && newTalkingTo?.isActor is Human h && h.speechController != null)
            h.speechController.Speak("dds.blocks", h.greeting, false, false, false, 0f, false, default, null, false, false,
                null, null, null, Player.Instance.interactable, null);
    }
}

public class DialogController
{
    public static DialogController Instance;
    /// <summary>The success chance of a question before upgrades.</summary>
    public float baseSuccessChance = 0.5f;

    public bool TestSpecialCaseAvailability(DialogPreset preset, Citizen saysTo)
    {
        return preset != null && (preset.specialCase == DialogPreset.SpecialCase.None || saysTo.isAtWork);
    }

    /// <summary>Asks the question: pays its cost, rolls for success and says the answer.</summary>
    public bool ExecuteDialog(EvidenceWitness.DialogOption dialog, Interactable saysTo)
    {
        var preset = dialog.preset;
        var human = saysTo.isActor as Human;
        if (preset.cost > 0)
        {
            if (GameplayController.Instance.money < preset.cost) return false;
            GameplayController.Instance.AddMoney(-preset.cost, true, preset.name);
        }
        float chance = baseSuccessChance + UpgradeEffectController.GetUpgradeEffect(SyncDiskPreset.Effect.dialogSuccess);
        bool success = !preset.useSuccessTest || UnityEngine.Random.value < chance;
        human?.speechController?.Speak("dds.blocks", preset.msgID + (success ? "_success" : "_fail"), false, false, false, 0f,
            false, default, null, false, false, null, preset, null, Player.Instance.interactable, null);
        return success;
    }
}

public class SpeechController : MonoBehaviour
{
    public Human actor;

    public void Speak(string dictionary, string speechEntryRef, bool useParsing, bool shouting, bool interupt,
        float delay, bool forceColour, Color color, Human speakAbout, bool endsDialog, bool jobHandIn,
        SideJob sideJob, DialogPreset dialogPreset, AIActionPreset.AISpeechPreset aiSpeechPreset,
        Interactable speakingTo, Human.InteractionDialogInstance dialogInstance)
    {
        Console.WriteLine($"{actor.GetCitizenName()}: {Strings.Get(dictionary, speechEntryRef)}");
        InterfaceController.Instance.anchoredSpeech.Add(new SpeechBubbleController
        {
            bubbleRect = new RectTransform(), shownAt = Time.unscaledTime
        });
        if (endsDialog && InteractionController.Instance.dialogMode) InteractionController.Instance.endAfterSpeech = true;
    }
}

public class Strings
{
    public class DisplayString
    {
        public string displayStr;
        public string alternateStr;
    }

    /// <summary>The game's text files: language, then dictionary, then key and text.</summary>
    public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>> textFiles = new();

    public static Dictionary<string, Dictionary<string, DisplayString>> stringTable = new();

    /// <summary>Reads the text files of the game's language (English where it has none) into the table.</summary>
    public static void LoadTextFiles()
    {
        stringTable = new Dictionary<string, Dictionary<string, DisplayString>>();
        if (!textFiles.TryGetValue(Game.Instance.language, out var files) && !textFiles.TryGetValue("English", out files)) return;
        foreach (var file in files)
        {
            var dict = new Dictionary<string, DisplayString>();
            foreach (var entry in file.Value)
                dict[entry.Key.ToLower()] = new DisplayString { displayStr = entry.Value, alternateStr = entry.Value };
            stringTable[file.Key] = dict;
        }
    }

    public static string Get(string dictionary, string key)
    {
        return stringTable.TryGetValue(dictionary, out var dict) && dict.TryGetValue(key.ToLower(), out var s) ? s.displayStr : key;
    }

    public static string GetTextForComponent(string msgID) => Get("dds.blocks", msgID);
}
