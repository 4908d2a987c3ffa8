/*
 * Draws the HUD with Unity's immediate-mode GUI from textures loaded through Resources, cropped
 * from atlases and cached by name. Static layout functions derive the inventory, command and farm
 * cell rectangles from the screen width and height, and Console draws the panel frames those cells
 * sit in, so the two must change together. Drawing helpers return early outside Repaint events,
 * while the button methods run on every event so GUI.Button can report clicks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obvera
{
    public sealed class WarcraftHudSkin
    {
        public const int ActionSize = 66;
        private static Texture2D actionFrame;
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private readonly Font font = Resources.Load<Font>("Fonts/Warcraft-UI");
        /// <summary>
        /// One style rewritten by every Text call.
        /// </summary>
        private readonly GUIStyle textStyle = new GUIStyle { alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
        private static readonly Color ActionBackground = new Color(.035f, .040f, .050f);
        private const int CommandRows = 3, CommandColumns = 5;
        private const float CommandPitch = 74f;
        private const int FarmColumns = 11;
        public static float InventoryLeft(float w) => w - 850f;
        public static float CommandsLeft(float w) => w - 392f;
        /// <summary>
        /// Cells are 70 wide on a 74 pitch: with w 1920 and h 1080, column 1 row 2 sits at (1538 +
        /// 74, 860 + 148) = (1612, 1008).
        /// </summary>
        public static Rect CommandCell(float w, float h, int column, int row) => new Rect(CommandsLeft(w) + 10f + column * CommandPitch, h - 222f + 2f + row * CommandPitch, 70f, 70f);
        /// <summary>
        /// Slot modulo 11 minus 6 gives columns -6 to 4, spreading farm slots six pitches left of
        /// the ordinary grid: slot 0 is column -6 row 0, slot 10 column 4 row 0, slot 11 column -6
        /// row 1.
        /// </summary>
        public static Rect FarmCell(float w, float h, int slot) => CommandCell(w, h, slot % FarmColumns - 6, slot / FarmColumns);
        /// <summary>
        /// Two columns of 58-unit cells, 72 apart across and 71 down; slot 5 is column 1 row 2.
        /// </summary>
        public static Rect InventoryCell(float w, float h, int slot) => new Rect(InventoryLeft(w) + 153 + slot % 2 * 72, h - 209 + slot / 2 * 71, 58, 58);
        /// <summary>
        /// Draws a black copy one unit down and right as a shadow, then the coloured text over it.
        /// </summary>
        public void Text(Rect r, string text, int size, Color color, TextAnchor align = TextAnchor.MiddleCenter) { if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return; textStyle.font = font; textStyle.fontSize = size; textStyle.alignment = align; textStyle.normal.textColor = Color.black; GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, textStyle); textStyle.normal.textColor = color; GUI.Label(r, text, textStyle); }
        /// <summary>
        /// Missing textures are cached as null too, so a bad name is looked up once and then draws
        /// nothing.
        /// </summary>
        public Texture2D Texture(string name) { if (!textures.TryGetValue(name, out var item)) { item = Resources.Load<Texture2D>("UI/Warcraft/" + name); textures.Add(name, item); } return item; }
        public void Image(Rect r, string name) { if (Event.current.type != EventType.Repaint) return; var texture = Texture(name); if (texture) GUI.DrawTexture(r, texture); }
        /// <summary>
        /// pixels is measured from the texture's top, so v is flipped against its height. Edges
        /// snap to whole device pixels using the GUI matrix's x scale, floored at 0.001 against
        /// division by zero: at scale 1.5 an edge at 10.2 becomes round(15.3)/1.5 = 10.
        /// </summary>
        public void Crop(Rect r, string name, Rect pixels) { if (Event.current.type != EventType.Repaint) return; var texture = Texture(name); if (!texture) return; float unit = Mathf.Max(.001f, GUI.matrix.lossyScale.x); r = Rect.MinMaxRect(Mathf.Round(r.xMin * unit) / unit, Mathf.Round(r.yMin * unit) / unit, Mathf.Round(r.xMax * unit) / unit, Mathf.Round(r.yMax * unit) / unit); GUI.DrawTextureWithTexCoords(r, texture, new Rect(pixels.x / texture.width, 1 - pixels.yMax / texture.height, pixels.width / texture.width, pixels.height / texture.height)); }
        /// <summary>
        /// Each 384-wide piece shows 512 source pixels; the last takes a matching fraction, so w
        /// 1000 ends with 232 units from about 309 source pixels.
        /// </summary>
        public void TopStrip(float w) { if (Event.current.type != EventType.Repaint) return; FantasyGui.Fill(new Rect(0, 0, w, 42), Color.black); for (float x = 0; x < w; x += 384) Crop(new Rect(x, 0, Mathf.Min(384, w - x), 43), "HumanUITile05", new Rect(0, 0, Mathf.Min(384, w - x) * 512f / 384f, 58)); }
        /// <summary>
        /// Fills a black band past both screen edges by margin and covers the margins with
        /// SideFrame strips up to 128 wide, then lays the left panel and the area above the
        /// inventory. matchInventory draws the inventory header and frames around the six
        /// InventoryCell slots; farm omits the plain header and the inventory edge.
        /// </summary>
        public void Console(float w, float h, float margin, bool matchInventory, bool farm = false) { if (Event.current.type != EventType.Repaint) return; float top = h - 294.3f, center = 460.8f, inventoryX = InventoryLeft(w), leftWidth = inventoryX - center; FantasyGui.Fill(new Rect(-margin, h - 221f, w + 2f * margin, 221f), Color.black); for (float offset = 0; offset < margin; offset += 128) { float width = Mathf.Min(128, margin - offset); SideFrame(-offset - width, h, width); SideFrame(w + offset, h, width); } Crop(new Rect(0, top, center, 294.3f), "HumanUITile01", new Rect(0, 185, 512, 327)); Crop(new Rect(center, top, 79.2f, 294.3f), "HumanUITile02", new Rect(0, 185, 88, 327)); Crop(new Rect(center + 79.2f, top, leftWidth - 108f, 294.3f), "HumanUITile02", new Rect(88, 185, 392, 327)); Crop(new Rect(inventoryX - 28.8f, top, 28.8f, 294.3f), "HumanUITile02", new Rect(480, 185, 32, 327)); float commandWidth = CommandsLeft(w) - inventoryX - 16; if (!matchInventory && !farm) Crop(new Rect(inventoryX, h - 251, commandWidth, 35), "HumanUITile02", new Rect(88, 233, 392, 39)); if (matchInventory) { Crop(new Rect(inventoryX, h - 251, 12, 44), "HumanUITile03", new Rect(0, 233, 12, 49)); } if (!farm) Crop(new Rect(inventoryX, h - 207, 8, 207), "HumanUITile02", new Rect(502, 283, 10, 229)); if (matchInventory) { Crop(new Rect(inventoryX + 12, h - 251, commandWidth - 24, 44), "HumanUITile03", new Rect(12, 233, 132, 49)); Crop(new Rect(inventoryX + commandWidth - 12, h - 251, 12, 44), "HumanUITile03", new Rect(144, 233, 14, 49)); } if (matchInventory) for (int i = 0; i < 6; i++) { var r = InventoryCell(w, h, i); Crop(new Rect(r.x - 6, r.y - 6, 70, 70), "HumanUITile03", new Rect(i % 2 * 78, 280, 78, 78)); }
            // The farm grid widens to 11 columns by moving its left edge six pitches left,
            // matching FarmCell.
            int columns=farm?FarmColumns:CommandColumns;float left=CommandsLeft(w)-(columns-CommandColumns)*CommandPitch,commandTop=h-222,tabTop=commandTop-42;
            // Each column gets a tab piece 42 above the grid and three cell frames below it.
            for(int column=0;column<columns;column++){float x=left+8+column*CommandPitch;Crop(new Rect(x,tabTop,CommandPitch,44),"HumanUITile03",new Rect(208,193,86,50));
                for(int row=0;row<CommandRows;row++)Crop(new Rect(x,commandTop+row*CommandPitch,CommandPitch,CommandPitch),"HumanUITile03",new Rect(208,241,86,86));}
            Crop(new Rect(left-17,tabTop,25,h-tabTop),"HumanUITile03",new Rect(180,193,28,319));
            Crop(new Rect(w-16,tabTop,16,h-tabTop),"HumanUITile04",new Rect(48,193,16,319));
        }
        /// <summary>
        /// border is the distance to the nearest edge: rings 0-1 are near-black, 2-3 gold, and from
        /// 5 inward row 5 from the top gets a faint light line and row 5 from the bottom a dark
        /// one, plus gold wherever FantasyGui.CornerPixel matches offsets from the top-left and
        /// bottom-right corners.
        /// </summary>
        private static Texture2D CreateActionFrame()
        {
            var atlas=new Texture2D(ActionSize,ActionSize,TextureFormat.RGBA32,false){name="HUD action slot"};
            atlas.filterMode=FilterMode.Point;atlas.wrapMode=TextureWrapMode.Clamp;
            var pixels=new Color32[ActionSize*ActionSize];
            for(int y=0;y<ActionSize;y++)for(int x=0;x<ActionSize;x++){
                int border=Mathf.Min(Mathf.Min(x,ActionSize-1-x),Mathf.Min(y,ActionSize-1-y));
                Color color=Color.clear;
                if(border<2)color=new Color(.015f,.018f,.025f,.98f);else if(border<4)color=FantasyGui.Gold;
                else if(border>=5&&y==5)color=new Color(.65f,.67f,.70f,.30f);else if(border>=5&&y==ActionSize-6)color=new Color(0,0,0,.7f);
                if(FantasyGui.CornerPixel(x-4,y-4)||FantasyGui.CornerPixel(x-ActionSize+4,y-ActionSize+4))color=FantasyGui.Gold;
                // Rows are stored flipped because texture data starts at the bottom, so y counts
                // down from the top as in GUI space.
                pixels[(ActionSize-1-y)*ActionSize+x]=color;
            }
            // Drops the CPU copy once uploaded.
            atlas.SetPixels32(pixels);atlas.Apply(false,true);
            return atlas;
        }
        /// <summary>
        /// Disabled or translucent slots get a plain frame instead of the generated texture.
        /// </summary>
        public void ActionFrame(Rect r, FantasyGui ui) { if(Event.current.type!=EventType.Repaint)return;if(!GUI.enabled||GUI.color.a<1f){ui.Frame(r,ActionBackground,FantasyGui.Gold);return;}
            // Built once and shared by every skin instance.
            if(!actionFrame)actionFrame=CreateActionFrame();
            ui.StoneInset(r,ActionBackground);GUI.DrawTexture(r,actionFrame);}
        /// <summary>
        /// A 37-tall cap above seven 32-tall rows alternating between two source strips, ending 10
        /// below h.
        /// </summary>
        private void SideFrame(float x, float h, float width) { Crop(new Rect(x, h - 250, width, 37), "HumanUITile02", new Rect(116, 233, width, 41)); for (int i = 0; i < 7; i++) Crop(new Rect(x, h - 214 + i * 32, width, 32), "HumanUITile02", new Rect(i % 2 == 0 ? 115 : 180, 245, width, 31)); }
        /// <summary>
        /// Width and source width scale by one fraction of a 256-pixel bar: value 30 of 120 shows a
        /// quarter, 64 source pixels. A maximum of zero or less shows only the empty bar.
        /// </summary>
        public void Experience(Rect r, float value, float maximum) { if (Event.current.type != EventType.Repaint) return; Image(r, "xp-empty"); float fraction = maximum > 0 ? Mathf.Clamp01(value / maximum) : 0; if (fraction > 0) Crop(new Rect(r.x, r.y, r.width * fraction, r.height), "xp-full", new Rect(0, 0, 256 * fraction, 32)); }
        public bool MenuButton(Rect r, string text, FantasyGui ui)
        {
            bool hot = GUI.enabled && r.Contains(Event.current.mousePosition);
            // Reads the Input System mouse directly, not the IMGUI event.
            bool pressed=hot&&Mouse.current!=null&&Mouse.current.leftButton.isPressed;
            // Atlas rows: 0 normal, 64 pressed, 128 disabled.
            Crop(r,"button-states",new Rect(0,GUI.enabled?pressed?64:0:128,170,44));
            Text(new Rect(r.x+(pressed?1:0),r.y+(pressed?2:0)-2,r.width,r.height),text,22,hot?new Color(1,.83f,.07f):Color.white);
            return GUI.Button(r,GUIContent.none,GUIStyle.none);
        }
        /// <summary>
        /// Uses the normal button graphic but takes no input.
        /// </summary>
        public void FarmResidents(Rect r,long count)
        {
            Crop(r,"button-states",new Rect(0,0,170,44));
            Image(new Rect(r.x+12,r.y+4,24,24),"farm-residents");
            Text(new Rect(r.x+46,r.y,r.width-60,r.height-2),count.ToString(),21,WowWindowKit.Cream,TextAnchor.MiddleRight);
        }
        public bool Command(Rect r,string icon,bool selected=false)=>Command(r,Texture(icon),selected);
        public bool Command(Rect r,Texture2D icon,bool selected=false){if(icon)GUI.DrawTexture(r,icon);
            // selected forces the 2-unit border on: blue when selected, light gold when only
            // hovered.
            bool hot=(GUI.enabled&&r.Contains(Event.current.mousePosition))||selected;
            if(hot){Color c=selected?new Color(.3f,.75f,1):FantasyGui.LightGold;FantasyGui.Fill(new Rect(r.x,r.y,r.width,2),c);FantasyGui.Fill(new Rect(r.x,r.yMax-2,r.width,2),c);FantasyGui.Fill(new Rect(r.x,r.y,2,r.height),c);FantasyGui.Fill(new Rect(r.xMax-2,r.y,2,r.height),c);}
            return GUI.Button(r,GUIContent.none,GUIStyle.none);}

        /// <summary>
        /// Rotates the GUI matrix about a toward b and draws a 1.5-thick fill of their distance,
        /// then restores it: a (0,0), b (3,4) gives about 53 degrees and length 5.
        /// </summary>
        public static void Line(Vector2 a,Vector2 b,Color color) { if(Event.current.type!=EventType.Repaint)return;var old=GUI.matrix;Vector2 delta=b-a;GUI.matrix=old*Matrix4x4.TRS(new Vector3(a.x,a.y,0),Quaternion.Euler(0,0,Mathf.Atan2(delta.y,delta.x)*Mathf.Rad2Deg),Vector3.one);FantasyGui.Fill(new Rect(0,0,delta.magnitude,1.5f),color);GUI.matrix=old; }
    }
}
