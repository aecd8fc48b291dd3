/*
 * Stand-in for the host (the game's player loop): loads the add-on classes by their KSPAddon
 * attribute, enters scenes and raises their events, builds parts with box meshes, and runs frames
 * with the mouse and keys that a caller feeds in. Nothing here is the game's own code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

namespace HostStandIn
{
    public static class KspHost
    {
        private static readonly HashSet<Type> StartedOnce = new HashSet<Type>();

        // A fresh game folder with GameData from the source tree, a game and a save.
        public static void Boot(string root, string gameData, string save)
        {
            Directory.CreateDirectory(root);
            KSPUtil.ApplicationRootPath = root.EndsWith("/") ? root : root + "/";
            CopyTree(gameData, Path.Combine(root, "GameData"));
            Directory.CreateDirectory(Path.Combine(root, "saves", save));
            HighLogic.CurrentGame = new Game();
            HighLogic.SaveFolder = save;
        }

        private static void CopyTree(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, file.Substring(from.Length).TrimStart('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        // The objects of the scene left go, the add-ons of the new one start, then its events.
        public static void LoadScene(GameScenes scene, params Assembly[] addons)
        {
            GameEvents.onGameSceneLoadRequested.Fire(scene);
            if (ApplicationLauncher.Instance != null)
                GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            ApplicationLauncher.Instance = null;
            foreach (GameObject go in GameObject.All.ToArray())
                if (!go.keepOnLoad && go.transform.parent == null)
                    UnityEngine.Object.Destroy(go);
            UnityEngine.Object.DestroyPending();
            HighLogic.LoadedScene = scene;
            if (scene == GameScenes.EDITOR)
            {
                EditorLogic.fetch = new GameObject("EditorLogic").AddComponent<EditorLogic>();
                EditorLogic.fetch.ship = new ShipConstruct { shipName = "Untitled", persistentId = FlightGlobals.GetUniquepersistentId() };
                EditorCamera.Instance = new GameObject("EditorCamera").AddComponent<EditorCamera>();
                EditorCamera.Instance.cam = EditorCamera.Instance.gameObject.AddComponent<Camera>();
            }
            foreach (Assembly assembly in addons)
                foreach (Type type in assembly.GetTypes())
                {
                    KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
                    if (addon == null || !Starts(addon.startup, scene) || (addon.once && !StartedOnce.Add(type)))
                        continue;
                    new GameObject(type.Name).AddComponent(type);
                }
            ApplicationLauncher.Instance = new ApplicationLauncher();
            GameEvents.onGUIApplicationLauncherReady.Fire();
            GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
            Player.Frame();
        }

        private static bool Starts(KSPAddon.Startup startup, GameScenes scene)
        {
            return startup == KSPAddon.Startup.Instantly || scene == GameScenes.EDITOR;
        }

        // The first live component of the type in the scene.
        public static T Find<T>() where T : Component
        {
            return GameObject.All.Select(go => go.GetComponent<T>()).FirstOrDefault(c => c != null);
        }

        // A part with one box mesh of the given size at the position, with a collider, under a
        // parent part or at the top.
        public static Part AddPart(string partName, uint craftID, Vector3 position, Vector3 size, Part parent = null)
        {
            GameObject go = new GameObject(partName);
            if (parent != null)
                go.transform.SetParent(parent.transform, true);
            go.transform.position = position;
            Part part = go.AddComponent<Part>();
            part.partName = partName;
            part.craftID = craftID;
            part.persistentId = FlightGlobals.GetUniquepersistentId();
            GameObject model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            Mesh mesh = Box(size);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>();
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return part;
        }

        // Six faces, each with its own four corners, normals and a sixth of the UV square.
        public static Mesh Box(Vector3 size)
        {
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int face = 0; face < 6; face++)
            {
                Vector3 normal = axes[face % 3] * (face < 3 ? 1f : -1f);
                Vector3 u = axes[(face + 1) % 3], w = Vector3.Cross(normal, u);
                int start = v.Count;
                for (int c = 0; c < 4; c++)
                {
                    float a = c == 1 || c == 2 ? 1f : -1f, b = c >= 2 ? 1f : -1f;
                    Vector3 p = normal + u * a + w * b;
                    v.Add(new Vector3(p.x * size.x, p.y * size.y, p.z * size.z) * 0.5f);
                    n.Add(normal);
                    uv.Add(new Vector2((face + (a + 1f) * 0.5f) / 6f, (b + 1f) * 0.5f));
                }
                t.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
            return new Mesh { name = "box", vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
        }
    }

    public static class Player
    {
        private static readonly List<Event> Queued = new List<Event>();

        // One frame: Start where due, Update, coroutines, LateUpdate, OnGUI for each queued event
        // and a repaint, the destroys, then end-of-frame coroutines.
        public static void Frame()
        {
            // Behaviours added by a Start start in the same frame.
            for (List<MonoBehaviour> due; (due = Behaviours().Where(b => !b.started).ToList()).Count > 0;)
                foreach (MonoBehaviour b in due)
                {
                    b.started = true;
                    Messages.Call(b, "Start");
                }
            Call("Update");
            Resume(false);
            Call("LateUpdate");
            Queued.Add(new Event { type = EventType.Repaint, mousePosition = GuiMouse() });
            foreach (Event e in Queued.ToArray())
            {
                Event.current = e;
                if (e.type == EventType.Repaint)
                    GUI.Controls.Clear();
                foreach (MonoBehaviour b in Behaviours())
                {
                    GUI.BeginPass();
                    Messages.Call(b, "OnGUI");
                }
            }
            Queued.Clear();
            UnityEngine.Object.DestroyPending();
            Resume(true);
            Input.Pressed.Clear();
            Input.mousePressed = false;
            Time.frameCount++;
        }

        private static List<MonoBehaviour> Behaviours()
        {
            return GameObject.All.ToArray().Where(go => go != null && go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>()).Where(b => b != null && b.enabled).ToList();
        }

        private static void Call(string message)
        {
            foreach (MonoBehaviour b in Behaviours())
                Messages.Call(b, message);
        }

        private static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in MonoBehaviour.Running.ToArray())
                if (c.atEndOfFrame == endOfFrame && !MonoBehaviour.Step(c))
                    MonoBehaviour.Running.Remove(c);
        }

        private static Vector2 GuiMouse()
        {
            return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        }

        private static void Queue(EventType type)
        {
            Queued.Add(new Event { type = type, mousePosition = GuiMouse() });
        }

        // Screen points count from the lower left, as the engine's mouse position does.
        public static void MouseDown(Vector2 screen)
        {
            Input.mousePosition = screen;
            Input.mouseHeld = true;
            Input.mousePressed = true;
            Queue(EventType.MouseDown);
            Frame();
        }

        public static void MouseDrag(Vector2 screen)
        {
            Input.mousePosition = screen;
            Queue(EventType.MouseDrag);
            Frame();
        }

        public static void MouseUp()
        {
            Input.mouseHeld = false;
            Queue(EventType.MouseUp);
            Frame();
            Frame();
        }

        public static void Click(Vector2 screen)
        {
            MouseDown(screen);
            MouseUp();
        }

        // Clicks the centre of the first control of the last repaint whose label holds the text.
        public static void ClickControl(string text)
        {
            Rect rect = GUI.Controls.First(c => c.Key.Contains(text)).Value;
            Click(new Vector2(rect.center.x, Screen.height - rect.center.y));
        }

        public static void Key(KeyCode key, params KeyCode[] held)
        {
            Input.Held.UnionWith(held);
            Input.Held.Add(key);
            Input.Pressed.Add(key);
            Frame();
            Input.Held.Remove(key);
            Input.Held.ExceptWith(held);
        }

        // Keys held down until released, as a modifier is while clicking.
        public static void Hold(KeyCode key) { Input.Held.Add(key); }
        public static void Release(KeyCode key) { Input.Held.Remove(key); }

        // Each character goes to the focused text field.
        public static void Type(string text)
        {
            foreach (char c in text)
                Queued.Add(new Event { type = EventType.KeyDown, character = c, mousePosition = GuiMouse() });
            Frame();
        }
    }
}
