/*
 * Builds the Strahnbrad explorer scene through EngineLoop and checks that its help title and
 * minimap are drawn. It then clicks a viewpoint button and expects the camera to move and change
 * its orthographic size. Dispose removes every explorer after each test and runs one frame, so the
 * next test starts with none.
 */
using System;
using UnityEngine;
using Xunit;

namespace Obvera.Tests
{
    [Collection("Engine loop")]
    public class ExplorerTests : IDisposable
    {
        public void Dispose() { foreach (var explorer in UnityEngine.Object.FindObjectsByType<StrahnbradExplorer>(FindObjectsSortMode.None)) UnityEngine.Object.DestroyImmediate(explorer.gameObject); EngineLoop.RunFrame(); }

        [Fact]
        public void HelpAndMinimapDrawAndViewpointButtonsMoveTheCamera()
        {
            EngineLoop.BuildScene("StrahnbradExplorer", Player.BuildExplorer);
            for (int i = 0; i < 3; i++) EngineLoop.RunFrame();
            Assert.Contains(GuiPass.LastScreen, item => item.kind == "label" && item.text == "СТРАНБРАД — ДО ЧУМЫ");
            Assert.Contains(GuiPass.LastScreen, item => item.kind == "image" && item.text == "Minimap");
            var camera = Camera.main;
            Vector3 square = camera.transform.position;
            InputCommands.Enqueue("click \"2 · Мельницы\"");
            for (int i = 0; i < 8; i++) EngineLoop.RunFrame();
            // The click must move the camera to an x more than 50 below where it started.
            Assert.True(camera.transform.position.x < square.x - 50, "the camera stays at " + camera.transform.position);
            Assert.Equal(28, camera.orthographicSize, 1);
        }
    }
}
