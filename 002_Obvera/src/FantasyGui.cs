/*
 * Draws a stone-and-gold IMGUI theme for menus, windows, buttons, text fields and bars, and is
 * meant to be called from OnGUI. Solid shapes are built from Fill, which tints the white texture.
 * Frame stacks these fills with a tiled stone inset and small diamond gems. Button, Field and Bar
 * draw a Frame and then a label on top. Panel, Window and FullPanel cut the loaded stone panel
 * texture into stretched cells and fall back to Frame when it is missing. Text styles are cached
 * per size, weight and alignment. Most drawing returns early outside Repaint events, so layout and
 * input passes do no drawing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obvera
{
    public sealed class FantasyGui
    {
        public static readonly Color Gold = new Color32(0x96,0x71,0x3b,255);
        public static readonly Color LightGold = new Color32(0xda,0xbb,0x79,255);
        public static readonly Color Ink = new Color32(0x10,0x15,0x1c,255);
        public static readonly Color Blue = new Color32(0x17,0x4f,0x91,255);

        readonly Texture2D panel,stone;
        readonly Font regular,bold,warcraft,windowFont;
        GUIStyle windowTitle;
        readonly GUIStyle input;
        readonly Dictionary<(int,bool,TextAnchor),GUIStyle> styles=new();

        /// <summary>
        /// Converts the colour to linear when the project uses linear colour space and passes it
        /// through unchanged otherwise.
        /// </summary>
        static Color GuiColor(Color color)=>QualitySettings.activeColorSpace==ColorSpace.Linear?color.linear:color;

        /// <summary>
        /// Reads GUI.skin, which Unity allows only during OnGUI, so an instance has to be created
        /// there. Every missing resource is handled by a fallback further on, except the regular
        /// and bold fonts.
        /// </summary>
        public FantasyGui()
        {
            panel=Resources.Load<Texture2D>("UI/StonePanel");
            stone=Resources.Load<Texture2D>("UI/StoneTile");
            regular=Resources.Load<Font>("Fonts/NotoSans-Regular");
            bold=Resources.Load<Font>("Fonts/NotoSans-Bold");
            warcraft=Resources.Load<Font>("Fonts/Warcraft-Title");
            windowFont=Resources.Load<Font>("Fonts/Warcraft-UI");
            input=new GUIStyle{font=regular,fontSize=18,alignment=TextAnchor.MiddleLeft,padding=new RectOffset(10,10,3,3),clipping=TextClipping.Clip,normal={textColor=new Color(.94f,.91f,.83f)},focused={textColor=Color.white},hover={textColor=Color.white},active={textColor=Color.white}};
            GUI.skin.settings.cursorColor=LightGold;GUI.skin.settings.selectionColor=Blue;
        }

        /// <summary>
        /// Styles are copied once from the skin's label and kept per (size, strong, align) key, so
        /// all callers with the same key share one instance.
        /// </summary>
        public GUIStyle Text(int size=18,bool strong=false,TextAnchor align=TextAnchor.MiddleLeft)
        {
            var key=(size,strong,align);
            if(!styles.TryGetValue(key,out var style))
            {
                style=new GUIStyle(GUI.skin.label){font=strong?bold:regular,fontSize=size,alignment=align,wordWrap=true,padding=new RectOffset(),richText=false,normal={textColor=LightGold}};
                styles.Add(key,style);
            }
            return style;
        }
        public void Label(Rect r,string text,int size=18,Color? color=null,bool bold=false,TextAnchor align=TextAnchor.MiddleLeft)
        {
            if(Event.current.type!=EventType.Repaint)return;
            var style=Text(size,bold,align);var c=color??LightGold;
            // The style is shared through the cache, so the colour is written into every state on
            // each call. Otherwise the last caller's colour would stick.
            style.normal.textColor=style.hover.textColor=style.active.textColor=style.focused.textColor=style.onNormal.textColor=style.onHover.textColor=style.onActive.textColor=style.onFocused.textColor=c;
            GUI.Label(r,text,style);
        }
        public void Logo(Rect r)
        {
            // A copy of the cached style is used so that its font and colour changes do not reach
            // other labels. The black copy drawn 3 right and 5 down acts as a drop shadow.
            var style=new GUIStyle(Text(67,true,TextAnchor.MiddleCenter)){font=warcraft?warcraft:bold};
            style.normal.textColor=new Color(0,0,0,.9f);GUI.Label(new Rect(r.x+3,r.y+5,r.width,r.height),"LOrderon",style);
            style.normal.textColor=new Color(.94f,.74f,.34f);GUI.Label(r,"LOrderon",style);
            Label(new Rect(r.x,r.yMax-3,r.width,30),"O N L I N E",19,LightGold,false,TextAnchor.MiddleCenter);
            Fill(new Rect(r.center.x-95,r.yMax+38,190,1),Gold);Gem(new Vector2(r.center.x,r.yMax+38),6,Blue);
        }
        public static void Fill(Rect r,Color c)
        {
            if(Event.current.type!=EventType.Repaint)return;
            // The existing GUI.color is multiplied in, so a faded parent, such as a disabled
            // button at 0.4 alpha, also fades the fill.
            var old=GUI.color;GUI.color=old*GuiColor(c);GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;
        }
        /// <summary>
        /// Pixels of a small diamond: the row offset y (-2..2) allows x in [-(3-|y|), 3-|y|). That
        /// gives widths of 2, 4, 6, 4 and 2 pixels inside a 6 by 5 mask.
        /// </summary>
        internal static bool CornerPixel(int x,int y){int limit=3-Mathf.Abs(y);return x>=-limit&&x<limit;}
        static Texture2D cornerMask;
        static Texture2D CornerMask()
        {
            if(cornerMask)return cornerMask;
            cornerMask=new Texture2D(6,5,TextureFormat.RGBA32,false){name="HUD corner"};
            cornerMask.filterMode=FilterMode.Point;cornerMask.wrapMode=TextureWrapMode.Clamp;
            // SetPixel y runs bottom to top, but the shape is symmetric, so orientation does not
            // matter.
            for(int y=0;y<5;y++)for(int x=0;x<6;x++)cornerMask.SetPixel(x,y,CornerPixel(x-3,y-2)?Color.white:Color.clear);
            cornerMask.Apply(false,true);return cornerMask;
        }
        public static void Gem(Vector2 p,float size,Color color)
        {
            if(Event.current.type!=EventType.Repaint)return;
            // Size 3 is the corner gem used by Frame. It draws the cached mask tinted gold plus a
            // 2 by 1 centre in the given colour. The centre is skipped when it would be gold on an
            // opaque gold mask anyway.
            if(size==3)
            {
                var old=GUI.color;GUI.color=old*GuiColor(Gold);GUI.DrawTexture(new Rect(p.x-3,p.y-2,6,5),CornerMask());GUI.color=old;
                if(color!=Gold||old.a<1)Fill(new Rect(p.x-1,p.y,2,1),color);
                return;
            }
            // Other sizes are drawn row by row: row y has half-width size-|y|. For size 6 that
            // gives a 12-pixel gold row at the middle with an 8-pixel coloured core inset by 2.
            // The core is drawn only on rows with a half-width above 2.
            for(int y=-(int)size;y<=(int)size;y++){
                float w=size-Mathf.Abs(y);if(w<=0)continue;
                Fill(new Rect(p.x-w,p.y+y,w*2,1),Gold);
                if(w>2)Fill(new Rect(p.x-w+2,p.y+y,w*2-4,1),color);
            }
        }
        public void Panel(Rect r,bool ornate=true)
        {
            if(Event.current.type!=EventType.Repaint)return;
            if(ornate&&panel)
            {
                // Nine-slice: texture columns cut 170 px from each side, and rows cut 180 px from
                // the top and 150 px from the bottom. They map onto screen borders of 58 px at the
                // sides, 76 at the top and 48 at the bottom. The v coordinates are flipped because
                // texture v grows upward.
                float[] u={0f,170f/panel.width,1-170f/panel.width,1f},v={0f,180f/panel.height,1-150f/panel.height,1f};
                float[] x={r.x,r.x+58,r.xMax-58,r.xMax},y={r.y,r.y+76,r.yMax-48,r.yMax};
                for(int row=0;row<3;row++)for(int col=0;col<3;col++)
                {
                    GUI.DrawTextureWithTexCoords(new Rect(x[col],y[row],x[col+1]-x[col],y[row+1]-y[row]),panel,new Rect(u[col],1-v[row+1],u[col+1]-u[col],v[row+1]-v[row]));
                }
            }
            else Frame(r,new Color(.07f,.085f,.11f,.97f),Gold);
        }

        internal void StoneInset(Rect r,Color background)
        {
            var inner=new Rect(r.x+4,r.y+4,r.width-8,r.height-8);
            Fill(inner,background);if(!stone)return;
            var old=GUI.color;
            GUI.color=old*new Color(1,1,1,.16f);
            // Texture coordinates scale with the rect size, so the stone repeats once per 200 GUI
            // pixels. A 400 by 100 inset shows it twice across and half down, drawn at 16%
            // opacity.
            GUI.DrawTextureWithTexCoords(inner,stone,new Rect(0,0,r.width/200,r.height/200));
            GUI.color=old;
        }
        /// <summary>
        /// The visuals are drawn by hand, and an invisible GUI.Button over the unshifted rect
        /// handles the click. While the mouse is held over it, the visuals drop 2 px. enabled is
        /// combined with GUI.enabled, so an enclosing disabled group disables it too, and the
        /// invisible button gets the same enabled state.
        /// </summary>
        public bool Button(Rect r,string text,bool selected=false,bool primary=false,bool enabled=true,int size=17)
        {
            enabled&=GUI.enabled;
            bool hover=r.Contains(Event.current.mousePosition),down=hover&&Mouse.current!=null&&Mouse.current.leftButton.isPressed&&enabled;
            var visual=r;if(down)visual.y+=2;
            var old=GUI.color;
            if(!enabled)GUI.color=new Color(old.r,old.g,old.b,old.a*.4f);
            var border=(hover&&enabled)||selected?LightGold:Gold;
            if(hover&&enabled)Fill(new Rect(visual.x-2,visual.y-2,visual.width+4,visual.height+4),new Color(.75f,.56f,.2f,.2f));
            Frame(visual,selected?Blue:(Color)(primary?new Color32(33,76,39,255):new Color32(36,42,50,255)),border);
            if(selected)Fill(new Rect(visual.x+7,visual.yMax-4,visual.width-14,2),new Color(.14f,.57f,1));
            Label(visual,text,size,enabled?LightGold:new Color(.7f,.7f,.7f),true,TextAnchor.MiddleCenter);
            GUI.color=old;
            var was=GUI.enabled;GUI.enabled=enabled;
            bool clicked=GUI.Button(r,GUIContent.none,GUIStyle.none);
            GUI.enabled=was;
            return clicked;
        }
        public string Field(Rect r,string value,string id,int max,bool password=false)
        {
            // The border turns blue while the control named id has keyboard focus.
            // SetNextControlName has to come directly before the field so that the name attaches
            // to it.
            Frame(r,new Color(.018f,.025f,.037f,.98f),GUI.GetNameOfFocusedControl()==id?new Color(.25f,.53f,.9f):Gold);
            GUI.SetNextControlName(id);
            return password?GUI.PasswordField(r,value,'*',max,input):GUI.TextField(r,value,max,input);
        }
        public void Window(Rect r,string title)
        {
            // The title style is created lazily because the constructor may run before the window
            // font is needed. The size is reset to 25 each call, since the loop below shrinks the
            // shared style.
            windowTitle??=new GUIStyle{font=windowFont?windowFont:regular,alignment=TextAnchor.MiddleCenter,wordWrap=false,clipping=TextClipping.Clip};
            windowTitle.fontSize=25;
            float frameSide=panel?r.width*.08240332f/.93f:40;
            float titleSpace=Mathf.Max(1,r.width-2*(frameSide+63.333332f+24+8));
            var content=new GUIContent(title??"");
            while(windowTitle.fontSize>14&&windowTitle.CalcSize(content).x>titleSpace)windowTitle.fontSize--;
            if(windowTitle.CalcSize(content).x>titleSpace)
            {
                string cut=content.text;
                do{cut=cut.Substring(0,Mathf.Max(0,cut.Length-1));content.text=cut+"…";}
                while(cut.Length>0&&windowTitle.CalcSize(content).x>titleSpace);
            }
            // The title plate is the text width plus 24 px of padding on each side, centred on the
            // window. 63.33 px caps on either side join it to the frame cells.
            float titleW=Mathf.Min(titleSpace,windowTitle.CalcSize(content).x)+48,titleX=r.center.x-titleW/2;
            if(panel)
            {
                // The body is the panel texture below the 76 px title strip, stretched to fill the
                // rest of the rect.
                GUI.DrawTextureWithTexCoords(new Rect(r.x,r.y+76,r.width,r.height-76),panel,new Rect(.035f,.045f,.93f,.7892541f));
                // Seven top-strip cells: frame corner, border, left cap, title plate, right cap,
                // border and frame corner. The u values pick their texture slices and x gives
                // their screen edges.
                float[] u={.035f,.11740331f,.2417127f,.34530386f,.6560773f,.7596685f,.8825967f,.965f};
                float[] x={r.x,r.x+frameSide,titleX-63.333332f,titleX,titleX+titleW,titleX+titleW+63.333332f,r.xMax-frameSide,r.xMax};
                // Snap shared cell edges to physical pixels so neighbouring cells meet exactly.
                float pixel=Mathf.Max(.001f,GUI.matrix.lossyScale.x);
                for(int i=0;i<u.Length-1;i++){
                    float left=Mathf.Round(x[i]*pixel)/pixel;
                    float right=Mathf.Round(x[i+1]*pixel)/pixel;
                    GUI.DrawTextureWithTexCoords(new Rect(left,r.y,right-left,76),panel,new Rect(u[i],.83425415f,u[i+1]-u[i],.16574585f));
                }
            }
            else Frame(r,Ink,Gold);
            var t=new Rect(titleX+24,r.y+20,titleW-48,34);
            // A black copy one pixel down-right gives the title a shadow under the gold text.
            windowTitle.normal.textColor=Color.black;GUI.Label(new Rect(t.x+1,t.y+1,t.width,t.height),content,windowTitle);
            windowTitle.normal.textColor=LightGold;GUI.Label(t,content,windowTitle);
        }
        public void FullPanel(Rect r)
        {
            if(panel)GUI.DrawTextureWithTexCoords(r,panel,new Rect(.035f,.055f,.93f,.9f));
            else Panel(r);
        }
        /// <summary>
        /// Layers from outside in: a near-black rim, a 2 px border ring, the stone inset 4 px in, a
        /// light line at the top and a dark line at the bottom, and gems on the top-left and
        /// bottom-right corners.
        /// </summary>
        public void Frame(Rect r,Color background,Color border)
        {
            if(Event.current.type!=EventType.Repaint)return;
            Fill(r,new Color(.015f,.018f,.025f,.98f));
            Fill(new Rect(r.x+2,r.y+2,r.width-4,r.height-4),border);
            StoneInset(r,background);
            Fill(new Rect(r.x+5,r.y+5,r.width-10,1),new Color(.65f,.67f,.7f,.3f));
            Fill(new Rect(r.x+5,r.yMax-6,r.width-10,1),new Color(0,0,0,.7f));
            Gem(new Vector2(r.x+4,r.y+4),3,border);Gem(new Vector2(r.xMax-4,r.yMax-4),3,border);
        }
        public void Bar(Rect r,int current,int maximum,Color fill,string text)
        {
            // Fill width is the inner width times current/maximum clamped to 0..1. For a 208-wide
            // bar at 50/100 it is 100 px. A maximum of zero or less leaves the bar empty.
            Frame(r,new Color(.015f,.02f,.028f),Gold);float w=(r.width-8)*(maximum>0?Mathf.Clamp01((float)current/maximum):0);
            if(w>0){Fill(new Rect(r.x+4,r.y+4,w,r.height-8),fill);Fill(new Rect(r.x+4,r.y+4,w,3),new Color(1,1,1,.17f));}
            Label(r,text,13,new Color(.98f,.95f,.86f),true,TextAnchor.MiddleCenter);
        }
    }
}
