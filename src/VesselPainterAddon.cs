/*
 * Adds the paint tool component to this object whenever any craft editor scene starts.
 */
using UnityEngine;

namespace VesselPainter
{
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class VesselPainterAddon : MonoBehaviour
    {
        private void Start()
        {
            gameObject.AddComponent<Paint.PaintTool>();
        }
    }
}
