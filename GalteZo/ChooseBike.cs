/*
 * Runs a bike and biker selection screen with a turning 3D preview. Load builds the preview meshes
 * and two choice buttons whose callbacks write selectedBiker and selectedBike. Update advances
 * rotation and records the frame time, DrawA places the chosen bike and biker and advances the
 * biker animation, and DrawB draws the 2D overlay. UpdateControls turns the right stick into spin
 * speed and stores the choices on confirm. Once queued menu voices have played, it replaces the
 * scene according to the selected activity.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using GalteZo.SkinnedModel;

namespace GalteZo
{
    class ChooseBike : Menu
    {
        internal const string bikerModelName = "Models/BikesAndBikers/C_Orange";
        internal const string botModelName = "Models/BikesAndBikers/C_Orange_Bot";

        Texture2D background;
        Texture2D veryBack;

        int selectedBike;
        int selectedBiker;
        Choice[] bikes;
        Choice[] bikers;
        /// <summary>
        /// Names, bikeModelNames and bikerTextureNames are parallel arrays indexed by the same
        /// choice value 0 to 4, and Names also forms the voice clip path on confirm.
        /// </summary>
        internal static string[] Names = new string[] { "Red", "Yellow", "Blue", "Green", "Orange" };
        internal static string[] bikeModelNames = new string[] { "Models/BikesAndBikers/B_Red", "Models/BikesAndBikers/B_Yellow", "Models/BikesAndBikers/B_Blue", "Models/BikesAndBikers/B_Green", "Models/BikesAndBikers/B_Orange" };
        internal static string[] bikerTextureNames = new string[] { "Models/C_Red", "Models/C_Yellow", "Models/C_Blue", "Models/C_Green", "Models/C_Orange_0" };

        Mesh biker;

        float rotation;
        /// <summary>
        /// Spin rate of the preview per second; UpdateControls keeps it within -1 to 1, and Update
        /// adds it times the frame time to rotation.
        /// </summary>
        float rotationSpeed = -1;
        /// <summary>
        /// Holds the time of the last Update; DrawA feeds it to the biker animation once and then
        /// zeroes it, so a second draw without an Update does not advance the animation again.
        /// </summary>
        float deltaTime;

        internal override Matrix Projection
        {
            get
            {
                // Off-centre frustum: the left edge is -1.35 ratio and the right edge 0.65 ratio,
                // which puts the world origin 35% of the half-width right of screen centre. With
                // ratio 1.78 the window spans -2.40 to 1.16 at near distance 2.
                float ratio = tf.ViewportSize.X / tf.ViewportSize.Y;
                float deltaViewX = 0.35f;
                return Matrix.CreatePerspectiveOffCenter(-(1 + deltaViewX) * ratio, (1 - deltaViewX) * ratio, -1, 1, 2, 1000);
            }
        }

        internal override void Initialize()
        {
            camera = new Camera(tf);
            // The camera sits 400 units along -Y at height 110, looking toward +Y with Z up; its
            // transform is set to the inverse view so the Camera object agrees with the effect's
            // view.
            tf.basicEffect.View =
                Matrix.CreateLookAt(new Vector3(0, -400, 110), new Vector3(0, 0, 110), Vector3.UnitZ);
            camera.Transform = Matrix.Invert(tf.basicEffect.View);
            camera.manualSpeed = 50;
            tf.backgroundColor = new Color(255, 255, 255);
        }

        internal override void Load(int numUpdateThreads)
        {
            base.Load(numUpdateThreads);

            biker = new Mesh(tf, null, bikerModelName, null);
            biker.Instantiate();
            biker.SetupLighting();
            biker.SetFlags(Mesh.Flags.Dynamic);
            biker.AddAnimation("Models/Animations/stand", 0, false);
            biker.StartAnimation(0);

            background = tf.SafeLoad<Texture2D>("Textures/Interface/screen2");
            veryBack = tf.SafeLoad<Texture2D>("Textures/Interface/bike_background");

            title = new Label(tf, "SELECT BIKE");

            // Each bike Choice carries its own Mesh as data and a value equal to its index in
            // bikes, which DrawA relies on when it indexes bikes[selectedBike].
            bikes = new Choice[]{
                new Choice(Names[0], 0, new Mesh(tf, null, bikeModelNames[0], null)),
                new Choice(Names[1], 1, new Mesh(tf, null, bikeModelNames[1], null)),
                new Choice(Names[2], 2, new Mesh(tf, null, bikeModelNames[2], null)),
                new Choice(Names[3], 3, new Mesh(tf, null, bikeModelNames[3], null)),
                new Choice(Names[4], 4, new Mesh(tf, null, bikeModelNames[4], null))
            };

            bikers = new Choice[]{
                new Choice(Names[0], 0),
                new Choice(Names[1], 1),
                new Choice(Names[2], 2),
                new Choice(Names[3], 3),
                new Choice(Names[4], 4)
            };

            // Start from the stored choices and apply the biker texture now, so the preview
            // matches before any button changes it.
            selectedBiker = tf.userChoice.selectedBiker;
            biker.ReplacementTexture = tf.SafeLoad<Texture2D>(bikerTextureNames[selectedBiker]);
            // buttons[0] is the biker selector and buttons[1] the bike selector; the casts,
            // positions and focus value below depend on this order.
            buttons.Add(new SmallMultiChoice(tf, "Biker", bikers,
                (Choice choice) =>
                {
                    selectedBiker = choice.value;
                    biker.ReplacementTexture = tf.SafeLoad<Texture2D>(bikerTextureNames[selectedBiker]);
                },
                selectedBiker, true));
            ((MultiChoice)buttons[0]).changeValue = tf.GetSoundInstancer(SoundEnum.MultiChoice_ChangeValue_Big);

            selectedBike = tf.userChoice.selectedBike;
            buttons.Add(new MultiChoice(tf, "", bikes,
                (Choice choice) =>
                {
                    selectedBike = choice.value;
                },
                selectedBike, true));
            ((MultiChoice)buttons[1]).changeValue = tf.GetSoundInstancer(SoundEnum.MultiChoice_ChangeValue_Big);

            foreach (Choice choice in bikes)
            {
                Mesh meshData = ((Mesh)choice.data);
                meshData.Instantiate();
                meshData.SetupLighting();
                meshData.SetFlags(Mesh.Flags.Dynamic);
                meshData.IsRenderEnabled = (choice.value == selectedBike);
            }

            title.Position = new Vector2(853 - title.Width / 2, 30);
            buttons[0].Position = new Vector2(250 - buttons[0].Width / 2, 470);
            buttons[1].Position = new Vector2(640 - buttons[1].Width / 2, 610);

            focus = 1;

            AddMenuSound(new MenuSound(tf.SafeLoad<Microsoft.Xna.Framework.Audio.SoundEffect>("Sound/Voice/Select your bike A"), tf.userChoice.VolumeVoice));
        }

        internal override void Unload()
        {
        }

        internal override void Update(float deltaTime, int threadId)
        {
            base.Update(deltaTime, threadId);

            rotation += rotationSpeed * deltaTime;
            this.deltaTime = deltaTime;
        }

        internal override void DrawA()
        {
            tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            tf.spriteBatch.Draw(veryBack, new Vector2(0, 0), null, new Color(0.25f, 0.25f, 0.25f));
            tf.spriteBatch.End();

            // Visibility is reset on every draw, with all bikes hidden and then only the selected
            // one shown, so a new selection takes effect without the callback touching any mesh.
            foreach (Choice choice in bikes)
            {
                ((Mesh)choice.data).IsRenderEnabled = false;
            }
            ((Mesh)bikes[selectedBike].data).IsRenderEnabled = true;
            ((Mesh)bikes[selectedBike].data).Transform = Matrix.CreateTranslation(-30, 0, 0) * Matrix.CreateRotationZ(rotation * 0.5f);
            // Translation comes before rotation, so the bike at x -30 and the biker at x 30
            // (lowered 90) both turn about the world Z axis and spin together as a pair, at half
            // the rotation value.
            biker.Transform = Matrix.CreateTranslation(30, 0, -90) * Matrix.CreateRotationZ(rotation * 0.5f);
            // Milliseconds are truncated, so a frame time of 0.0167 s becomes 16 ms.
            biker.UpdateAnimation(new TimeSpan(0, 0, 0, 0, (int)(deltaTime * 1000)), true, true, true, true, true);
            deltaTime = 0;
        }

        internal override void DrawB()
        {
            tf.spriteBatch.Draw(background, new Vector2(0, 0), null, Color.White);
            title.Draw();
            foreach (Button button in buttons)
            {
                button.Draw();
            }
        }

        internal override bool UpdateControls(float deltaTime)
        {
            // After confirm or cancel, the scene change waits for AllMenuSoundsPlayed. While it
            // waits the else branch is skipped, so input and spin speed are ignored.
            if (start)
            {
                if (AllMenuSoundsPlayed)
                    switch (tf.userChoice.selectedActivity)
                    {
                        case Activity.Race:
                        case Activity.PRACTICE:
                            // The tunable is read, cast to float and then truncated to int.
                            // Activities without a case leave the scene unchanged.
                            tf.Recreate(new RaceScene(ChooseTrack.TrackNames[tf.userChoice.selectedTrack], null, 1, (int)(float)TunableManager.Get("numBikesPerPhysicsScene"), 4, Bike.ControlType.Player));
                            break;
                        case Activity.SaveTrainingSet:
                            tf.Recreate(new RaceScene(ChooseTrack.TrackNames[tf.userChoice.selectedTrack], null, 1, 1, 1, Bike.ControlType.Player));
                            break;
                        case Activity.GenerateAiFromTrainingSet:
                            tf.Recreate(new RaceScene(ChooseTrack.TrackNames[tf.userChoice.selectedTrack], null, 1, 10, 30, Bike.ControlType.Bot_GenerateEvoFromTrainingSet));
                            break;
                        case Activity.OptimizeAI:
                            tf.Recreate(new RaceScene(ChooseTrack.TrackNames[tf.userChoice.selectedTrack], null, 1, 10, 30, Bike.ControlType.Bot_UseEvo));
                            break;
                    }
            }
            else if (back)
            {
                if (AllMenuSoundsPlayed)
                    tf.Recreate(new Title2());
            }
            else
            {
                base.UpdateControls(deltaTime);

                // Without window focus the empty state is used, so the stick adds nothing and no
                // button counts as just pressed.
                GamePadState2 gamePadState = GamePadState2.Empty;
                if (tf.HasFocus)
                    gamePadState = tf.GamePad2.GetState();
                // Holding the stick fully right for 0.25 s adds 1, taking a speed of -1 to 0; the
                // clamp then caps the result at -1 to 1.
                rotationSpeed += 4 * deltaTime * gamePadState.ThumbSticks.Right.X;
                rotationSpeed = TF.Clamp(-1, rotationSpeed, 1);

                if (gamePadState.IsButtonJustPressed(Buttons2.A) || gamePadState.IsButtonJustPressed(Buttons2.Start))
                {
                    // The voice clip path is the colour name plus the suffix Variation returns.
                    // Both choices are stored in userChoice before start is set, so they persist
                    // once this menu is replaced.
                    AddMenuSound(new MenuSound(tf.SafeLoad<Microsoft.Xna.Framework.Audio.SoundEffect>("Sound/Voice/" + Names[selectedBike] + Variation(1)), tf.userChoice.VolumeVoice));
                    tf.userChoice.selectedBike = selectedBike;
                    tf.userChoice.selectedBiker = selectedBiker;
                    start = true;
                }

                if (gamePadState.IsButtonJustPressed(Buttons2.B) || gamePadState.IsButtonJustPressed(Buttons2.Back))
                {
                    back = true;
                }
            }

            return true;
        }

        internal override void Join()
        {
        }
    }
}
