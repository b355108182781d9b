// Writes the race tracks <Name>.tra into the folder given, with the game's own DirtBike.WriteToStream (version 40): each track is a closed loop of
// handles, one per side of a polygon; a side is a few segments of the game's profiles (straights, a curve, bumps, whoops, a table-top jump).
// Needs a display for the GraphicsDevice a DirtBike is made with: xvfb-run -a dotnet run --project stubs/TrackWriter -- tracks
using System;
using System.Collections.Generic;
using System.IO;
using GalteZo;
using Microsoft.Xna.Framework;
using Type = GalteZo.DirtBike.ProfileType;

namespace TrackWriter
{
    static class Program
    {
        const int Width = 1500;
        const int Post = 1500;       // the straight after every curve: the start grid stands on the last side's one

        // (profile, length, height, rotation): rotation turns right, in degrees.
        static (Type, int, int, int) S(int length) => (Type.Straight, length, 0, 0);
        static (Type, int, int, int) Bump(int length, int height) => ((Type)1, length, height, 0);
        static (Type, int, int, int) Table(int length, int height) => ((Type)3, length, height, 0);
        static (Type, int, int, int) Double(int length, int height) => ((Type)20, length, height, 0);
        static (Type, int, int, int) Whoops(int length, int height) => ((Type)29, length, height, 0);

        // Name, curve length, then the sides before their curve. The loop closes when the sides at equal angles balance (a regular polygon's are equal in length).
        static readonly (string, int, (Type, int, int, int)[][])[] Tracks =
        {
            ("Oasis", 2500, new[] {
                new[] { S(4000), Whoops(3000, 60), S(2000) },
                new[] { S(1500), Bump(2000, 150), S(1500) },
                new[] { S(1500), Table(3000, 250), S(3000), Bump(1500, 100) },
                new[] { S(1500), Double(2500, 120), S(1000) } }),
            ("Kheops", 3500, new[] {
                new[] { S(4000), Bump(2000, 150), S(3000) },
                new[] { S(1500), Table(3000, 250), S(1500), Whoops(3000, 60) },
                new[] { S(2000), Double(2500, 120), S(4500) } }),
            ("CountrySide", 2000, new[] {
                new[] { S(5000) },
                new[] { Bump(2000, 150), S(3000) },
                new[] { S(1000), Whoops(3000, 60), S(1000) },
                new[] { S(1000), Table(3000, 250), S(1000) },
                new[] { S(5000) },
                new[] { S(1500), Double(2500, 120), S(1000) } }),
            ("Rodeo", 4000, new[] {
                new[] { S(4000), Whoops(3000, 60), S(3000) },
                new[] { S(1500), Table(3000, 250), S(1500), Bump(2000, 150), S(2000) } }),
            ("Saguaro", 2500, new[] {
                new[] { S(6000) },
                new[] { S(1000), Bump(2000, 150), S(3000) },
                new[] { S(1000), Table(3000, 250), S(2000) },
                new[] { S(1500), Whoops(3000, 60), S(1500) },
                new[] { S(1000), Double(2500, 120), S(2500) } }),
        };

        static void Main(string[] args)
        {
            string content = Path.Combine(Path.GetTempPath(), "trackwriter-" + Guid.NewGuid().ToString("N"));
            ContentGenerator.Program.Main(new[] { content });
            using (Game game = new Game())
            {
                ((IGraphicsDeviceManager)new GraphicsDeviceManager(game)).CreateDevice();
                GalteZo.GalteZo tf = new GalteZo.GalteZo();
                tf.Initialize(game.GraphicsDevice, new ContentManager2(game.Services) { RootDirectory = content }, new Actions());
                Directory.CreateDirectory(args[0]);
                foreach (var (name, curve, sides) in Tracks)
                {
                    DirtBike db = new DirtBike(tf, null);
                    Lay(tf, db, curve, sides);
                    using (FileStream file = File.Create(Path.Combine(args[0], name + ".tra")))
                        db.WriteToStream(file);
                    Console.WriteLine("{0}: {1} handles, {2} way points", name, db.handles.Count, db.NumWayPoints);
                }
            }
            Directory.Delete(content, true);
        }

        // Each handle starts where the previous one's segments end (the game's own Build says where), so no spline joins them;
        // the first handle carries the chrono line and the loop is centred on the terrain.
        static void Lay(GalteZo.GalteZo tf, DirtBike db, int curve, (Type, int, int, int)[][] sides)
        {
            Matrix frame = Matrix.Identity;
            foreach ((Type, int, int, int)[] side in sides)
            {
                Handle handle = new Handle(tf, null, db);
                handle.wayPoint.transform = frame;
                List<(Type, int, int, int)> segments = new List<(Type, int, int, int)>(side);
                segments.Add((Type.Straight, curve, 0, 360 / sides.Length));
                segments.Add(S(Post));
                foreach (var (type, length, height, rotation) in segments)
                {
                    DirtBike.Segment segment = new DirtBike.Segment(handle);
                    segment.type = type;
                    segment.length = length;
                    segment.height = height;
                    segment.rotation = rotation;
                    handle.segments.Add(segment);
                }
                handle.Width = Width;
                db.handles.Add(handle);
                db.BuildWayPoints();
                frame = db.wayPoints[db.NumWayPoints - 1].transform;
            }
            if (Vector3.Distance(frame.Translation, db.handles[0].wayPoint.Pos) > 1)
                throw new Exception("The loop does not close: it ends at " + frame.Translation);

            db.handles[0].wayPoint.chronoLine = true;
            db.BuildWayPoints();
            Vector3 min = new Vector3(float.MaxValue), max = new Vector3(float.MinValue);
            foreach (WayPoint wayPoint in db.wayPoints)
            {
                min = Vector3.Min(min, wayPoint.Pos);
                max = Vector3.Max(max, wayPoint.Pos);
            }
            Vector3 shift = new Vector3(db.length / 2 - (min.X + max.X) / 2, db.length / 2 - (min.Y + max.Y) / 2, 0);
            foreach (Handle handle in db.handles)
                handle.wayPoint.transform.Translation += shift;
            db.BuildWayPoints();

            db.strTileTextureName = "textures/detail";
            db.strParticlesTextureName = "textures/particle";
            db.strSkyBoxTextureName = "textures/skyboxes/snow";
            db.strLogoTextureName = "";
        }
    }
}
