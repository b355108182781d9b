// The race tracks: the .tra format read back as written, the shipped tracks load into closed loops whose heightfield has their bumps, and
// the editor's calls on handles and way points.
using System;
using System.IO;
using System.Linq;
using GalteZo;
using Microsoft.Xna.Framework;
using Xunit;

namespace MXHD.Tests
{
    public class TrackTests
    {
        // A GalteZo on a real device with the placeholder content, as a DirtBike needs (run under Xvfb).
        static void WithGalteZo(Action<GalteZo.GalteZo> test)
        {
            // Each test runs inside the graphics helper, which supplies a game with a live
            // GraphicsDevice and the root folder of the placeholder content.
            GraphicsThread.RunWithContent((game, content) =>
            {
                GalteZo.GalteZo tf = new GalteZo.GalteZo();
                // The content manager is rooted at the folder the helper passes in, so assets load
                // from the placeholder content rather than the game's own.
                tf.Initialize(game.GraphicsDevice, new ContentManager2(game.Services) { RootDirectory = content }, new Actions());
                test(tf);
            });
        }

        [Fact]
        public void A_track_written_and_read_back_has_the_same_handles_and_segments()
        {
            WithGalteZo(tf =>
            {
                // An empty track to fill by hand. Nothing is read from disk until it is written
                // out and read back below.
                DirtBike written = new DirtBike(tf, null);
                for (int i = 0; i < 2; i++)
                {
                    Handle handle = new Handle(tf, null, written);
                    // First handle: (1000, 2000, 0) with no rotation. Second handle: turned 2
                    // radians about Z and moved to (4000, 2000, 0). The distinct poses show if
                    // handles come back swapped.
                    handle.wayPoint.transform = Matrix.CreateRotationZ(i * 2) * Matrix.CreateTranslation(1000 + i * 3000, 2000, 0);
                    // Only the second handle carries the chrono line, so the flag must come back
                    // per handle.
                    handle.wayPoint.chronoLine = i == 1;
                    handle.pitch = 3;
                    for (int j = 0; j < 2; j++)
                    {
                        DirtBike.Segment segment = new DirtBike.Segment(handle);
                        // The cast gives the types 0, 20, 1 and 21, one per segment, so any
                        // reordering of segments or handles changes the compared sequence.
                        segment.type = (DirtBike.ProfileType)(j * 20 + i);
                        segment.length = 1000 + j;
                        segment.height = 100 + i;
                        segment.endHeight = -50;
                        segment.rotation = 45 * j;
                        handle.segments.Add(segment);
                    }
                    // Width is set after the segments exist. The read-back check compares the way
                    // point's width and each segment's width.
                    handle.Width = 1200 + i;
                    written.handles.Add(handle);
                }
                string path = Path.GetTempFileName();
                using (FileStream file = File.Create(path))
                    written.WriteToStream(file);
                DirtBike read = new DirtBike(tf, null);
                read.ReadFromStream(File.OpenRead(path));
                File.Delete(path);

                Assert.Equal(2, read.handles.Count);
                for (int i = 0; i < 2; i++)
                {
                    Handle w = written.handles[i], r = read.handles[i];
                    // Setting a handle's transform lifts it by 5 cm, reading included.
                    Assert.Equal(w.wayPoint.transform * Matrix.CreateTranslation(0, 0, 5), r.wayPoint.transform);
                    Assert.Equal((w.wayPoint.width, w.wayPoint.chronoLine, w.pitch), (r.wayPoint.width, r.wayPoint.chronoLine, r.pitch));
                    // Each segment is reduced to a tuple, so type, length, heights, rotation and
                    // width are compared in order in one assertion.
                    Assert.Equal(w.segments.Select(s => (s.type, s.length, s.height, s.endHeight, s.rotation, s.width)),
                        r.segments.Select(s => (s.type, s.length, s.height, s.endHeight, s.rotation, s.width)));
                }
            });
        }

        [Fact]
        public void The_shipped_tracks_load_into_closed_loops_over_bumpy_ground()
        {
            WithGalteZo(tf =>
            {
                foreach (string name in ChooseTrack.TrackNames)
                {
                    DirtBike db = new DirtBike(tf, null);
                    // Tracks are loaded from the tracks folder beside the test binaries, one file
                    // per name in the track list.
                    db.ReadFromStream(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "tracks", name + ".tra")));
                    // The terrain is built before the way points are checked, because their
                    // heights are tested against the heightfield below.
                    db.CreateTerrain();

                    // The way points run 1 m apart from the chrono line around the loop and back to it.
                    Assert.Equal(0, db.ChronoLineWaypointId);
                    for (int i = 0; i < db.NumWayPoints; i++)
                    {
                        // Only X and Y enter the step, so climbing a bump does not lengthen it.
                        // With i + 1 reaching NumWayPoints, the last step closes the loop.
                        Vector2 step = new Vector2(db.GetWayPoint(i + 1).Pos.X - db.GetWayPoint(i).Pos.X, db.GetWayPoint(i + 1).Pos.Y - db.GetWayPoint(i).Pos.Y);
                        Assert.InRange(step.Length(), 1, 101);
                    }
                    // Their heights are the heightfield's: the bumps stand out of the flat ground, which lies at 0.
                    float[] heights = db.wayPoints.Select(w => w.Pos.Z).ToArray();
                    Assert.InRange(heights.Max(), 150, 300);
                    Assert.InRange(heights.Min(), -20, 20);
                }
            });
        }

        [Fact]
        public void An_edit_reaches_each_selected_segment_of_its_type_and_way_points_keep_the_segments_alphas()
        {
            WithGalteZo(tf =>
            {
                DirtBike track = new DirtBike(tf, null);
                for (int i = 0; i < 3; i++)
                {
                    Handle handle = new Handle(tf, null, track);
                    // The handles sit at (1000, 2000), (4000, 5000) and (7000, 2000), because i %
                    // 2 * 3000 alternates between 0 and 3000.
                    handle.wayPoint.transform = Matrix.CreateTranslation(1000 + i * 3000, 2000 + i % 2 * 3000, 0);
                    handle.wayPoint.chronoLine = i == 0;
                    handle.segments.Add(new DirtBike.Segment(handle) { type = DirtBike.ProfileType.Straight, length = 1000, height = 100 });
                    // Only the segment's way point gets a diffuse alpha of 1. The check after
                    // building shows that every generated way point copies it and keeps a height
                    // alpha of 0.
                    handle.segments[0].wayPoint.diffuseAlpha = 1;
                    track.handles.Add(handle);
                }
                track.BuildWayPoints();
                Assert.NotEmpty(track.wayPoints);
                Assert.All(track.wayPoints, w => Assert.Equal((1f, 0f), (w.diffuseAlpha, w.heightAlpha)));

                Handle edited = track.handles[0];
                edited.segments.Add(new DirtBike.Segment(edited) { type = DirtBike.ProfileType.Other, length = 1000, height = 100 });
                // Both segments are selected, so the type argument alone decides which segment the
                // edit reaches.
                edited.segments.ForEach(segment => segment.selected = true);
                edited.SetSelectedSegments(DirtBike.ParameterType.Height, 250, DirtBike.ProfileType.Other);
                // The Straight segment keeps its height of 100. Only the Other segment takes 250.
                Assert.Equal(new[] { 100, 250 }, edited.segments.Select(s => s.height));
            });
        }
    }
}
