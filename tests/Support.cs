using System;
using System.IO;
using System.Linq;
using HostStandIn;
using UnityEngine;
using VesselPainter.Paint;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VesselPainter.Tests
{
    // Boots the stand-in, enters the editor as the game does and builds a craft of one box part
    // in front of the camera.
    internal static class Editor
    {
        public static PaintTool Tool;
        public static Part Pod;

        public static string Root
        {
            get { return KSPUtil.ApplicationRootPath; }
        }

        public static PaintTool Open()
        {
            string root = Path.Combine(Path.GetTempPath(), "vesselpainter-tests", Guid.NewGuid().ToString("N"));
            string source = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../GameData"));
            KspHost.Boot(root, source, "test");
            KspHost.LoadScene(GameScenes.SPACECENTER, typeof(PaintTool).Assembly);
            KspHost.LoadScene(GameScenes.EDITOR, typeof(PaintTool).Assembly);
            AddPod();
            EditorCamera.Instance.transform.position = new Vector3(0f, 0f, -10f);
            Tool = KspHost.Find<PaintTool>();
            Player.Frame();
            return Tool;
        }

        // The pod, a 2 m box, added to the editor's craft.
        public static void AddPod()
        {
            Pod = KspHost.AddPart("pod", 1, Vector3.zero, new Vector3(2f, 2f, 2f));
            EditorLogic.fetch.ship.parts.Add(Pod);
        }

        public static void PaintMode()
        {
            KSP.UI.Screens.ApplicationLauncher.Instance.Buttons[0].Click();
            Player.Frame();
        }

        // The screen point of a point on the front face (z = -1) of the pod.
        public static Vector2 Front(float x, float y)
        {
            return EditorCamera.Instance.cam.WorldToScreenPoint(new Vector3(x, y, -1f));
        }

        public static void Stroke(Vector2 from, Vector2 to)
        {
            Player.MouseDown(from);
            Player.MouseDrag(to);
            Player.MouseUp();
        }

        // The mask of the part's overlay, or null without one.
        public static Color32[] Mask(Part part)
        {
            MeshRenderer overlay = part.GetComponentsInChildren<MeshRenderer>()
                .FirstOrDefault(r => r.gameObject.name == "VesselPainterOverlay");
            return overlay == null ? null : ((Texture2D)overlay.sharedMaterial.GetTexture("_MaskTex")).GetPixels32();
        }

        // Texels with paint in the channel (0 to 3).
        public static int Painted(Part part, int channel)
        {
            Color32[] mask = Mask(part);
            return mask == null ? 0 : mask.Count(t => new[] { t.r, t.g, t.b, t.a }[channel] > 0);
        }
    }
}
