/*
 * Tests picking and painting on the pod, a 2 m box centred at the origin and seen from a camera at
 * z = -10. Its front face lies at z = -1 and its sides at x = ±1.
 */
using HostStandIn;
using UnityEngine;
using VesselPainter.Paint;
using Xunit;

namespace VesselPainter.Tests
{
    public class OverlayTests
    {
        [Fact]
        public void PickerHitsTheNearestTriangleAndMissesBesideTheMesh()
        {
            Editor.Open();
            MeshRenderer renderer = Editor.Pod.GetComponentsInChildren<MeshRenderer>()[0];
            Vector3 point, normal;
            float distance;
            // A ray from z = -10 along +z meets the front face at z = -1, a distance of 9, with
            // the normal facing the camera.
            Assert.True(MeshPicker.TryPick(new Ray(new Vector3(0.2f, 0.3f, -10f), Vector3.forward), renderer, out point, out distance, out normal));
            Assert.Equal(9f, distance, 3);
            Assert.True(point == new Vector3(0.2f, 0.3f, -1f));
            Assert.True(normal == new Vector3(0f, 0f, -1f));
            // At x = 1.5 the ray passes beside the box, whose edge at x = 1 is 0.5 away.
            Assert.False(MeshPicker.TryPick(new Ray(new Vector3(1.5f, 0f, -10f), Vector3.forward), renderer, out point, out distance, out normal));
            Assert.Equal(0.5f, PaintOverlay.DistanceToMesh(renderer, new Vector3(1.5f, 0f, 0f)), 4);
        }

        [Fact]
        public void AStrokeCoversATexelOnceAndHardnessSoftensTheEdge()
        {
            PaintTool tool = Editor.Open();
            Editor.PaintMode();
            // Strength 0.5 caps a texel at about 0.5 × 255 ≈ 127. The drag over the centre and
            // back must not raise it past 130, and zero hardness leaves edge texels under 60.
            tool.Radius = 0.3f;
            tool.Strength = 0.5f;
            tool.Hardness = 0f;
            Vector2 centre = Editor.Front(0f, 0f);
            Player.MouseDown(centre);
            Player.MouseDrag(centre + new Vector2(1f, 0f));
            Player.MouseDrag(centre);
            Player.MouseUp();
            Color32[] mask = Editor.Mask(Editor.Pod);
            byte max = 0, min = 255;
            foreach (Color32 texel in mask)
                if (texel.r > 0)
                {
                    max = System.Math.Max(max, texel.r);
                    min = System.Math.Min(min, texel.r);
                }
            Assert.InRange(max, 120, 130);
            Assert.True(min < 60);
        }
    }
}
