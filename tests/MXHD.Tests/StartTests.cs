// The start of the game through its real classes, as Program runs it: Warning, Publisher, Title1 (which waits for Start) and Title2,
// with Start pressed on the keyboard; leaving the game writes the save file (run under Xvfb).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GalteZo;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace MXHD.Tests
{
    [Collection("XDG_DATA_HOME")]
    public class StartTests
    {
        [Fact]
        public void Start_leads_from_the_warning_to_title2_and_leaving_saves()
        {
            // Fresh directories: the generated content, and beside it the data home for the save
            // file.
            string content = Path.Combine(Path.GetTempPath(), "mxhd-start-" + Guid.NewGuid().ToString("N")), dataHome = content + "-data";
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The content is generated before the variable is set.
            ContentGenerator.Program.Main(new[] { content });
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            try
            {
                GraphicsThread.Run(() =>
                {
                    // Set before the game is built, so every frame runs on this thread.
                    GalteZoGame.useMultithreading = false;
                    GalteZo.GalteZo tf = new GalteZo.GalteZo(new Warning());
                    var scenes = new List<Type>();
                    using (GalteZoGame game = new GalteZoGame(tf, 2))
                    {
                        game.Content.RootDirectory = content;
                        // The keys held down, as MonoGame's keyboard reads them (the window's key events fill this list).
                        var keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                        // At most 1000 frames, stopping once Title2 is up.
                        for (int frame = 0; frame < 1000 && !(tf.Scene is Title2); frame++)
                        {
                            // Enter is held on even frames and released on odd ones, so every
                            // other frame brings a new press.
                            if (frame % 2 == 0) keys.Add(Keys.Enter); else keys.Remove(Keys.Enter);
                            game.RunOneFrame();
                            // A scene is recorded only when it changes, so the list holds each
                            // scene once, in order.
                            if (scenes.Count == 0 || scenes[scenes.Count - 1] != tf.Scene.GetType())
                                scenes.Add(tf.Scene.GetType());
                        }
                        // Enter must not stay in the shared key list for other tests.
                        keys.Remove(Keys.Enter);
                    }
                    Assert.Equal(new[] { typeof(Warning), typeof(Publisher), typeof(Title1), typeof(Title2) }, scenes);
                    // The save file is written on leaving, when the using block disposes the game.
                    Assert.True(File.Exists(Path.Combine(dataHome, "SavedGames", "MXHD", "mxhd.sav")));
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
                Directory.Delete(content, true);
                if (Directory.Exists(dataHome)) Directory.Delete(dataHome, true);
            }
        }
    }
}
