/*
 * Drives the paint tool as a player would: Editor.Open builds an editor with a pod, PaintMode
 * turns the tool on, and Player clicks, drags and presses keys at screen points given by
 * Editor.Front, a point on the pod's front face. Results are read back from the pod's overlay:
 * Painted counts painted texels on one layer, and Mask returns the 256 by 256 texels, where the
 * tests read layers 0 to 3 from the r, g, b and a channels. Each test changes tool settings
 * through PaintTool properties or clicks labelled GUI controls, and the last test checks
 * PaintSelection directly with a hand-built view matrix.
 */
using System.IO;
using System.Linq;
using HostStandIn;
using KSP.UI.Screens;
using UnityEngine;
using VesselPainter.Paint;
using Xunit;

namespace VesselPainter.Tests
{
    public class EditorTests
    {
        [Fact]
        public void ToolbarButtonTurnsPaintModeWithLockAndWindowOnAndOff()
        {
            Editor.Open();
            Editor.PaintMode();
            // Paint mode holds one input lock and shows the window with its Undo control; the
            // toolbar button plus one frame removes both.
            Assert.True(InputLockManager.lockStack.Count == 1);
            Assert.Contains(GUI.Controls, c => c.Key.Contains("Undo"));
            ApplicationLauncher.Instance.Buttons[0].Click();
            Player.Frame();
            Assert.Empty(InputLockManager.lockStack);
            Assert.DoesNotContain(GUI.Controls, c => c.Key.Contains("Undo"));
        }

        [Fact]
        public void DragPaintsTheSelectedLayerOnlyWhereTheBrushWent()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            tool.Layer = 2;
            Editor.Stroke(Editor.Front(-0.5f, 0f), Editor.Front(0.5f, 0f));
            // Only the selected layer 2 is painted, and the mask file is written for layer 0's
            // file name as well, since a part's layers share one mask.
            Assert.True(Editor.Painted(Editor.Pod, 2) > 0);
            Assert.Equal(0, Editor.Painted(Editor.Pod, 0));
            Color32[] mask = Editor.Mask(Editor.Pod);
            Assert.True(File.Exists(PaintCache.MaskPath(EditorLogic.fetch.ship.persistentId, "1@pod", "model")));
            // Nothing reaches the back face, which looks away from the camera.
            Assert.True(Editor.Painted(Editor.Pod, 2) < mask.Length / 60);
        }

