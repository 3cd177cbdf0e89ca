/*
 * Draws a small top-right overlay that shows the total of pending fines and the hours left until
 * the earliest unpaid filed report falls due, coloured by urgency. Refresh decides the text, the
 * colour and whether to pulse, storing colour and pulse in shared static fields. Animate reads
 * those fields and can run between refreshes to keep a pulse moving. The UI is built lazily by
 * EnsureCreated, which waits until the game's interface controls and their text font exist, so
 * Refresh simply retries on a later call until then.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SodRelaciones;

public static class FinesHud
{
  /// <summary>
  /// Thresholds in game hours remaining: under 6 is red and under 12 is amber; anything later stays
  /// white.
  /// </summary>
  const float AmberHours = 12f,
      RedHours = 6f;
  static readonly Color White = new(.95f, .95f, .95f), Amber = new(1f, .7f, .1f), Red = new(1f, .2f, .15f);
  static GameObject _root, _panel;
  static Image _icon;
  static TextMeshProUGUI _text, _extra;
  /// <summary>
  /// Written by Refresh and read by Animate on every call, so the flashing continues without
  /// recomputing the fines.
  /// </summary>
  static bool _pulse;
  static Color _color = new(.95f, .95f, .95f);

  /// <summary>
  /// Builds the canvas once; while the interface instance or its text is missing it returns false
  /// and leaves _root null, so the next call tries again.
  /// </summary>
  static bool EnsureCreated()
  {
    if (_root != null) return true;
    if (InterfaceControls.Instance == null || InterfaceControls.Instance.actionInteractionText == null)
      return false;
    _root = new GameObject("SodRelFinesHUD");
    // Kept across scene loads, so _root stays non-null and the HUD is not rebuilt after a level
    // change.
    Object.DontDestroyOnLoad(_root);
    var c = _root.AddComponent<Canvas>();
    c.renderMode = RenderMode.ScreenSpaceOverlay;
    c.sortingOrder = 100;
    var s = _root.AddComponent<CanvasScaler>();
    s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    s.referenceResolution = new Vector2(1920, 1080);

    _panel = new GameObject("Panel");
    _panel.transform.SetParent(_root.transform, false);
    var pr = _panel.AddComponent<RectTransform>();
    // Pivot and anchors at the top-right corner, so the panel sits 24 reference pixels in from
    // that corner at any screen size.
    pr.pivot = pr.anchorMax = pr.anchorMin = new Vector2(1, 1);
    pr.anchoredPosition = new Vector2(-24, -24);
    pr.sizeDelta = new Vector2(250, 48);
    var bg = _panel.AddComponent<Image>();
    bg.color = new Color(0, 0, 0, .6f);
    bg.raycastTarget = false;

    var io = new GameObject("Icon");
    io.transform.SetParent(_panel.transform, false);
    var ir = io.AddComponent<RectTransform>();
    ir.pivot = ir.anchorMax = ir.anchorMin = new Vector2(0, .5f);
    ir.anchoredPosition = new Vector2(8, 0);
    ir.sizeDelta = new Vector2(36, 36);
    _icon = io.AddComponent<Image>();
    _icon.raycastTarget = false;
    _icon.preserveAspect = true;
    // If several entries match, the last one wins; if none match, the icon keeps no sprite.
    foreach (var entry in InterfaceControls.Instance.iconReference)
      if (entry.iconType == InterfaceControls.Icon.suspicious) _icon.sprite = entry.sprite;

    var tx = new GameObject("Text");
    tx.transform.SetParent(_panel.transform, false);
    var tr = tx.AddComponent<RectTransform>();
    tr.anchorMin = new Vector2(0, 0);
    tr.anchorMax = new Vector2(1, 1);
    // Left inset of 52 is the 8 px margin, the 36 px icon and an 8 px gap, so the text starts just
    // right of the icon.
    tr.offsetMin = new Vector2(8 + 36 + 8, 0);
    tr.offsetMax = new Vector2(-10, 0);
    _text = tx.AddComponent<TextMeshProUGUI>();
    _text.font = InterfaceControls.Instance.actionInteractionText.font;
    _text.fontSize = 24;
    _text.alignment = TextAlignmentOptions.MidlineLeft;
    _text.enableWordWrapping = false;
    _text.raycastTarget = false;

    var ex = new GameObject("Extra");
    ex.transform.SetParent(_panel.transform, false);
    var er = ex.AddComponent<RectTransform>();
    er.pivot = er.anchorMax = er.anchorMin = new Vector2(1, 1);
    // The panel is 48 high, so -50 places this counter 2 px below the panel, right-aligned with
    // it.
    er.anchoredPosition = new Vector2(-4, -50);
    er.sizeDelta = new Vector2(120, 26);
    _extra = ex.AddComponent<TextMeshProUGUI>();
    _extra.font = _text.font;
    _extra.fontSize = 20;
    _extra.alignment = TextAlignmentOptions.MidlineRight;
    _extra.enableWordWrapping = false;
    _extra.raycastTarget = false;
    _panel.SetActive(false);
    return true;
  }

  public static void Refresh()
  {
    // Hides the panel when no game is running or nothing is owed; the panel is only touched if it
    // has already been built.
    if (SessionData.Instance == null || !SessionData.Instance.startedGame || RelationState.PendingFines <= 0)
    {
      if (_panel != null) _panel.SetActive(false);
      return;
    }
    if (!EnsureCreated()) return;
    float now = SessionData.Instance.gameTime;
    var open = RelationState.Reports.Where(r => r.Filed && !r.Paid).ToList();
    // With no open reports the value is float.MaxValue, so the colour stays white unless Wanted is
    // set, and no hours are shown.
    float nearest = open.Count > 0 ? open.Min(r => r.DueAt) - now : float.MaxValue;
    string money = CityControls.Instance.cityCurrency + RelationState.PendingFines;
    string time;
    // Being wanted or having the earliest deadline already passed both show the wanted text in
    // pulsing red.
    if (RelationState.Wanted || nearest <= 0)
    {
      time = Texts.Get("hud_wanted");
      _color = Red;
      _pulse = true;
    }
    else
    {
      // Hours round up, so 5.2 shows "6 h"; 5.2 is below 6 and turns red, while 8 shows "8 h" in
      // amber.
      time = open.Count > 0 ? $"{Mathf.CeilToInt(nearest)} h" : "";
      _color = nearest < RedHours ? Red : nearest < AmberHours ? Amber : White;
      _pulse = false;
    }
    _text.text = time.Length > 0 ? money + " · " + time : money;
    // Counts the other open reports, so three open reports show "+2".
    _extra.text = open.Count > 1 ? $"+{open.Count - 1}" : "";
    _panel.SetActive(true);
    Animate();
  }

  public static void Animate()
  {
    if (_panel == null || !_panel.activeSelf) return;
    var c = _color;
    // Alpha swings between 0.45 and 1 about once a second; unscaled time keeps the pulse going
    // while the game's time scale is zero.
    if (_pulse) c.a = .45f + .55f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f));
    _text.color = c;
    _icon.color = c;
    _extra.color = c;
  }
}
