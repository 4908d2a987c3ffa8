/*
 * Builds cursor textures at startup, either by resampling images from resource folders or by
 * painting a crosshair, a cog and a ring procedurally, then swaps the hardware cursor each
 * LateUpdate. The kind returned by the sibling OnlineWorld's HoverCursorAt for the mouse position
 * picks the picture. Loot, sickle, interact and aim kinds show a static image and cancel any click
 * animation; other kinds select a reel that plays for 8/15 s after a left or right press.
 * Cursor.SetCursor is called only when the chosen texture differs from shown. OnDisable and
 * OnDestroy reset the cursor and destroy the textures built here.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Obvera
{
    /// <summary>Runtime-built Warcraft cursor reels, scaled down to remain precise on high-DPI displays.</summary>
    public sealed class WarcraftCursor : MonoBehaviour
    {
        /// <summary>
        /// The frames reel is the fallback whenever another reel is empty, and its last frame is
        /// the base image for the loot cursor.
        /// </summary>
        Texture2D[] frames, idleFrames, attackFrames, talkFrames, tradeFrames;
        Texture2D shown;
        /// <summary>
        /// Starting 10 seconds in the past makes age exceed 8/15 s, so no click animation plays at
        /// startup.
        /// </summary>
        float clickStarted = -10f;
        OnlineWorld world;
        WorldCursorKind clickKind;
        Texture2D aim, aimTarget, interact, sickle, loot;
        /// <summary>
        /// The pixel center of the 33×33 cog. The (16, 16) hotspot passed to SetCursor matches it.
        /// </summary>
        const int GearCenter = 16;

        void Awake()
        {
            world = GetComponent<OnlineWorld>();
            frames = Resize("UI/Cursor");
            idleFrames = Resize("UI/CursorIdle");
            // Crops the 32×32 region at (32, 32) of each source and resamples it to 41×41. The
            // talk and trade reels use whole images at 41.
            attackFrames = Resize("UI/SwordCursor", new RectInt(32, 32, 32, 32), 41);
            talkFrames = Resize("UI/TalkCursor", null, 41);
            tradeFrames = Resize("UI/TradeCursor", null, 41);
            aim = Crosshair(new Color(1f, .86f, .44f));
            aimTarget = Crosshair(new Color(1f, .25f, .16f));
            interact = Gear();
            // Loaded as is, without resampling. The (45, 34) hotspot below is in this texture's
            // pixels.
            sickle = Resources.Load<Texture2D>("UI/FarmHarvestCursor");
            // loot stays null when the base reel has no frames.
            if (frames.Length != 0) loot = LootHand(frames[frames.Length - 1]);
        }

        static Texture2D LootHand(Texture2D hand)
        {
            Texture2D loot = new(hand.width, hand.height, TextureFormat.RGBA32, false) { name = "Курсор подбора добычи" };
            loot.filterMode = FilterMode.Bilinear; loot.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = hand.GetPixels();
            // A metal ring keeps the reel's white thumb visible while making bags, chests, and corpses
            // unmistakably different from conversation and trade.
            for (int y = 0; y < hand.height; y++) for (int x = 0; x < hand.width; x++)
            {
                // The inner ellipse is centered at 23% of the width and 25% of the height, with
                // radii of 7 and 5 pixels. The outer ellipse is the same shape moved 3.25 pixels
                // higher, since GetPixels row 0 is the bottom row. Pixels outside both ellipses
                // keep the hand image; inside, the outer core gets the bright color, the outer rim
                // or inner core the middle color, and the rest the dark one.
                float dx = (x - hand.width * .23f) / 7f, dy = (y - hand.height * .25f) / 5f, inner = dx * dx + dy * dy;
                dy -= .65f; float outer = dx * dx + dy * dy;
                if (inner > 1f && outer > 1f) continue;
                pixels[y * hand.width + x] = outer < .64f ? new Color32(255, 215, 100, 255) : outer < 1f || inner < .7f ? new Color32(177, 106, 28, 255) : new Color32(71, 43, 20, 255);
            }
            loot.SetPixels(pixels); loot.Apply(); return loot;
        }

        static Texture2D Crosshair(Color color)
        {
            // A symmetric black-outlined crosshair with a colored center dot and arms.
            Texture2D cursor = new(25, 25, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            Color[] pixels = new Color[25 * 25];
            for (int y = 0; y < 25; y++)
            {
                for (int x = 0; x < 25; x++)
                {
                    // Measures distance from the center pixel (12, 12) along the nearer axis
                    // (minor) and the farther one (major). Pixels within 2 of an axis form the
                    // center block (major ≤ 1) and the arms (major 4–11). Only pixels exactly on
                    // the axis at major 0 or 5–10 are colored; the rest are black, giving a
                    // one-pixel outline. For example, (12, 20) is colored and (14, 20) is black.
                    // Unset pixels stay transparent.
                    int dx = Mathf.Abs(x - 12), dy = Mathf.Abs(y - 12), major = Mathf.Max(dx, dy), minor = Mathf.Min(dx, dy);
                    if (minor <= 2 && (major <= 1 || major >= 4 && major <= 11))
                        pixels[y * 25 + x] = minor == 0 && (major == 0 || major >= 5 && major <= 10) ? color : Color.black;
                }
            }
            cursor.SetPixels(pixels); cursor.Apply(); return cursor;
        }

        static Texture2D Gear()
        {
            // A crisp outlined bronze cog centered on the exact interaction focal point.
            Texture2D gear = new(33, 33, TextureFormat.RGBA32, false) { name = "Курсор взаимодействия" };
            gear.filterMode = FilterMode.Bilinear; gear.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[33 * 33];
            Color32 outline = new(42, 25, 15, 255), bronze = new(166, 99, 37, 255), gold = new(255, 222, 134, 255);
            for (int y = 0; y < 33; y++)
            {
                for (int x = 0; x < 33; x++)
                {
                    Vector2 p = new(x - GearCenter, y - GearCenter);
                    float radius = p.magnitude;
                    // Splits the full turn into 8 sectors. Phase runs from −0.5 to 0.5 across a
                    // sector and is 0 at a tooth's center; teeth is 1 below |phase| 0.21 and falls
                    // to 0 by 0.31.
                    float phase = Mathf.Repeat(Mathf.Atan2(p.y, p.x) * 8f / (2f * Mathf.PI) + .5f, 1f) - .5f;
                    float angularDistance = Mathf.Abs(phase);
                    float teeth = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.21f, .31f, angularDistance));
                    // The signed distance into a ring spanning radius 4.1 to 11.4, extended to
                    // 14.5 on teeth. At p = (8, 0), rim = min(14.5 − 8, 8 − 4.1) = 3.9, so the
                    // pixel is opaque material.
                    float rim = Mathf.Min(11.4f + 3.1f * teeth - radius, radius - 4.1f);
                    // Brightens toward the top-left, where p.y − p.x is larger.
                    float highlight = Mathf.Clamp01(.57f + (p.y - p.x) / 48f);
                    Color material = Color.Lerp(bronze, gold, highlight);
                    if (radius > 6.1f && radius < 7.6f) material = Color.Lerp(material, gold, .52f);
                    Color ink = Color.Lerp(outline, material, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.05f, 2.1f, rim)));
                    // Alpha rim + 0.5 gives a one-pixel anti-aliased edge, while the outline color
                    // fades into the material between rim values 1.05 and 2.1.
                    ink.a = Mathf.Clamp01(rim + .5f);
                    pixels[y * 33 + x] = ink;
                }
            }
            gear.SetPixels(pixels); gear.Apply(); return gear;
        }

        void UpdateConfinement(bool focused)
        {
            // Confine the cursor to the game window only while focused in fullscreen.
            var wanted = focused && Screen.fullScreen ? CursorLockMode.Confined : CursorLockMode.None;
            // Writes lockState only when it actually changes.
            if (Cursor.lockState != wanted) Cursor.lockState = wanted;
        }

        void OnApplicationFocus(bool focused) => UpdateConfinement(focused);
        /// <summary>
        /// A paused app is treated as unfocused.
        /// </summary>
        void OnApplicationPause(bool paused) => UpdateConfinement(!paused && Application.isFocused);

        static Texture2D[] Resize(string path, RectInt? sprite = null, int cursorSize = 0)
        {
            Texture2D[] sources = Resources.LoadAll<Texture2D>(path);
            // Reels play in ordinal name order, so under this comparison "frame10" sorts before
            // "frame2".
            System.Array.Sort(sources, (a, b) => string.CompareOrdinal(a.name, b.name));
            Texture2D[] result = new Texture2D[sources.Length];
            for (int k = 0; k < sources.Length; k++)
            {
                RectInt r = sprite ?? new RectInt(0, 0, sources[k].width, sources[k].height);
                // Resample bilinearly to the requested size, or to 64% of the source when none is given.
                int w = cursorSize > 0 ? cursorSize : Mathf.RoundToInt(r.width * .64f), h = cursorSize > 0 ? cursorSize : Mathf.RoundToInt(r.height * .64f);
                // A 64×64 source with no size given gives RoundToInt(40.96) = 41 pixels per side.
                Texture2D cursor = new(w, h, TextureFormat.RGBA32, false) { name = "Warcraft cursor 64%" };
                cursor.filterMode = FilterMode.Bilinear; cursor.wrapMode = TextureWrapMode.Clamp;
                Color[] pixels = new Color[w * h];
                // Samples at pixel centers (x + 0.5) mapped into the crop rect, then converts to
                // UVs of the whole source. The sources must be CPU-readable for GetPixelBilinear.
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                    pixels[y * w + x] = sources[k].GetPixelBilinear((r.x + (x + .5f) * r.width / w) / sources[k].width, (r.y + (y + .5f) * r.height / h) / sources[k].height);
                cursor.SetPixels(pixels); cursor.Apply(); result[k] = cursor;
            }
            return result;
        }

        void LateUpdate()
        {
            // Rechecked every frame, since fullscreen can toggle at any time.
            UpdateConfinement(Application.isFocused);
            // Never touch Cursor.SetCursor while the app is unfocused.
            if (!Application.isFocused) return;
            if (frames == null || frames.Length == 0) return;
            var mouse = Mouse.current;
            // Without a world or a mouse, aimed stays at the zero value of the enum.
            WorldCursorKind aimed = world && mouse != null ? world.HoverCursorAt(mouse.position.ReadValue()) : 0;
            // A harvest target's icon is purely hover feedback - never armed as a click
            // feedback, which is what drove the hand cursor's wind-up.
            if (aimed == WorldCursorKind.Loot || aimed == WorldCursorKind.FarmSickle)
            {
                // Clears any click in progress, so an animation doesn't resume after the pointer
                // leaves this target.
                clickStarted = -10f;
                bool farm = aimed == WorldCursorKind.FarmSickle;
                Texture2D lit = farm ? sickle : loot;
                if (shown != lit) { shown = lit; Cursor.SetCursor(shown, farm ? new Vector2(45, 34) : new Vector2(2, 2), CursorMode.Auto); }
                return;
            }
            if (aimed == WorldCursorKind.Interact)
            {
                clickStarted = -10f;
                if (shown != interact) { shown = interact; Cursor.SetCursor(shown, new Vector2(GearCenter, GearCenter), CursorMode.Auto); }
                return;
            }
            // Reticles are hover-only and never play a click animation.
            if (aimed == WorldCursorKind.Aim || aimed == WorldCursorKind.AimTarget)
            {
                clickStarted = -10f;
                Texture2D lit = aimed == WorldCursorKind.AimTarget ? aimTarget : aim;
                if (shown != lit) { shown = lit; Cursor.SetCursor(shown, new Vector2(12, 12), CursorMode.Auto); }
                return;
            }
            // Records the press time and the kind under the pointer, so the reel stays the same
            // for the whole animation even if the pointer moves.
            if (Application.isFocused && mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame))
            {
                clickStarted = Time.unscaledTime;
                clickKind = aimed;
            }
            float age = Time.unscaledTime - clickStarted;
            // 8/15 s at 15 frames per second is 8 frames. At age 0.2 s the index is (int)3 = 3,
            // capped at the reel's last frame.
            bool animating = age >= 0f && age < 8 / 15f;
            var kind = animating ? clickKind : aimed;
            // True for every kind except Normal. Outside a click, such kinds
            // hold their reel's last frame and use the (1, 1) hotspot.
            bool specialKind = kind != WorldCursorKind.Normal;
            // Each cursor kind plays its own reel; anything unrecognized falls back on the
            // plain reel, or the idle reel when no click is playing.
            Texture2D[] set;
            switch (kind)
            {
                case WorldCursorKind.Trade: set = tradeFrames; break;
                case WorldCursorKind.Talk: set = talkFrames; break;
                case WorldCursorKind.Attack: set = attackFrames; break;
                default: set = animating ? frames : idleFrames; break;
            }
            // Falls back to the base reel when a kind's resources failed to load.
            if (set == null || set.Length == 0) set = frames;
            int index = animating ? Mathf.Min((int)(age * 15f), set.Length - 1) : specialKind ? set.Length - 1 : 0;
            var cursor = set[index];
            if (cursor == shown) return;
            shown = cursor;
            Cursor.SetCursor(cursor, specialKind ? new Vector2(1, 1) : new Vector2(2, 2), CursorMode.Auto);
        }

        void OnDisable()
        {
            UpdateConfinement(false);
            // A null texture restores the system's default cursor.
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            shown = null; clickStarted = -10f;
        }

        void OnDestroy()
        {
            Release(frames); Release(idleFrames); Release(attackFrames); Release(talkFrames); Release(tradeFrames);
            Destroy(aim); Destroy(aimTarget); Destroy(interact); Destroy(loot);
        }

        static void Release(Texture2D[] set)
        {
            if (set == null) return;
            // Skips null entries.
            foreach (var frame in set) if (frame) Destroy(frame);
        }
    }
}
