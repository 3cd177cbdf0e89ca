/*
 * Shows an F7 debug menu as a screen overlay and runs the chosen entry of a fixed command table
 * against the citizen that DebugPanel.Target returns. The overlay is built the first time it is
 * needed. Each Update call then toggles the menu, moves a selection that wraps around with the
 * arrow keys, runs the selection on the right arrow, and redraws the list. State lives in static
 * fields, so it persists between frames and scenes. Commands that need a target refuse to run
 * without one, and exceptions from a command are logged instead of thrown.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SodRelaciones;

/// <summary>
/// Menú interactivo de depuración (F7): navegar con ↑↓, ejecutar con →. Más manejable que la
/// consola de BepInEx para probar funciones y para las pruebas en directo.
/// </summary>
public static class DebugMenu
{
    private static GameObject? _root, _panel;
    private static TextMeshProUGUI? _text;
    private static bool _open;
    private static int _selected;

    /// <summary>
    /// Array order sets menu order. The h! in entries that need a target relies on Run rejecting a
    /// null target before it calls the action.
    /// </summary>
    private static readonly (string Label, bool NeedsTarget, Action<Human?> Run)[] Commands =
    {
        ("Tiempo rápido (sí/no)", false, _ => ToggleFastTime()),
        ("Confianza +0,2", true, h => RelationState.AddTrust(h!, 0.2f, "depuración")),
        ("Confianza -0,2", true, h => RelationState.AddTrust(h!, -0.2f, "depuración")),
        ("Cotilleos de prueba (uno de cada tipo)", true, h => Gossip.DebugSeed(h!)),
        ("Correo y diario de prueba", true, h => Mails.DebugTest(h!)),
        ("Ver sus cotilleos (log)", true, h => Gossip.DebugDump(h!)),
        ("Propagar rumores ahora", false, _ => Gossip.DebugSpread()),
        ("Testigos de asesinato (aviso + log)", false, _ => Gossip.DebugMurderWitnesses()),
        ("Borrar correos de cotilleo antiguos", false, _ => Mails.DebugPurgeOldGossip()),
        ("Ver enemistades (log)", false, _ => Feuds.DebugDump()),
        ("Recrear enemistades", false, _ => Feuds.DebugReseed()),
        ("Borrar llegadas tarde", false, _ => Gossip.DebugPurgeLate()),
        ("Olvidar todo sobre él", true, h => Gossip.DebugForget(h!)),
        ("+5000 de dinero", false, _ => GameplayController.Instance.AddMoney(5000, true, "Debug")),
    };

    /// <summary>Construye el panel la primera vez que hay partida.</summary>
    private static bool EnsureCreated()
    {
        if (_root != null) return true;
        // The font is borrowed from the game's interaction text, so building waits until it
        // exists. Returning false makes Update skip this frame and try again on the next.
        if (InterfaceControls.Instance == null || InterfaceControls.Instance.actionInteractionText == null) return false;

        TMP_FontAsset font = InterfaceControls.Instance.actionInteractionText.font;

        _root = new GameObject("SodRelDebugMenu");
        // Keeping the root across scene loads keeps _root non-null, so the overlay is built only
        // once.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        Canvas canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 101 draws this menu above the debug panel's canvas, which uses 100.
        canvas.sortingOrder = 101;
        CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);

        _panel = new GameObject("Panel");
        _panel.transform.SetParent(_root.transform, false);
        RectTransform panel = _panel.AddComponent<RectTransform>();
        // The panel is anchored at the bottom-left corner, 24 reference units in from each edge.
        panel.anchorMin = panel.anchorMax = new Vector2(0, 0);
        panel.pivot = new Vector2(0, 0);
        panel.anchoredPosition = new Vector2(24, 24);
        panel.sizeDelta = new Vector2(440, 455);
        Image bg = _panel.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.75f);
        // With raycasts off, the overlay does not catch mouse clicks meant for the game.
        bg.raycastTarget = false;

        GameObject textGo = new GameObject("Text");
        textGo.transform.SetParent(_panel.transform, false);
        RectTransform rt = textGo.AddComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(12, 10);
        rt.offsetMax = new Vector2(-12, -10);
        _text = textGo.AddComponent<TextMeshProUGUI>();
        _text.font = font;
        _text.fontSize = 19f;
        _text.alignment = TextAlignmentOptions.TopLeft;
        _text.enableWordWrapping = true;
        _text.raycastTarget = false;

        _panel.SetActive(false);
        return true;
    }

    /// <summary>Bucle del menú (tiene su propia actualización para funcionar mientras hablas).</summary>
    public static void Update()
    {
        bool usable = Plugin.DebugKeys.Value && SessionData.Instance != null && SessionData.Instance.startedGame;

        // The toggle only responds while usable, but _open is kept while unusable, so a menu that
        // was open comes back once the conditions hold again.
        if (usable && Input.GetKeyDown(KeyCode.F7)) _open = !_open;

        // Hiding happens before EnsureCreated, so a closed menu never builds its objects.
        if (!usable || !_open)
        {
            if (_panel != null) _panel.SetActive(false);
            return;
        }
        if (!EnsureCreated()) return;

        // Adding Length-1 instead of subtracting 1 keeps the modulo non-negative. With 14
        // commands, pressing up at 0 gives (0+13)%14 = 13.
        if (Input.GetKeyDown(KeyCode.UpArrow)) _selected = (_selected + Commands.Length - 1) % Commands.Length;
        if (Input.GetKeyDown(KeyCode.DownArrow)) _selected = (_selected + 1) % Commands.Length;

        // The target is read once per frame, so the command that runs and the header that is drawn
        // use the same citizen.
        Human? target = DebugPanel.Target();
        if (Input.GetKeyDown(KeyCode.RightArrow)) Run(target);

        var sb = new StringBuilder("<b>Depuración</b>  (F7 cerrar · ↑↓ elegir · → ejecutar)\n");
        sb.Append(target != null ? $"Objetivo: <color=#60c0ff>{target.GetCitizenName()}</color>\n" : "Objetivo: <color=#888888>mira a un ciudadano</color>\n");
        for (int i = 0; i < Commands.Length; i++)
        {
            string label = Commands[i].Label;
            // Blocked entries are only greyed out. They can still be selected, and Run rejects
            // them.
            bool blocked = Commands[i].NeedsTarget && target == null;
            string shown = blocked ? $"<color=#777777>{label}</color>" : label;
            sb.Append(i == _selected ? $"<color=#ffd040>▶ {shown}</color>\n" : $"   {shown}\n");
        }
        _text!.text = sb.ToString();
        _panel!.SetActive(true);
    }

    private static void Run(Human? target)
    {
        var (label, needsTarget, action) = Commands[_selected];
        if (needsTarget && target == null)
        {
            IdentityDialog.Notify("Depuración: mira a un ciudadano primero");
            return;
        }
        try
        {
            action(target);
            // This is logged only after the action returns without throwing.
            Plugin.Debug($"Depuración: {label}" + (target != null ? $" → {target.GetCitizenName()}" : ""));
        }
        catch (Exception e) { Plugin.Logger.LogError($"Depuración: error en «{label}»: {e}"); }
    }

    private static void ToggleFastTime()
    {
        SessionData s = SessionData.Instance;
        // Any speed other than Fastest counts as slow. Toggling from that speed goes to Fastest,
        // and toggling from Fastest goes to Normal.
        bool fast = s.currentTimeSpeed != SessionData.TimeSpeed.Fastest;
        s.SetTimeSpeed(fast ? SessionData.TimeSpeed.Fastest : SessionData.TimeSpeed.Normal);
        IdentityDialog.Notify(fast ? "Depuración: tiempo rápido" : "Depuración: tiempo normal");
    }
}
