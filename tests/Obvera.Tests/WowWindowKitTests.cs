/*
 * The window kit through the engine stand-in's IMGUI: a behaviour draws one kit window in its
 * OnGUI, input commands click, type and drag over what the last Repaint recorded, and the screen
 * record shows what the window drew. The window is 600×400 at (100, 100); its field is 5
 * characters long and its slider track runs from x 130 to 530.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Obvera.Tests
{
    [Collection("Engine loop")]
    public class WowWindowKitTests : IDisposable
    {
        public sealed class KitWindow : MonoBehaviour
        {
            public bool open = true, sendEnabled = true, closeEnabled = true;
            public int sent, volume = 50;
            public string text;
            WowWindowKit kit;
            void OnGUI()
            {
                kit ??= new WowWindowKit(new FantasyGui());
                if (!open) return;
                var r = new Rect(100, 100, 600, 400);
                kit.Window(r, "Обмен", WowWindowKit.Seal.Trade);
                if (kit.Close(r, closeEnabled)) open = false;
                text = kit.Field(new Rect(130, 200, 300, 36), text, "kitField", 5);
                if (kit.Button(new Rect(130, 260, 200, 40), "Отправить", enabled: sendEnabled)) sent++;
                volume = kit.Slider(new Rect(130, 320, 400, 30), volume);
            }
        }

        readonly GameObject host = new GameObject("kit window");
        readonly KitWindow window;

        public WowWindowKitTests() { window = host.AddComponent<KitWindow>(); EngineLoop.RunFrame(); }
        public void Dispose() { UnityEngine.Object.DestroyImmediate(host); EngineLoop.RunFrame(); }

        /// <summary>Queues the commands and runs enough frames for them (a drag takes six).</summary>
        static void Run(params string[] commands)
        {
            foreach (var c in commands) InputCommands.Enqueue(c);
            for (int i = 0; i < commands.Length * 8; i++) EngineLoop.RunFrame();
        }
        static bool OnScreen(string kind, string text) => GuiPass.LastScreen.Any(i => i.kind == kind && i.text == text);

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void ButtonClickCountsOnlyWhileEnabled(bool enabled, int expected)
        {
            window.sendEnabled = enabled;
            Run("click \"Отправить\"");
            Assert.Equal(expected, window.sent);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CloseBoxClosesTheWindowOnlyWhileEnabled(bool enabled)
        {
            window.closeEnabled = enabled;
            Assert.True(OnScreen("label", "Обмен"));
            Run("click \"×\"");
            Assert.Equal(enabled, !window.open);
            Assert.Equal(!enabled, OnScreen("label", "Обмен"));
        }

        [Fact]
        public void FieldTakesTypedTextUpToItsMaximum()
        {
            Run("click 280 218", "type 1234567");
            Assert.Equal("12345", window.text);
            Assert.Contains(GuiPass.LastScreen, i => i.kind == "field" && i.text == "12345" && i.focused);
        }

        [Theory]
        [InlineData("drag 330 335 230 335", 25)]
        [InlineData("drag 330 335 900 335", 100)]
        [InlineData("drag 330 390 900 390", 50)]
        public void SliderFollowsTheDragThatStartedOnItsTrack(string drag, int expected)
        {
            Run(drag);
            Assert.Equal(expected, window.volume);
        }
    }
}
