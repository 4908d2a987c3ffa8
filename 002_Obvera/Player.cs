// Stand-in for the engine's player program: Obvera.exe does what a built player does with the game's
// scripts and no more. Scene files are not written, so it builds the main scene's objects in code
// (or, with an argument that is not an engine option, the map-explorer scene), runs the [RuntimeInitializeOnLoadMethod] hooks in
// the engine's order around the scene load, then runs the stand-in engine's frame loop until `quit`
// or the end of the commands typed on standard input (stubs/UnityEngine/InputCommands.cs).
using System;
using UnityEngine;

namespace Obvera
{
    static class Player
    {
        static int Main(string[] args)
        {
            InputCommands.Start();
            // The engine's own options start with "-"; -screen-width N and -screen-height N size the screen, as in a player.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "-screen-width" || args[i] == "-screen-height")
                    Screen.SetSize(args[i] == "-screen-width" ? int.Parse(args[i + 1]) : Screen.width, args[i] == "-screen-height" ? int.Parse(args[i + 1]) : Screen.height);
            if (args.Length > 0 && !args[0].StartsWith("-")) EngineLoop.Boot(typeof(Player).Assembly, "StrahnbradExplorer", BuildExplorer);
            else EngineLoop.Boot(typeof(Player).Assembly, "Main", BuildMain);
            while (!EngineLoop.QuitRequested) { EngineLoop.RunFrame(); EngineLoop.WaitForNextFrame(); }
            EngineLoop.Shutdown();
            return 0;
        }

        static Camera MainCamera(string name)
        {
            var camera = new GameObject(name) { tag = "MainCamera" }.AddComponent<Camera>();
            camera.orthographic = true;
            return camera;
        }

        static void BuildMain()
        {
            Camera camera = MainCamera("Main Camera");
            var sun = new GameObject("Directional Light").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50, 130, 0);

            var ground = new GameObject("Ground") { layer = 8 };
            var box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(400, 1, 400);
            box.center = new Vector3(0, -0.5f, 0);
            ground.AddComponent<MapGround>();
            var surface = ground.AddComponent<MapSurface>();

            var dayNight = new GameObject("Day Night").AddComponent<DayNightCycle>();
            dayNight.sun = sun;
            dayNight.worldCamera = camera;

            // Prefab assets live outside the scene: an inactive holder keeps them from running.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var villager = new GameObject("Villager");
            villager.transform.SetParent(prefabs.transform);

            var worldObject = new GameObject("Online World");
            var world = worldObject.AddComponent<OnlineWorld>();
            world.worldCamera = camera;
            world.villagerPrefab = villager;
            world.mapSurface = surface;
            world.dayNight = dayNight;
            worldObject.AddComponent<WarcraftCursor>();

            // One placement of each scene-placed part that a job needs, with ids a server script names.
            var tree = new GameObject("Harvest Tree");
            tree.transform.position = new Vector3(12, 0, 4);
            tree.AddComponent<CapsuleCollider>();
            tree.AddComponent<HarvestTree>().nodeId = "tree_1";
            // A quest crop is picked by the trigger it fits to its renderer, lit with its harvest material.
            var crop = GameObject.CreatePrimitive(PrimitiveType.Cube);
            crop.name = "Quest Crop";
            crop.transform.position = new Vector3(-8, 0, 6);
            UnityEngine.Object.DestroyImmediate(crop.GetComponent<BoxCollider>());
            var node = crop.AddComponent<QuestCrop>();
            node.nodeId = "crop_1";
            node.harvestMaterial = new Material(Shader.Find("Standard"));
            var station = new GameObject("Sawmill");
            station.transform.position = new Vector3(-10, 0, -6);
            station.AddComponent<WorkStation>();
        }

        internal static void BuildExplorer()
        {
            Camera camera = MainCamera("Map Camera");
            var explorer = camera.gameObject.AddComponent<StrahnbradExplorer>();
            explorer.mapCamera = camera;
            explorer.minimap = new Texture2D(200, 200) { name = "Minimap" };
        }
    }
}
