// The start: does what the game does for the add-on, against the host stand-in under stubs/.
// It boots a game folder, enters the editor, builds a craft of three parts, turns paint mode on
// from the toolbar button and paints one stroke, then lists the masks written to the cache.
using System;
using System.IO;
using HostStandIn;
using KSP.UI.Screens;
using UnityEngine;
using VesselPainter.Paint;

string root = Path.Combine(Path.GetTempPath(), "vesselpainter-example");
if (Directory.Exists(root))
    Directory.Delete(root, true);
string gameData = Path.Combine(AppContext.BaseDirectory, "GameData");
KspHost.Boot(root, gameData, "example");
KspHost.LoadScene(GameScenes.SPACECENTER, typeof(PaintTool).Assembly);
KspHost.LoadScene(GameScenes.EDITOR, typeof(PaintTool).Assembly);

Part pod = KspHost.AddPart("pod", 1, Vector3.zero, new Vector3(2f, 2f, 2f));
EditorLogic.fetch.ship.parts.Add(pod);
EditorLogic.fetch.ship.parts.Add(KspHost.AddPart("tank", 2, new Vector3(0f, -2f, 0f), new Vector3(2f, 2f, 2f), pod));
EditorLogic.fetch.ship.parts.Add(KspHost.AddPart("engine", 3, new Vector3(0f, -3.5f, 0f), new Vector3(1f, 1f, 1f), pod));
EditorCamera.Instance.transform.position = new Vector3(0f, 0f, -10f);

ApplicationLauncher.Instance.Buttons[0].Click();
Player.MouseDown(new Vector2(900f, 540f));
Player.MouseDrag(new Vector2(1020f, 540f));
Player.MouseUp();

foreach (string file in Directory.GetFiles(Path.Combine(root, "GameData"), "*", SearchOption.AllDirectories))
    if (file.Contains("PluginData"))
        Console.WriteLine("written: " + Path.GetRelativePath(root, file));
