/*
 * Adds one slider to the game's custom settings under its own section, for every game mode and
 * without presets. It also exposes a static accessor, so callers can read the value without
 * holding a game or parameters reference.
 */
using UnityEngine;

namespace VesselPainter
{
    // Per-save game parameter for how many crafts keep their paint, read through
    // MaxCachedCrafts; the fallback default covers the case where no game or no
    // parameter is available.
    public class VesselPainterSettings : GameParameters.CustomParameterNode
    {
        public const int DefaultMaxCachedCrafts = 100;

        public override string Title { get { return "Paint Settings"; } }
        public override string DisplaySection { get { return "VesselPainter"; } }
        public override string Section { get { return "VesselPainter"; } }
        public override int SectionOrder { get { return 0; } }

        public override GameParameters.GameMode GameMode
        {
            get { return GameParameters.GameMode.ANY; }
        }

        public override bool HasPresets { get { return false; } }

        public static int MaxCachedCrafts
        {
            get
            {
                // With no game loaded there are no per-save parameters, so the default of 100 is
                // returned.
                if (HighLogic.CurrentGame == null)
                    return DefaultMaxCachedCrafts;
                VesselPainterSettings settings =
                    HighLogic.CurrentGame.Parameters.CustomParams<VesselPainterSettings>();
                // The floor of 1 means a stored 0 or negative value reads as 1. Values between 1
                // and 500 pass through unchanged; the slider itself only offers 10 to 500.
                return settings == null ? DefaultMaxCachedCrafts : Mathf.Max(1, settings.maxCachedCrafts);
            }
        }

        /// <summary>
        /// The slider moves in steps of 10 and shows the value as a whole number.
        /// </summary>
        [GameParameters.CustomIntParameterUI("Max cached crafts",
            toolTip = "How many crafts keep their paint. " +
                      "The least recently used craft is removed first.",
            minValue = 10, maxValue = 500, stepSize = 10, displayFormat = "N0")]
        public int maxCachedCrafts = DefaultMaxCachedCrafts;
    }
}
