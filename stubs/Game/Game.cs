/*
 * Stand-in for the host (the rocket-building game): the add-on attribute, game settings, scenes
 * and their events, the editor, parts, vessels, the flight driver, config files, the texture
 * database, the toolbar and input locks. HostStandIn.KspHost sets and raises them as the game
 * would. Nothing here is the game's own code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, EditorAny }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public enum GameScenes { LOADING, SPACECENTER, EDITOR, FLIGHT }

public class GameParameters
{
    public enum GameMode { ANY }

    private readonly Dictionary<Type, CustomParameterNode> custom = new Dictionary<Type, CustomParameterNode>();

    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract string DisplaySection { get; }
        public abstract string Section { get; }
        public abstract int SectionOrder { get; }
        public abstract GameMode GameMode { get; }
        public abstract bool HasPresets { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CustomIntParameterUI : Attribute
    {
        public string title;
        public string toolTip;
        public int minValue;
        public int maxValue;
        public int stepSize;
        public string displayFormat;
        public CustomIntParameterUI(string title) { this.title = title; }
    }

    // One node per settings class, made on first use, as the game keeps them in the save.
    public T CustomParams<T>() where T : CustomParameterNode, new()
    {
        CustomParameterNode node;
        if (!custom.TryGetValue(typeof(T), out node))
            custom[typeof(T)] = node = new T();
        return (T)node;
    }
}

public class Game
{
    public readonly GameParameters Parameters = new GameParameters();
}

public static class HighLogic
{
    public static Game CurrentGame;
    public static string SaveFolder;
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static GUISkin Skin;
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
}

public static class KSPUtil
{
    // The game's folder, ending in a separator.
    public static string ApplicationRootPath = "";

    // Characters a file name can't hold become the replacement.
    public static string SanitizeString(string value, char replacement, bool replaceEmpty)
    {
        char[] bad = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
        return new string((value ?? "").Select(c => bad.Contains(c) ? replacement : c).ToArray());
    }
}

public class EventVoid
{
    private readonly List<Callback> handlers = new List<Callback>();
    public void Add(Callback handler) { handlers.Add(handler); }
    public void Remove(Callback handler) { handlers.Remove(handler); }
    public void Fire() { foreach (Callback h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data0, T2 data1);

    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire(T1 data0, T2 data1) { foreach (OnEvent h in handlers.ToArray()) h(data0, data1); }
}

public static class GameEvents
{
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>();
    public static readonly EventData<Vessel> onVesselCreate = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselLoaded = new EventData<Vessel>();
    public static readonly EventData<Part, PartVariant> onVariantApplied = new EventData<Part, PartVariant>();
    public static readonly EventData<Part, PartVariant> onEditorVariantApplied = new EventData<Part, PartVariant>();
    public static readonly EventData<ShipConstruct, CraftBrowserDialog.LoadType> onEditorLoad = new EventData<ShipConstruct, CraftBrowserDialog.LoadType>();
    public static readonly EventData<ShipConstruct> onEditorUndo = new EventData<ShipConstruct>();
    public static readonly EventData<ShipConstruct> onEditorRedo = new EventData<ShipConstruct>();
    public static readonly EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
    public static readonly EventData<ShipConstruct> onAboutToSaveShip = new EventData<ShipConstruct>();
    public static readonly EventData<ConstructionEventType, Part> onEditorPartEvent = new EventData<ConstructionEventType, Part>();
    public static readonly EventVoid onEditorRestart = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
}

public enum ConstructionEventType { PartCreated, PartCopied, PartAttached, PartGrabbed, PartDeleted, PartDestroyed }

public enum SymmetryMethod { Radial, Mirror }

public enum EditorFacility { VAB, SPH }

public class Part : MonoBehaviour
{
    public uint persistentId;
    public uint craftID;
    public string partName = "";
    public SymmetryMethod symMethod;
    public List<Part> symmetryCounterparts = new List<Part>();
}

public class PartVariant
{
    public string Name;
    public PartVariant(string name) { Name = name; }
}

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public string vesselName = "";
    public uint persistentId;
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
    public List<Part> Parts { get { return parts; } }
    public string shipName = "";
    public uint persistentId;
}

public static class ShipConstruction
{
    // Craft files live in the save's Ships/VAB folder.
    public static string GetSavePath(string shipName)
    {
        // Every craft path goes to the VAB folder in this stub, whereas the game picks the folder
        // of the current editor facility.
        return Path.Combine(KSPUtil.ApplicationRootPath, "saves", HighLogic.SaveFolder ?? "", "Ships", "VAB", shipName + ".craft");
    }
}

public class CraftBrowserDialog
{
    public enum LoadType { Normal, Merge }
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public ShipConstruct ship;
    public SymmetryMethod symmetryMethod;
    public int symmetryMode;

    public static Part RootPart
    {
        get { return fetch != null && fetch.ship != null && fetch.ship.parts.Count > 0 ? fetch.ship.parts[0] : null; }
    }
}

public class EditorCamera : MonoBehaviour
{
    public static EditorCamera Instance;
    public Camera cam;
}

public static class EditorDriver
{
    public static EditorFacility editorFacility;
}

public static class FlightGlobals
{
    private static readonly System.Random Ids = new System.Random();

    // The nearest part on the way up the hierarchy, or null.
    public static Part GetPartUpwardsCached(GameObject go)
    {
        for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
        {
            Part part = t.GetComponent<Part>();
            if (part != null)
                return part;
        }
        return null;
    }

    /// <summary>
    /// Ids here are random and are not checked against ids already in use, unlike the game, which
    /// hands out an id not yet taken.
    /// </summary>
    public static uint GetUniquepersistentId() { return (uint)Ids.Next(1, int.MaxValue); }
}

public static class FlightDriver
{
    public enum StartupBehaviours { RESUME_SAVED_FILE, NEW_FROM_FILE }

    public static string newShipToLoadPath;
    public static StartupBehaviours StartupBehaviour;
}

// The game's text files: "key = value" lines and named "{ }" blocks of them.
public class ConfigNode
{
    public string name = "";
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path))
            return null;
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(new ConfigNode { name = "root" });
        string pending = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim();
            if (line == "{")
            {
                ConfigNode child = new ConfigNode { name = pending ?? "" };
                open.Peek().nodes.Add(child);
                open.Push(child);
                pending = null;
            }
            else if (line == "}" && open.Count > 1)
                open.Pop();
            else if (line.Contains("="))
            {
                int eq = line.IndexOf('=');
                open.Peek().values.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
            else if (line.Length > 0)
                pending = line;
        }
        return open.Last();
    }

    public string GetValue(string key)
    {
        foreach (KeyValuePair<string, string> pair in values)
            if (pair.Key == key)
                return pair.Value;
        return null;
    }
}

public class GameDatabase
{
    public static GameDatabase Instance = new GameDatabase();

    // A url is a path under GameData without its .png extension.
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        // This stub reads the file from disk on every call and ignores asNormalMap, while the game
        // returns textures it loaded at startup.
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", url + ".png");
        if (!File.Exists(path))
            return null;
        Texture2D texture = new Texture2D(2, 2);
        return texture.LoadImage(File.ReadAllBytes(path)) ? texture : null;
    }
}

[Flags]
public enum ControlTypes : ulong
{
    /// <summary>
    /// Only None is defined in this stub; the game defines a flag for each kind of control a lock
    /// can block.
    /// </summary>
    None = 0
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static void SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = locks; }
    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse;
        public bool IsOn { get; private set; }

        public void SetTrue(bool makeCall) { IsOn = true; if (makeCall) onTrue(); }
        public void SetFalse(bool makeCall) { IsOn = false; if (makeCall) onFalse(); }

        // A click on the toolbar button flips it and calls the matching handler.
        public void Click() { if (IsOn) SetFalse(true); else SetTrue(true); }
    }

    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { VAB = 1, SPH = 2 }

        public static ApplicationLauncher Instance;
        public static bool Ready { get { return Instance != null; } }
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // The hover, enable and disable callbacks, the scenes and the texture are dropped in
            // this stub; the game uses them to show and draw the button.
            ApplicationLauncherButton button = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse };
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }
}
