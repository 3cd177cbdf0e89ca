/*
 * Shows a top-left overlay with a trust bar and a text summary for the citizen the player is
 * looking at or talking to. Refresh finds that citizen through Target, which DebugMenu also uses.
 * It reads the citizen's relation record and builds the text from summaries supplied by Gossip,
 * Detective, Feuds and Reports. The overlay is built lazily, and only once a citizen is targeted.
 * It is hidden when the option is off, when no game has started, or when there is no target.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SodRelaciones;

/// <summary>
/// Panel de depuración. Muestra dentro del juego, del ciudadano al que miras o con el que
/// hablas, toda su información: confianza, si te conoce, si es reacio, si sospecha, qué te vio,
/// su opinión de los detectives y sus cotilleos.
/// </summary>
public static class DebugPanel
{
    /// <summary>
    /// The bar background and the fill share this width, so the fill's width is this value times
    /// the clamped trust.
    /// </summary>
    private const float BarWidth = 300f;
    private static GameObject? _root, _panel;
    private static RectTransform? _fill;
    private static Image? _fillImage;
    private static TextMeshProUGUI? _text;

    // ---------- Construcción (reutiliza la fuente de la interacción del juego) ----------

    private static bool EnsureCreated()
    {
        if (_root != null) return true;
        if (InterfaceControls.Instance == null || InterfaceControls.Instance.actionInteractionText == null) return false;

        TMP_FontAsset font = InterfaceControls.Instance.actionInteractionText.font;

        _root = new GameObject("SodRelDebugPanel");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        Canvas canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 100 keeps this panel below the debug menu, which uses 101.
        canvas.sortingOrder = 100;
        CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);

        _panel = new GameObject("Panel");
        _panel.transform.SetParent(_root.transform, false);
        RectTransform panel = _panel.AddComponent<RectTransform>();
        panel.pivot = new Vector2(0, 1);
        panel.anchorMin = panel.anchorMax = new Vector2(0, 1);
        // The pivot and anchors at (0,1) pin the panel's top-left corner 24 units in from the
        // screen's top-left corner.
        panel.anchoredPosition = new Vector2(24, -24);
        panel.sizeDelta = new Vector2(320, 200);
        Image bg = _panel.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.65f);
        bg.raycastTarget = false;

        // Barra de confianza: rojo (no cree) → verde (confía).
        GameObject barBg = new GameObject("BarBg");
        barBg.transform.SetParent(_panel.transform, false);
        RectTransform bgRt = barBg.AddComponent<RectTransform>();
        bgRt.pivot = new Vector2(0, 1);
        bgRt.anchorMin = bgRt.anchorMax = new Vector2(0, 1);
        bgRt.anchoredPosition = new Vector2(10, -10);
        bgRt.sizeDelta = new Vector2(BarWidth, 14);
        Image barBgImg = barBg.AddComponent<Image>();
        barBgImg.color = new Color(0.3f, 0.3f, 0.3f, 1f);
        barBgImg.raycastTarget = false;

        GameObject fillGo = new GameObject("Fill");
        fillGo.transform.SetParent(barBg.transform, false);
        _fill = fillGo.AddComponent<RectTransform>();
        // A left-middle pivot makes the fill grow rightward from the bar's left edge when Refresh
        // changes its width.
        _fill.pivot = new Vector2(0, 0.5f);
        _fill.anchorMin = _fill.anchorMax = new Vector2(0, 0.5f);
        _fill.anchoredPosition = Vector2.zero;
        _fillImage = fillGo.AddComponent<Image>();
        _fillImage.raycastTarget = false;

        GameObject textGo = new GameObject("Text");
        textGo.transform.SetParent(_panel.transform, false);
        RectTransform rt = textGo.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0, 0);
        rt.anchorMax = new Vector2(1, 1);
        rt.offsetMin = new Vector2(10, 8);
        // The top offset of -30 leaves room for the bar, which sits 10 units down and is 14 units
        // tall.
        rt.offsetMax = new Vector2(-10, -30);
        _text = textGo.AddComponent<TextMeshProUGUI>();
        _text.font = font;
        _text.fontSize = 18f;
        _text.alignment = TextAlignmentOptions.TopLeft;
        _text.enableWordWrapping = true;
        _text.raycastTarget = false;

        _panel.SetActive(false);
        return true;
    }

    // ---------- Actualización (cada fotograma) ----------

    /// <summary>
    /// El humano que se está mirando o con el que se habla.
    /// </summary>
    internal static Human? Target()
    {
        InteractionController ic = InteractionController.Instance;
        if (ic == null) return null;

        // During dialog the conversation partner takes priority over whatever is being looked at.
        Interactable? i = ic.dialogMode && ic.talkingTo != null ? ic.talkingTo
            : ic.currentLookingAtInteractable != null ? ic.currentLookingAtInteractable.interactable : null;
        if (i == null || i.isActor == null) return null;
        Human? h = i.isActor.TryCast<Human>();
        // The player is excluded, so only other humans become targets.
        return h != null && !h.isPlayer ? h : null;
    }

    /// <summary>Se llama cinco veces por segundo desde ReportTicker.Update().</summary>
    public static void Refresh()
    {
        if (!Plugin.DebugPanel.Value || SessionData.Instance == null || !SessionData.Instance.startedGame)
        {
            if (_panel != null) _panel.SetActive(false);
            return;
        }

        Human? h = Target();
        if (h == null)
        {
            if (_panel != null) _panel.SetActive(false);
            return;
        }
        // Target is checked before EnsureCreated, so nothing is built until a citizen is first
        // targeted.
        if (!EnsureCreated()) return;

        CitizenRecord r = RelationState.Get(h);

        // Trust 0.5 gives a fill 150 units wide. Color.Lerp also clamps its factor, so trust 0.5
        // gives the colour halfway from red to green.
        _fill!.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(r.Trust), 14);
        _fillImage!.color = Color.Lerp(new Color(0.9f, 0.15f, 0.1f), new Color(0.2f, 0.85f, 0.25f), r.Trust);

        // Suspicion overrides trust. After that the thresholds are checked in ascending order, so
        // trust 0.3 reads Frío, 0.5 reads Neutral and 0.6 reads Cordial.
        string attitude = r.Suspicious ? "<color=#ff5040>RECELOSO (avisa a la policía)</color>"
                        : r.Trust < 0.2f ? "<color=#ff5040>Hostil (no habla)</color>"
                        : r.Trust < 0.4f ? "<color=#ffb020>Frío</color>"
                        : r.Trust < 0.6f ? "Neutral"
                        : "<color=#60e070>Cordial</color>";

        // The discard case covers every other Identity value and reports that the citizen has not
        // asked yet.
        string asked = r.Identity switch
        {
            IdentityGiven.RealName => "nombre real",
            IdentityGiven.Alias => "alias «" + r.AliasName + "»",
            IdentityGiven.Refused => "no sabe quién eres",
            _ => "aún no ha preguntado",
        };

        var sb = new StringBuilder();
        sb.Append($"<b>{h.GetCitizenName()}</b>  confianza {r.Trust:0.00}\n");
        sb.Append($"Actitud: {attitude}\n");
        sb.Append($"Te conoce: {asked}\n");

        // ¿Por qué es (o no es) buen testigo?
        string traits = Gossip.WitnessTraits(h);
        if (traits.Length > 0) sb.Append($"Testigo: {traits}\n");

        float opinion = Detective.Opinion(h);
        // The format always shows a sign: 0.1 prints "+0.10" and -0.25 prints "-0.25". The tier
        // label is computed from the same value.
        sb.Append($"Opinión de detectives: {opinion:+0.00;-0.00} ({Detective.Tier(opinion)}){(r.KnowsDetective ? " · <color=#60c0ff>sabe que eres detective</color>" : "")}{(r.Motive != null ? " · excusa: " + r.Motive : "")}\n");

        if (r.CaughtLying) sb.Append("<color=#ffb020>Te ha pillado mintiendo</color>\n");
        if (r.SawCrimes.Count > 0)
            sb.Append($"Te vio: {Reports.CrimeList(r.SawCrimes)}{(r.RecognitionDone ? " (ya te reconoció)" : "")}\n");

        string? feud = Feuds.Describe(h);
        if (feud != null) sb.Append($"<color=#ff8060>Enemistad {feud}</color>\n");

        // CountFor returns the total and gives the untold count through the out parameter. The
        // line only appears when there is at least one.
        int count = Gossip.CountFor(h, out int untold);
        if (count > 0) sb.Append($"Cotilleos: {count} ({untold} sin contar)\n");

        // The police check comes first, so a police officer's work status is never shown.
        string role = h.isEnforcer ? (h.isOnDuty ? "policía de servicio" : "policía fuera de servicio")
                    : h.isAtWork ? "trabajando" : "fuera del trabajo";
        sb.Append($"<size=15>{role} · amabilidad {h.agreeableness:0.00} · meticulosidad {h.conscientiousness:0.00}</size>");

        _text!.text = sb.ToString();
        _panel!.SetActive(true);
    }
}
