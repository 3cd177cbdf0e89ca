// Stand-in for the game's interface: notifications, windows, popups, speech bubbles, icons and
// the interaction text whose font the plug-in's overlays borrow. What the game would show is
// printed on the console, one line each.
using System;
using UnityEngine;
using Il2CppSystem.Collections.Generic;

public class SpeechBubbleController
{
    public RectTransform bubbleRect;
    public float shownAt;
}

public class GameMessageController
{
    public enum PingOnComplete { Nothing, Evidence, Location }
}

public class InterfaceControls
{
    public enum Icon { Task, PeopleWaiting, suspicious, money }

    public class IconConfig
    {
        public Icon iconType;
        public Sprite sprite;
    }

    public static InterfaceControls Instance;
    public TMPro.TextMeshProUGUI actionInteractionText;
    public List<IconConfig> iconReference = new();
}

public class InterfaceController
{
    public enum GameMessageType { Normal, notification, keyMerge }

    public static InterfaceController Instance;
    public List<SpeechBubbleController> anchoredSpeech = new();
    /// <summary>How long a speech bubble stays before its rect is destroyed.</summary>
    public float bubbleSeconds = 5f;

    /// <summary>
    /// Places each bubble over its speaker. Bubbles whose time is up lose their rect, as when the
    /// engine destroys it, but stay listed.
    /// </summary>
    public void UpdateAnchoredSpeechPositions()
    {
        foreach (var s in anchoredSpeech)
        {
            s.bubbleRect.anchoredPosition = new Vector2(0, 40);
            // The rect becomes a real null here, so null checks and ?. see it. A destroyed Unity
            // object stays referenced and counts as null only through Unity's own == operator.
            if (Time.unscaledTime - s.shownAt > bubbleSeconds) s.bubbleRect = null;
        }
    }

    public void NewGameMessage(GameMessageType newType, int newNumerical, string newMessage,
        InterfaceControls.Icon newIcon = InterfaceControls.Icon.Task, AudioEvent additionalSFX = null,
        bool colourOverride = false, Color col = default, int newMessageID = -1, float newMessageDelay = 0f,
        Evidence linkEvidence = null, GameMessageController.PingOnComplete ping = GameMessageController.PingOnComplete.Nothing,
        Evidence pingEvidence = null, Interactable moveToOnDestroy = null, Human aboutHuman = null)
    {
        Console.WriteLine("[message] " + newMessage);
    }

    public void SpawnWindow(Evidence passedEvidence, Evidence.DataKey passedEvidenceKey, List<Evidence.DataKey> passedKeys,
        string presetName, bool worldInteraction, bool autoPosition, Vector2 forcePosition, Interactable passedInteractable,
        SideJob passedCase, Human passedHuman, bool passDialogSuccess)
    {
        Console.WriteLine("[window] " + passedEvidence.name);
    }
}

public class PopupMessageController
{
    public enum AffectPauseState { none, gameTime, realTime }

    public static PopupMessageController Instance;
    public bool active;
    public List<string> buttonActions = new();

    public void PopupMessage(string newMessageListKey, bool enableLeftButton, bool enableRightButton,
        string leftButtonMsg, string rightButtonMsg, bool anyButtonClosesMsg, AffectPauseState affectPauseState,
        bool enableInputField, string inputFieldDefault, bool enableColourPicker, bool enableTutorialButton,
        bool enableInputFieldSlider, bool enableHelpButton, string helpKey, string tutorialKey, bool enableCopyButton,
        string copyValue, bool enableCaseButton, string caseButtonKey, string newMessageOverride, bool showIcon)
    {
        active = true;
        buttonActions.Clear();
        if (enableLeftButton) buttonActions.Add(leftButtonMsg);
        if (enableRightButton) buttonActions.Add(rightButtonMsg);
        Console.WriteLine("[popup] " + Strings.Get("ui.popups", newMessageListKey + "_title"));
        foreach (var line in newMessageOverride.TrimEnd().Split('\n')) Console.WriteLine("  " + line.TrimEnd('\r'));
        for (int i = 0; i < buttonActions.Count; i++) Console.WriteLine($"  [{i}] {Strings.Get("ui.popups", buttonActions[i])}");
    }

    public void OnButtonPress(int buttonVal)
    {
        if (!active || buttonVal < 0 || buttonVal >= buttonActions.Count)
        {
            Console.WriteLine("[popup] no such button");
            return;
        }
        Console.WriteLine("[popup] pressed " + Strings.Get("ui.popups", buttonActions[buttonVal]));
        active = false;
    }
}
