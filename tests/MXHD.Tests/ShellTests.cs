/*
 * Checks the game's shell helpers with plain values: key and button edge detection, the Clamp
 * argument order and round trips through the binary read and write helpers. It then checks two
 * behaviours with the real game: the Sound options scene driven by injected key presses, and the
 * save file kept under a temporary XDG_DATA_HOME. Being in the XDG_DATA_HOME collection stops
 * xUnit from running these tests in parallel with other tests that change that variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GalteZo;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace MXHD.Tests
{
    [Collection("XDG_DATA_HOME")]
    public class ShellTests
    {
        [Fact]
        public void JustPressedMeansPressedNowAndNotBefore()
        {
            // Enter is down only in the current frame, while F is down in both frames, so only
            // Enter counts as just pressed.
            var keys = new KeyboardState2 { current = new KeyboardState(Keys.Enter, Keys.F), previous = new KeyboardState(Keys.F) };
            Assert.True(keys.IsKeyJustPressed(Keys.Enter));
            Assert.False(keys.IsKeyJustPressed(Keys.F));
            Assert.True(keys.IsKeyPressed(Keys.F));
            Assert.False(KeyboardState2.Empty.IsKeyJustPressed(Keys.Enter));

            var pad = new GamePad2();
            pad.Init();
            GamePadState2 state = pad.GetState(PlayerIndex.Two);
            // JustPressed also counts as pressed, while Pressed alone is not a fresh press.
            state.buttons[(int)Buttons2.A] = ButtonState2.JustPressed;
            state.buttons[(int)Buttons2.B] = ButtonState2.Pressed;
            Assert.True(state.IsButtonJustPressed(Buttons2.A) && state.IsButtonPressed(Buttons2.A));
            Assert.False(state.IsButtonJustPressed(Buttons2.B));
            Assert.True(state.IsButtonPressed(Buttons2.B));
            Assert.False(GamePadState2.Empty.IsButtonPressed(Buttons2.A));
        }

        [Fact]
        public void ClampTakesMinValueMax()
        {
            // Arguments are min, value, max: -3 clamps up to 0 and 9 clamps down to 4.
            Assert.Equal(0, TF.Clamp(0, -3, 4));
            Assert.Equal(4, TF.Clamp(0, 9, 4));
            Assert.Equal(0.5f, TF.Clamp(-1f, 0.5f, 1f));
        }

        [Fact]
        public void BinaryHelpersReadWhatTheyWrite()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            Matrix matrix = Matrix.CreateRotationZ(0.3f) * Matrix.CreateTranslation(1, 2, 3);
            // The path is written with its ".X" extension, and ReadStringNoExt returns it without
            // the extension.
            TF.WriteString(writer, "models/other/pilon.X");
            TF.WriteVector3(writer, new Vector3(1, -2, 3));
            TF.WriteColor(writer, new Color(10, 20, 30, 40));
            TF.WriteMatrix(writer, matrix);
            stream.Position = 0;
            var reader = new BinaryReader(stream);
            Assert.Equal("models/other/pilon", TF.ReadStringNoExt(reader));
            Assert.Equal(new Vector3(1, -2, 3), TF.ReadVector3(reader));
            Assert.Equal(new Color(10, 20, 30, 40), TF.ReadColor(reader));
            Assert.Equal(matrix, TF.ReadMatrix(reader));
            // The stream is consumed to its end, so each reader takes exactly the bytes its writer
            // produced.
            Assert.Equal(stream.Length, stream.Position);
        }

        // In Sound options the left arrow turns the interface volume down; A (Space) keeps it, B (Escape) puts it back.
        [Fact]
        public void SoundOptionsKeepTheVolumesConfirmedWithAAndRestoreThemWithB()
        {
            GraphicsThread.RunWithContent((game, content) =>
            {
                // MonoGame's private static list of held keys; adding to it simulates a key held
                // down.
                var keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                foreach (Keys confirm in new[] { Keys.Space, Keys.Escape })
                {
                    GalteZo.GalteZo tf = new GalteZo.GalteZo(new SoundOptions());
                    tf.GamePad2.Init();
                    tf.Initialize(game.GraphicsDevice, new ContentManager2(game.Services) { RootDirectory = content }, new Actions(null, null, null, null, null, null));
                    tf.LoadContent();
                    tf.LoadNextScene();
                    // Each key is held for one update and released for the next, so it registers
                    // as a single fresh press.
                    foreach (Keys key in new[] { Keys.Left, confirm })
                    {
                        keys.Add(key);
                        tf.UpdateControls(1f / 60);
                        keys.Remove(key);
                        tf.UpdateControls(1f / 60);
                    }
                    // The volume starts at 10 and Left lowers it to 9; Space keeps 9, while Escape
                    // restores 10.
                    Assert.Equal(confirm == Keys.Space ? 9 : 10, tf.userChoice.volumeInterface);
                }
            });
        }

        [Fact]
        public void RecordsAndVolumesAreKeptInTheSaveFile()
        {
            // A unique directory makes the save file land in an empty location; the finally block
            // restores the variable and deletes the directory.
            string dataHome = Path.Combine(Path.GetTempPath(), "mxhd-tests-" + Guid.NewGuid());
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            try
            {
                var choice = new UserChoice();
                choice.Load("Player 1");
                choice.BestLap.name.Append("Player 1");
                choice.BestLap.time = 61.5f;
                choice.volumeMusic = 3;
                choice.Save();

                var next = new UserChoice();
                next.Load("Player 1");
                Assert.Equal("Player 1", next.BestLap.name.ToString());
                Assert.Equal(61.5f, next.BestLap.time);
                Assert.Equal(3, next.volumeMusic);
                // BestTotal was never set, so it loads as float.MaxValue, meaning no record yet.
                Assert.Equal(float.MaxValue, next.BestTotal.time);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
                if (Directory.Exists(dataHome)) Directory.Delete(dataHome, true);
            }
        }
    }
}