        [Fact]
        public void ShiftClicksAndTheLineToolPaintFromStartToEnd()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            // With the line tool the first click only sets the start point, so nothing is painted
            // until the second.
            tool.CurrentTool = PaintTool.Tool.Line;
            Player.Click(Editor.Front(-0.8f, 0f));
            Assert.Equal(0, Editor.Painted(Editor.Pod, 0));
            Player.Click(Editor.Front(0.8f, 0f));
            int line = Editor.Painted(Editor.Pod, 0);
            Assert.True(line > 0);
            tool.CurrentTool = PaintTool.Tool.Brush;
            // Holding Shift makes the second brush click draw a line from the first click; it lies
            // higher up, so it must add at least half the first line's count again.
            Player.Hold(KeyCode.LeftShift);
            Player.Click(Editor.Front(-0.8f, 0.5f));
            Player.Click(Editor.Front(0.8f, 0.5f));
            Player.Release(KeyCode.LeftShift);
            Assert.True(Editor.Painted(Editor.Pod, 0) > line * 3 / 2);
        }

        [Fact]
        public void EraserClearPartAndFillChangeThePaint()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            tool.CurrentTool = PaintTool.Tool.AreaFill;
            Player.Click(Editor.Front(0f, 0f));
            int filled = Editor.Painted(Editor.Pod, 0);
            // The box's faces share corners, so the whole box is one connected surface.
            Assert.True(filled > Editor.Mask(Editor.Pod).Length / 2);
            tool.CurrentTool = PaintTool.Tool.Eraser;
            // At full strength the eraser removes what it crosses entirely, so the count must
            // fall.
            tool.Strength = 1f;
            Editor.Stroke(Editor.Front(-0.5f, 0f), Editor.Front(0.5f, 0f));
            Assert.True(Editor.Painted(Editor.Pod, 0) < filled);
            tool.CurrentTool = PaintTool.Tool.ClearPart;
            // Clear part empties the whole layer wherever on the part it is clicked.
            Player.Click(Editor.Front(0f, 0.5f));
            Assert.Equal(0, Editor.Painted(Editor.Pod, 0));
        }

        [Fact]
        public void BrushSettingsChangeWhatIsPainted()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            tool.Radius = 0.3f;
            // Each shape is painted on its own layer at the same spot, so the counts do not mix.
            int Dab(PaintOverlay.BrushShape shape, int layer)
            {
                tool.Shape = shape;
                tool.Layer = layer;
                Player.Click(Editor.Front(0f, 0f));
                return Editor.Painted(Editor.Pod, layer);
            }
            int round = Dab(PaintOverlay.BrushShape.Round, 0);
            int square = Dab(PaintOverlay.BrushShape.Square, 1);
            int diamond = Dab(PaintOverlay.BrushShape.Diamond, 2);
            int line = Dab(PaintOverlay.BrushShape.Line, 3);
            Assert.True(square > round && round > diamond && diamond > line && line > 0);
            // Setters clamp: the radius stops at MaxRadius and the strength stays between
            // MinStrength and 1.
            tool.Radius = 5f;
            Assert.Equal(PaintTool.MaxRadius, tool.Radius);
            tool.Strength = 0f;
            Assert.Equal(PaintTool.MinStrength, tool.Strength);
            tool.Strength = 5f;
            Assert.Equal(1f, tool.Strength);
        }

        [Fact]
        public void SurfaceProjectionFromTheWindowKeepsTheBrushRoundOnASlantedFace()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            // Turning the pod 45 degrees slants its front face to the camera; centre is that
            // face's middle projected to the screen.
            Editor.Pod.transform.rotation = Quaternion.AngleAxis(45f, Vector3.up);
            Vector2 centre = EditorCamera.Instance.cam.WorldToScreenPoint(
                Editor.Pod.transform.rotation * new Vector3(0f, 0f, -1f));
            tool.Radius = 0.3f;
            tool.Shape = PaintOverlay.BrushShape.Round;
            Player.Click(centre);
            int screen = Editor.Painted(Editor.Pod, 0);
            // Screen projection stretches a round dab across the slanted face, so after the switch
            // to surface projection the dab must cover under 85 percent of the screen-projected
            // count.
            Player.ClickControl("Projection: screen");
            Assert.True(tool.SurfaceProjection);
            tool.Layer = 1;
            Player.Click(centre);
            int surface = Editor.Painted(Editor.Pod, 1);
            Assert.True(surface > 0 && surface < screen * 0.85f);
        }

        [Fact]
        public void MirrorModePaintsTheSymmetryCounterpart()
        {
            PaintTool tool = Editor.Open();
            // The twin stands 4 units to the side and is registered as the pod's mirror
            // counterpart.
            Part twin = KspHost.AddPart("pod", 2, new Vector3(4f, 0f, 0f), new Vector3(2f, 2f, 2f));
            EditorLogic.fetch.ship.parts.Add(twin);
            Editor.Pod.symMethod = SymmetryMethod.Mirror;
            Editor.Pod.symmetryCounterparts.Add(twin);
            Editor.PaintMode();
            tool.MirrorMode = true;
            Editor.Stroke(Editor.Front(-0.5f, 0f), Editor.Front(0.5f, 0f));
            Assert.True(Editor.Painted(twin, 0) > 0);
            // The twin's count must lie within 10 percent of the pod's.
            Assert.InRange(Editor.Painted(twin, 0), Editor.Painted(Editor.Pod, 0) * 0.9, Editor.Painted(Editor.Pod, 0) * 1.1);
        }

        [Fact]
        public void RadialSymmetryPaintsTheTurnedSideOfAPartWithoutCounterparts()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            tool.MirrorMode = true;
            tool.Radius = 0.3f;
            // Symmetry mode 1 with no counterparts makes the tool paint a turned copy of the dab
            // on the same part.
            EditorLogic.fetch.symmetryMode = 1;
            Player.Click(Editor.Front(0.5f, 0f));
            // Half a turn about the part's up axis carries the dab to the back face.
            Color32[] mask = Editor.Mask(Editor.Pod);
            int front = 0, back = 0;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                    if (mask[y * 256 + x].r > 0)
                    {
                        // The mask is laid out in six strips of about 43 texels (256 / 6); the
                        // counts in the third and sixth strips must agree within 20 percent.
                        if (x / 43 == 2) front++;
                        if (x / 43 == 5) back++;
                    }
            Assert.InRange(back, front * 0.8, front * 1.2);
            Assert.True(front > 0);
        }

        [Fact]
        public void PaintStaysInsideARectangleSelectionUntilItIsCleared()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            tool.CurrentTool = PaintTool.Tool.SelectRect;
            // The drag runs from the face's lower left corner to the top of its middle, selecting
            // the left half of the face.
            Editor.Stroke(Editor.Front(-0.9f, -0.9f), Editor.Front(0f, 0.9f));
            Assert.True(tool.HasSelection);
            tool.CurrentTool = PaintTool.Tool.AreaFill;
            Player.Click(Editor.Front(-0.5f, 0f));
            int inside = Editor.Painted(Editor.Pod, 0);
            Assert.True(inside > 0);
            // One face takes a sixth of the mask and half a face a twelfth, so the fill must stay
            // below 1/12 of the mask.
            Assert.True(inside < Editor.Mask(Editor.Pod).Length / 12);
            Player.ClickControl("Clear selection");
            Assert.False(tool.HasSelection);
        }

        [Fact]
        public void PaintStaysInsideALassoSelection()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            tool.CurrentTool = PaintTool.Tool.SelectLasso;
            // The three lasso points form a triangle over half the face, a twelfth of the mask, so
            // the fill is expected between 1/18 and 1/9.
            Player.MouseDown(Editor.Front(-0.9f, -0.9f));
            Player.MouseDrag(Editor.Front(0.9f, -0.9f));
            Player.MouseDrag(Editor.Front(-0.9f, 0.9f));
            Player.MouseUp();
            tool.CurrentTool = PaintTool.Tool.AreaFill;
            Player.Click(Editor.Front(-0.5f, -0.5f));
            int inside = Editor.Painted(Editor.Pod, 0);
            Assert.InRange(inside, Editor.Mask(Editor.Pod).Length / 18, Editor.Mask(Editor.Pod).Length / 9);
        }

        [Fact]
        public void UndoKeepsTenStepsAndClearCraftIsOneStep()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            for (int i = 0; i < 12; i++)
                Player.Click(Editor.Front(-0.8f + i * 0.14f, 0f));
            // Twelve clicks leave ten steps, as the oldest two are dropped.
            Assert.Equal(10, tool.UndoCount);
            int painted = Editor.Painted(Editor.Pod, 0);
            tool.ClearCraft();
            Assert.Equal(0, Editor.Painted(Editor.Pod, 0));
            // The whole clear is one step, so one Ctrl+Z brings every texel back, and the next
            // undo from the button takes back the last dab.
            Player.Key(KeyCode.Z, KeyCode.LeftControl);
            Assert.Equal(painted, Editor.Painted(Editor.Pod, 0));
            Player.ClickControl("Undo (");
            Assert.True(Editor.Painted(Editor.Pod, 0) < painted);
            // A deleted part's steps go with it, so the next undo takes back the pod's stroke.
            painted = Editor.Painted(Editor.Pod, 0);
            Part tank = KspHost.AddPart("tank", 2, new Vector3(0f, -2.5f, 0f), new Vector3(2f, 2f, 2f));
            EditorLogic.fetch.ship.parts.Add(tank);
            // One dab on the pod, then one on the tank below it; deleting the tank drops its step,
            // so the undo removes the pod's dab.
            Player.Click(Editor.Front(0f, 0.6f));
            Player.Click(Editor.Front(0f, -2.5f));
            Assert.True(Editor.Painted(tank, 0) > 0);
            Object.Destroy(tank.gameObject);
            EditorLogic.fetch.ship.parts.Remove(tank);
            GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartDeleted, tank);
            Player.Frame();
            Player.Key(KeyCode.Z, KeyCode.LeftControl);
            Assert.Equal(painted, Editor.Painted(Editor.Pod, 0));
        }

        [Fact]
        public void ColourPickerHexAppliesOnOkAndIgnoresWrongText()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            Player.ClickControl("colour of");
            // Field 9 is the hex field; eight backspaces empty it, and "zz" is rejected on OK, so
            // the colour stays.
            Player.ClickControl("field 9");
            Player.Type("\b\b\b\b\b\b\b\bzz");
            Player.ClickControl("OK");
            Color before = tool.LayerColor(0);
            Player.ClickControl("colour of");
            Player.ClickControl("field 9");
            Player.Type("\b\b\b\b\b\b\b\b00ff00");
            Player.ClickControl("OK");
            // Hex text sets only red, green and blue, keeping alpha, and the new colour is saved
            // to the craft's palette.
            Assert.Equal(new Color(0f, 1f, 0f, before.a).ToString(), tool.LayerColor(0).ToString());
            Assert.NotEqual(before.ToString(), tool.LayerColor(0).ToString());
            Color[] saved = new Color[4];
            uint craft = EditorLogic.fetch.ship.persistentId;
            Assert.True(PaintCache.TryLoadPalette(PaintCache.CraftFolder(craft), saved));
            Assert.Equal(tool.LayerColor(0).ToString(), saved[0].ToString());
        }

        [Fact]
        public void ColourFieldsWheelAndBarsChangeTheLayerAndCancelOrTheOriginalRestoresIt()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            Color before = tool.LayerColor(1);
            Player.ClickControl("colour of Layer 2");
            Player.ClickControl("field 1");
            // Field 1 is red, and typing into it changes the layer at once, before OK.
            Player.Type("\b\b\b\b0");
            Assert.Equal(0f, tool.LayerColor(1).r);
            // The hex field follows the fields, so retyping its last digit keeps red at 0.
            Player.ClickControl("field 9");
            Player.Type("\b" + ColorUtility.ToHtmlStringRGB(tool.LayerColor(1))[5]);
            Assert.Equal(0f, tool.LayerColor(1).r);
            // Cancel returns the layer to the colour it had when the picker opened.
            Player.ClickControl("Cancel");
            Assert.Equal(before.r, tool.LayerColor(1).r, 4);
            Assert.Equal(before.b, tool.LayerColor(1).b, 4);
            Player.ClickControl("colour of Layer 2");
            // The picker's controls lie at fixed offsets from its "New" label at (200, 68).
            Rect label = GUI.Controls.First(c => c.Key == "New").Value;
            void At(float x, float y) =>
                Player.Click(new Vector2(label.x - 200f + x, Screen.height - (label.y - 68f + y)));
            // This point on the wheel gives a strong red with little green or blue.
            At(180f, 116f);
            Color wheel = tool.LayerColor(1);
            Assert.True(wheel.r > 0.6f && wheel.g < 0.1f && wheel.b < 0.1f);
            Player.ClickControl("field 9");
            Player.Type("\b" + ColorUtility.ToHtmlStringRGB(wheel)[5]);
            // Hex rounds to 1/255, so green is compared to two decimals only.
            Assert.Equal(wheel.g, tool.LayerColor(1).g, 2);
            // The bottom of this bar sets the value to zero, making the colour black.
            At(34f, 200f + 5 * 22f + 10f);
            Assert.Equal(0f, tool.LayerColor(1).r + tool.LayerColor(1).g + tool.LayerColor(1).b, 4);
            // Clicking the original swatch brings back the colour from before the picker opened.
            At(240f, 92f);
            Assert.Equal(before.g, tool.LayerColor(1).g, 3);
            Assert.Equal(before.b, tool.LayerColor(1).b, 3);
        }

        [Fact]
        public void ShapesAndAngleChangeTheFootprint()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            tool.Radius = 0.3f;
            int Dab(PaintOverlay.BrushShape shape, int layer, float x)
            {
                tool.Shape = shape;
                tool.Layer = layer;
                Player.Click(Editor.Front(x, 0f));
                return Editor.Painted(Editor.Pod, layer);
            }
            int dots = Dab(PaintOverlay.BrushShape.Dots, 0, -0.5f);
            int star = Dab(PaintOverlay.BrushShape.Star, 1, -0.5f);
            // The square dab on layer 0 shares its count with the dots, so the dots are
            // subtracted.
            int square = Dab(PaintOverlay.BrushShape.Square, 0, 0.5f) - dots;
            Assert.True(dots > 0 && star > dots * 2 && star < square / 2);
            // The star's top point is painted, the square's corners beyond its points are not.
            int Texel(float x, float y) => (int)((1f - y) * 128f) * 256 + (int)((5f + (x + 1f) * 0.5f) * 256f / 6f);
            Color32[] stars = Editor.Mask(Editor.Pod);
            Assert.True(stars[Texel(-0.5f, 0.18f)].g > 0);
            Assert.Equal(0, stars[Texel(-0.26f, 0.24f)].g + stars[Texel(-0.74f, -0.24f)].g);
            // The bar turned by 90 degrees goes to layer 2, read from blue, and the upright bar to
            // layer 3, read from alpha.
            tool.Angle = 90f;
            int across = Dab(PaintOverlay.BrushShape.Line, 2, 0.5f);
            Color32[] mask = Editor.Mask(Editor.Pod);
            tool.Angle = 0f;
            Dab(PaintOverlay.BrushShape.Line, 3, 0.5f);
            Assert.NotEqual(0, across);
            // The turned bar and the upright one overlap only in the middle.
            int both = 0;
            for (int i = 0; i < mask.Length; i++)
                if (mask[i].b > 0 && Editor.Mask(Editor.Pod)[i].a > 0)
                    both++;
            // Crossing bars share only the middle, less than a third of the turned bar.
            Assert.True(both < across / 3);
        }

        [Fact]
        public void ACopiedPartAdoptsThePaintOfItsSource()
        {
            Editor.Open();
            Editor.PaintMode();
            Editor.Stroke(Editor.Front(-0.5f, 0f), Editor.Front(0.5f, 0f));
            // The game copies the part's objects, the overlay child with its material among them.
            Part copy = KspHost.AddPart("pod", 2, new Vector3(5f, 0f, 0f), new Vector3(2f, 2f, 2f));
            MeshRenderer source = Editor.Pod.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "VesselPainterOverlay");
            GameObject cloned = new GameObject("VesselPainterOverlay");
            cloned.transform.SetParent(copy.GetComponentsInChildren<MeshRenderer>()[0].transform, false);
            cloned.AddComponent<MeshRenderer>().sharedMaterial = source.sharedMaterial;
            // After the copy event and a frame, the copy's layer 0 count must equal the source's.
            GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartCopied, copy);
            Player.Frame();
            Assert.Equal(Editor.Painted(Editor.Pod, 0), Editor.Painted(copy, 0));
        }

        [Fact]
        public void SelectionSkipsPointsFacingAwayAndOutsideThePolygon()
        {
            // A perspective view with z flipped, a 100 by 100 viewport, the camera at the origin
            // and a square in the middle of the screen.
            Matrix4x4 view = Matrix4x4.Perspective(60f, 1f, 0.3f, 100f) * Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
            PaintSelection square = new PaintSelection(view, new Rect(0f, 0f, 100f, 100f), Vector3.zero,
                new System.Collections.Generic.List<Vector2> { new Vector2(40f, 40f), new Vector2(60f, 40f), new Vector2(60f, 60f), new Vector2(40f, 60f) });
            // A point straight ahead whose normal faces the camera counts; the same point facing
            // away does not, and a point 3 units aside falls outside the square.
            Assert.True(square.Contains(new Vector3(0f, 0f, 5f), new Vector3(0f, 0f, -1f)));
            Assert.False(square.Contains(new Vector3(0f, 0f, 5f), new Vector3(0f, 0f, 1f)));
            Assert.False(square.Contains(new Vector3(3f, 0f, 5f), new Vector3(0f, 0f, -1f)));
        }
    }
}
