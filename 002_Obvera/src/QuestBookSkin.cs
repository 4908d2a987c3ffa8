/*
 * Draws the open quest book background with immediate-mode GUI, so Draw belongs in an OnGUI pass.
 * It lays down a drop shadow and frame, then two parchment pages with stacked under-layers,
 * shading toward the spine and a ruled header line, and finally the spine and its clasps. The page
 * positions and sizes are fixed pixel offsets from r's corner. The parchment is generated once and
 * cached in a static field.
 */
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    public static class QuestBookSkin
    {
        static Texture2D parchment;
        static Texture2D Paper()
        {
            // Unity's null check also catches a destroyed texture; HideAndDontSave keeps the
            // texture out of the scene and stops it from being unloaded with the scene.
            if (parchment) return parchment;
            parchment = new Texture2D(256, 320, TextureFormat.RGBA32, false) { name = "Quest parchment", hideFlags = HideFlags.HideAndDontSave };
            parchment.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[256 * 320];
            for (int y = 0; y < 320; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Edge darkening falls off with distance to the nearest border: 0.16 at the
                    // border, about 0.059 at 13 pixels.
                    float edge = Mathf.Exp(-Mathf.Min(Mathf.Min(x, 255 - x), Mathf.Min(y, 319 - y)) / 13f) * .16f;
                    float grain = (Mathf.PerlinNoise(x * .23f, y * .23f) - .5f) * .055f;
                    float fiber = (Mathf.PerlinNoise(x * .024f + 17, y * .024f + 31) - .5f) * .095f;
                    pixels[y * 256 + x] = new Color(.88f + grain + fiber - edge, .80f + grain + fiber - edge, .61f + grain + fiber - edge);
                }
            parchment.SetPixels(pixels);
            // Passing true frees the CPU copy, so the pixels cannot be read or changed afterwards.
            parchment.Apply(false, true);
            return parchment;
        }

        public static void Draw(Rect r, FantasyGui ui, WarcraftHudSkin hud)
        {
            FantasyGui.Fill(new Rect(r.x + 10, r.y + 14, r.width, r.height), new Color(0, 0, 0, .5f));
            ui.Frame(r, new Color(.29f, .16f, .08f), FantasyGui.Gold);
            for (int p = 0; p < 2; p++)
            {
                float x = r.x + (p == 0 ? 24 : 500);
                Rect page = new Rect(x, r.y + 28, 456, 570);
                // Five under-layers step down 2 pixels each and lighten as d grows; they are drawn
                // from d = 5 down to 1, so each later layer covers the one before.
                for (int d = 5; d >= 1; d--) FantasyGui.Fill(new Rect(x - 2, r.y + 28 + d * 2, 460, 570), new Color(.58f + d * .04f, .48f + d * .04f, .30f + d * .04f));
                GUI.DrawTexture(page, Paper());
                // 28 one-pixel columns fade from alpha 0.35 to nearly 0, moving away from the
                // spine.
                for (int i = 0; i < 28; i++)
                {
                    float a = (1 - i / 28f) * .35f;
                    FantasyGui.Fill(new Rect(p == 0 ? page.xMax - 1 - i : page.x + i, page.y, 1, page.height), new Color(.14f, .07f, .02f, a));
                }
                FantasyGui.Fill(new Rect(page.x + 26, page.y + 25, page.width - 52, 1), new Color(.4f, .24f, .08f, .4f));
                FantasyGui.Gem(new Vector2(page.center.x, page.y + 25), 4, new Color(.4f, .24f, .08f));
            }
            FantasyGui.Fill(new Rect(r.center.x - 7, r.y + 6, 14, r.height - 12), new Color(.11f, .055f, .025f));
            // Clasps at y offsets 90, 210, 330 and 450.
            for (int y = 90; y < 570; y += 120) ui.Frame(new Rect(r.center.x - 10, r.y + y, 20, 12), new Color(.36f, .24f, .11f), FantasyGui.Gold);
        }
    }
}
