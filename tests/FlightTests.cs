/*
 * Checks that paint made in the editor follows a craft into flight. The tests drive the game's
 * scene loads and vessel events in the order the game raises them. Each test paints a fresh craft,
 * builds its pod in flight under a new persistent id and counts the painted texels on the pod's
 * overlay. The other tests cover the scene and file state that decides whether that paint is
 * carried, restored or pruned.
 */
using System.IO;
using HostStandIn;
using UnityEngine;
using VesselPainter.Paint;
using Xunit;

namespace VesselPainter.Tests
{
    public class FlightTests
    {
        /// <summary>
        /// Opens a fresh editor and strokes across the pod's front face from x = -0.5 to 0.5 at y =
        /// 0. It returns the editor ship's persistent id, which the ship file test writes back as
        /// the craft id.
        /// </summary>
        private static uint PaintedCraft()
        {
            Editor.Open();
            Editor.PaintMode();
            Editor.Stroke(Editor.Front(-0.5f, 0f), Editor.Front(0.5f, 0f));
            return EditorLogic.fetch.ship.persistentId;
        }

        // The craft's pod as the game builds it in flight, under a new persistent id.
        private static Part Fly(uint persistentId, bool loaded = false)
        {
            // Built with the same arguments and 2 m size that Editor.AddPod uses for the editor's
            // pod.
            Part pod = KspHost.AddPart("pod", 1, Vector3.zero, new Vector3(2f, 2f, 2f));
            pod.persistentId = persistentId;
            Vessel vessel = new GameObject("vessel").AddComponent<Vessel>();
            vessel.parts.Add(pod);
            // Only the old folder layout test fires onVesselLoaded; the others announce a newly
            // created vessel.
            if (loaded)
                GameEvents.onVesselLoaded.Fire(vessel);
            else
                GameEvents.onVesselCreate.Fire(vessel);
            return pod;
        }

        [Fact]
        public void LaunchFromTheEditorCarriesThePaintAndLeavingFlightDropsIt()
        {
            PaintedCraft();
            KspHost.LoadScene(GameScenes.FLIGHT);
            Part pod = Fly(77);
            // The mask is cached under flight id 77 and the mesh name model, and a palette sits in
            // the same part folder.
            Assert.True(File.Exists(PaintCache.FlightMaskPath(77, "model")));
            Assert.True(File.Exists(PaintCache.PalettePath(PaintCache.FlightPartFolder(77))));
            Assert.True(Editor.Painted(pod, 0) > 0);
            // Requesting the space center and running one frame must remove the pod's overlay, so
            // Mask returns null.
            GameEvents.onGameSceneLoadRequested.Fire(GameScenes.SPACECENTER);
            Player.Frame();
            Assert.Null(Editor.Mask(pod));
        }

        [Fact]
        public void AnotherSceneRequestDropsAPendingLaunch()
        {
            PaintedCraft();
            // The FLIGHT request arms a launch, but LOADING is the scene that follows it. The
            // later FLIGHT load comes with no new request, so the pod built there gets no texels.
            GameEvents.onGameSceneLoadRequested.Fire(GameScenes.FLIGHT);
            KspHost.LoadScene(GameScenes.LOADING);
            KspHost.LoadScene(GameScenes.FLIGHT);
            Assert.Equal(0, Editor.Painted(Fly(76), 0));
        }

        [Fact]
        public void LaunchFromTheSpaceCenterReadsTheCraftIdOfTheShipFile()
        {
            uint craft = PaintedCraft();
            string ship = Path.Combine(Editor.Root, "ship.craft");
            File.WriteAllText(ship, "ship = Test\npersistentId = 0\n");
            // Makes the launch come from the ship file at this path, so its persistentId line
            // decides whether the painted craft is matched.
            FlightDriver.StartupBehaviour = FlightDriver.StartupBehaviours.NEW_FROM_FILE;
            FlightDriver.newShipToLoadPath = ship;
            KspHost.LoadScene(GameScenes.SPACECENTER);
            KspHost.LoadScene(GameScenes.FLIGHT);
            // An id of 0 matches no painted craft, so the pod has no painted texels.
            Assert.Equal(0, Editor.Painted(Fly(78), 0));
            // Writing the editor ship's id into the file makes the next launch carry the paint.
            File.WriteAllText(ship, "ship = Test\npersistentId = " + craft + "\n");
            KspHost.LoadScene(GameScenes.SPACECENTER);
            KspHost.LoadScene(GameScenes.FLIGHT);
            Assert.True(Editor.Painted(Fly(79), 0) > 0);
        }

        [Fact]
        public void ALoadedVesselGetsItsPaintBackAlsoFromTheOldFolderLayout()
        {
            PaintedCraft();
            KspHost.LoadScene(GameScenes.FLIGHT);
            Fly(80);
            // Moving id 80's part folder to a bare folder named 81 under FlightRoot recreates the
            // old layout for the vessel that loads next under id 81.
            Directory.Move(PaintCache.FlightPartFolder(80), Path.Combine(PaintCache.FlightRoot, "81"));
            KspHost.LoadScene(GameScenes.FLIGHT);
            Part pod = Fly(81, true);
            Assert.True(Editor.Painted(pod, 0) > 0);
            // Besides restoring the paint, loading must leave the mask at the current
            // FlightMaskPath for id 81.
            Assert.True(File.Exists(PaintCache.FlightMaskPath(81, "model")));
        }

        [Fact]
        public void AVariantSwitchRefreshesTheSurfaceOfThePartsOverlays()
        {
            PaintedCraft();
            KspHost.LoadScene(GameScenes.FLIGHT);
            Part pod = Fly(82);
            Mesh variant = KspHost.Box(new Vector3(3f, 3f, 3f));
            MeshFilter[] filters = pod.GetComponentsInChildren<MeshFilter>();
            // filters[0] is the pod's own mesh and filters[1] is the overlay's mesh; the variant
            // event must make the overlay share the new mesh instance.
            filters[0].sharedMesh = variant;
            GameEvents.onVariantApplied.Fire(pod, new PartVariant("big"));
            Assert.Same(variant, filters[1].sharedMesh);
        }

        [Fact]
        public void TheSpaceCenterPrunesFlightPaintNoSaveFileUsesOncePerSave()
        {
            Editor.Open();
            // A unique save folder name gives this test a save that has not been pruned yet.
            HighLogic.SaveFolder = "prune" + System.Guid.NewGuid().ToString("N");
            string save = Path.Combine(Editor.Root, "saves", HighLogic.SaveFolder);
            Directory.CreateDirectory(save);
            // The save references only vessel 90, so folder 91 is the one that no save file uses.
            File.WriteAllText(Path.Combine(save, "persistent.sfs"), "VESSEL\n{\n\tpersistentId = 90\n}\n");
            Directory.CreateDirectory(PaintCache.FlightPartFolder(90));
            Directory.CreateDirectory(PaintCache.FlightPartFolder(91));
            KspHost.LoadScene(GameScenes.SPACECENTER);
            Assert.True(Directory.Exists(PaintCache.FlightPartFolder(90)));
            Assert.False(Directory.Exists(PaintCache.FlightPartFolder(91)));
            // The recreated folder 91 survives the second space center load because pruning runs
            // only once per save.
            Directory.CreateDirectory(PaintCache.FlightPartFolder(91));
            KspHost.LoadScene(GameScenes.SPACECENTER);
            Assert.True(Directory.Exists(PaintCache.FlightPartFolder(91)));
        }
    }
}
