/*
 * The window kit every client window draws with, built around one FantasyGui and called from
 * OnGUI. It adds no look of its own: windows, panels, buttons, tabs, fields and bars are
 * FantasyGui's, rows and the close box are WarcraftWidgets', slots come from a WarcraftHudSkin,
 * and named images from UI/WowWindows, which stay optional and draw nothing when missing. Captions
 * are labels over an invisible GUI.Button, so clicks and drawing follow the same rects.
 */
using Obvera;
using UnityEngine;

public sealed class WowWindowKit
{
    public static readonly Color Gold = FantasyGui.LightGold, Cream = new Color(.94f, .91f, .83f), Secondary = new Color(.57f, .61f, .66f), Ink = new Color(.22f, .13f, .05f);
    /// <summary>
    /// The emblem in a window's top-left corner, drawn from the image named after it plus "Seal",
    /// for example "JournalSeal".
    /// </summary>
    public enum Seal { Character, Dialogue, Equipment, Event, Journal, Profession, Trade }

    static readonly int SliderHint = "WowWindowKitSlider".GetHashCode();
    readonly FantasyGui ui;
    readonly WarcraftHudSkin hud = new WarcraftHudSkin();
    readonly System.Collections.Generic.Dictionary<string, Texture2D> textures = new System.Collections.Generic.Dictionary<string, Texture2D>();
    public WowWindowKit(FantasyGui ui) { this.ui = ui; }

    /// <summary>
    /// ornate draws FantasyGui's stone window with its title plate; otherwise a plain framed panel
    /// with the title across its top strip.
    /// </summary>
    public void Window(Rect r, string title, Seal seal, bool ornate = true)
    {
        if (ornate) ui.Window(r, title);
        else { ui.Panel(r, false); ui.Label(new Rect(r.x + 76, r.y + 16, r.width - 152, 40), title, 24, Gold, true, TextAnchor.MiddleCenter); }
        Image(new Rect(r.x + 14, r.y + 10, 52, 52), seal + "Seal");
    }
    /// <summary>
    /// The 30-pixel box sits 46 in from the right edge and 19 down, inside the title strip that
    /// window dragging leaves free.
    /// </summary>
    public bool Close(Rect r, bool enabled = true)
    {
        bool was = GUI.enabled; GUI.enabled = was && enabled;
        bool clicked = WarcraftWidgets.Close(new Rect(r.xMax - 46, r.y + 19, 30, 30), ui);
        GUI.enabled = was; return clicked;
    }
    public bool Button(Rect r, string text, bool selected = false, bool enabled = true, int fontSize = 17) => ui.Button(r, text, selected, false, enabled, fontSize);
    public bool Tab(Rect r, string text, bool selected) => ui.Button(r, text, selected);
    /// <summary>
    /// The default of 18 characters keeps any typed number within a long.
    /// </summary>
    public string Field(Rect r, string value, string controlId, int max = 18) => ui.Field(r, value ?? "", controlId, max);
    public void Panel(Rect r, bool highlight = false) => ui.Frame(r, new Color(.07f, .085f, .11f, .97f), highlight ? FantasyGui.LightGold : FantasyGui.Gold);
    public void Slot(Rect r, bool selected = false) { if (selected) ui.Frame(r, new Color(.11f, .17f, .22f), FantasyGui.LightGold); else hud.ActionFrame(r, ui); }
    public void Progress(Rect r, int value, int max) => ui.Bar(r, value, max, FantasyGui.Gold, "");
    /// <summary>
    /// The kit's art is under UI/WowWindows, where the farm also takes its "Close" icon; a missing
    /// texture is cached as null, as WarcraftHudSkin does.
    /// </summary>
    public void Image(Rect r, string textureName)
    {
        if (Event.current.type != EventType.Repaint) return;
        if (!textures.TryGetValue(textureName, out var texture)) textures.Add(textureName, texture = Resources.Load<Texture2D>("UI/WowWindows/" + textureName));
        if (texture) GUI.DrawTexture(r, texture);
    }
    public bool Row(Rect r, bool selected)
    {
        WarcraftWidgets.Row(r, selected, GUI.enabled && r.Contains(Event.current.mousePosition));
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }
    /// <summary>
    /// A percentage from 0 to 100 set by the pointer's x while the left button, pressed on the
    /// track, is held; hotControl keeps the drag when the pointer leaves the track.
    /// </summary>
    public int Slider(Rect r, int value)
    {
        Event e = Event.current; int id = GUIUtility.GetControlID(SliderHint, FocusType.Passive);
        if (GUI.enabled && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition)) GUIUtility.hotControl = id;
        if (GUIUtility.hotControl == id && e.isMouse)
        {
            value = Mathf.RoundToInt(Mathf.Clamp01((e.mousePosition.x - r.x) / r.width) * 100);
            if (e.type == EventType.MouseUp) GUIUtility.hotControl = 0;
            e.Use();
        }
        var track = new Rect(r.x, r.center.y - 8, r.width, 16);
        ui.Bar(track, value, 100, FantasyGui.Blue, "");
        ui.Frame(new Rect(track.x + (track.width - 16) * Mathf.Clamp01(value / 100f), r.center.y - 14, 16, 28), FantasyGui.Ink, FantasyGui.LightGold);
        return value;
    }
    /// <summary>
    /// A tutorial card kept inside the screen's width, with a line from its nearer edge to the
    /// target and a gem on the target's edge.
    /// </summary>
    public void Guide(Rect card, Rect target, float screenWidth, string title, string text)
    {
        card.x = Mathf.Clamp(card.x, 8, Mathf.Max(8, screenWidth - card.width - 8));
        bool above = target.center.y < card.center.y;
        var from = new Vector2(Mathf.Clamp(target.center.x, card.x + 16, card.xMax - 16), above ? card.y : card.yMax);
        var to = new Vector2(target.center.x, above ? target.yMax : target.y);
        WarcraftHudSkin.Line(from, to, FantasyGui.LightGold); FantasyGui.Gem(to, 6, FantasyGui.Blue);
        Panel(card, true);
        ui.Label(new Rect(card.x + 18, card.y + 10, card.width - 36, 28), title, 19, Gold, true);
        ui.Label(new Rect(card.x + 18, card.y + 40, card.width - 36, card.height - 48), text, 15, Cream, false, TextAnchor.UpperLeft);
    }
}
