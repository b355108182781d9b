/*
 * Two trial-mode menu screens let the player pick a bike and then a biker, each showing a turning
 * 3D model of the current pick against a darkened backdrop. Load builds the choices and a
 * MultiChoice button whose callback records the selected index; Update advances a rotation angle
 * that DrawA applies to the model, and DrawB draws the overlay and controls. UpdateControls works
 * as a small state machine on the flags start, back and showMarketplace: a confirmed pick queues a
 * voice line, and the screen changes only once AllMenuSoundsPlayed is true. The bike screen leads
 * to the biker screen, which builds a RaceScene from the saved activity and track; back from
 * either returns to Title2. While TF.GuideIsTrialMode is true, only the pick already stored in
 * tf.userChoice can be confirmed, and any other pick leads to the marketplace or to sign-in.
 */
#define TRIAL
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using GalteZo.SkinnedModel;

namespace GalteZo
{
    internal class ChooseBikeTrial : Menu
    {
        /// <summary>
        /// Indexed like bikeModelNames; UpdateControls also appends an entry to "Sound/Voice/" to
        /// choose the confirmation clip, so each name must match a voice asset name.
        /// </summary>
        internal static string[] Names = { "Red", "Yellow", "Blue", "Green", "Orange" };

        /// <summary>
        /// One model path per entry of Names; Load builds one Mesh per path, so both arrays must
        /// keep the same length and order.
        /// </summary>
        internal static string[] bikeModelNames = { "Models/BikesAndBikers/B_Red", 
                                                    "Models/BikesAndBikers/B_Yellow",
                                                    "Models/BikesAndBikers/B_Blue", 
                                                    "Models/BikesAndBikers/B_Green",
                                                    "Models/BikesAndBikers/B_Orange"};
        Texture2D background;
        Texture2D veryBack;
        /// <summary>
        /// Index of the bike being shown; it becomes the stored choice in tf.userChoice only when
        /// confirmed in UpdateControls.
        /// </summary>
        int selectedBike;
        /// <summary>
        /// Each Choice carries its Mesh in data, which Load and DrawA cast back to Mesh.
        /// </summary>
        Choice[] bikes;
        Texture2D locked;
        /// <summary>
        /// Angle in radians grown by Update; DrawA turns the model by half of it.
        /// </summary>
        float rotation = 0.0f;
        /// <summary>
        /// Kept within [-1, 1] by UpdateControls; starting at -1 makes the model turn before any
        /// stick input.
        /// </summary>
        float rotationSpeed = -1.0f;
        float deltaTime = 0.0f; //delta time to draw

        /// <summary>
        /// Locked means the shown bike differs from the one saved in tf.userChoice while
        /// TF.GuideIsTrialMode is true; outside trial mode every bike can be confirmed.
        /// </summary>
        internal bool BikeIsLocked(int trackId)
        {
            return selectedBike != tf.userChoice.selectedBike && TF.GuideIsTrialMode;
        }

        internal override Matrix Projection
        {
            get
            {
                float drawAspect = tf.ViewportSize.X / tf.ViewportSize.Y;
                float deltaViewX = 0.35f;
                // Off-centre frustum from -(1 + 0.35)·aspect to (1 - 0.35)·aspect: at 16:9 that is
                // about -2.40 to 1.16, so the view axis lands 0.35 of the half-width right of
                // screen centre and the model sits right of the middle.
                return Matrix.CreatePerspectiveOffCenter(-(1.0f + deltaViewX) * drawAspect, (1.0f - deltaViewX) * drawAspect, -1.0f, 1.0f, 2.0f, 1000.0f);
            }
        }

        internal override void Initialize()
        {
            camera = new Camera(tf);
            // Camera 400 units back along -Y at height 110, looking along +Y with Z up, so a model
            // turning about Z is seen from the side.
            tf.basicEffect.View = Matrix.CreateLookAt(new Vector3(0.0f, -400.0f, 110.0f), new Vector3(0.0f, 0.0f, 110.0f), Vector3.UnitZ);
            // The camera's world transform is the inverse of the view, keeping the Camera in step
            // with the view set on basicEffect.
            camera.Transform = Matrix.Invert(tf.basicEffect.View);
            camera.manualSpeed = 50.0f;
            tf.backgroundColor = new Color(255, 255, 255);
        }

        internal override void Load(int numUpdateThreads)
        {
            base.Load(numUpdateThreads);
            background = tf.SafeLoad<Texture2D>("Textures/Interface/screen2");
            veryBack = tf.SafeLoad<Texture2D>("Textures/Interface/bike_background");
            locked = tf.SafeLoad<Texture2D>("Textures/Interface/Locked");
            title = new Label(tf, "SELECT BIKE");
            // All five meshes are loaded up front, so changing the pick only switches which one is
            // drawn.
            bikes = new Choice[] {  new Choice(Names[0], 0, new Mesh(tf, null, bikeModelNames[0], null)),
                                    new Choice(Names[1], 1, new Mesh(tf, null, bikeModelNames[1], null)),
                                    new Choice(Names[2], 2, new Mesh(tf, null, bikeModelNames[2], null)),
                                    new Choice(Names[3], 3, new Mesh(tf, null, bikeModelNames[3], null)),
                                    new Choice(Names[4], 4, new Mesh(tf, null, bikeModelNames[4], null))
                                 };
            selectedBike = tf.userChoice.selectedBike;
            // The callback only records the index; DrawA sets mesh visibility from it every frame.
            buttons.Add(new MultiChoice(tf, "", bikes, delegate(Choice choice)
            {
                selectedBike = choice.value;
            }, selectedBike, true));
            ((MultiChoice)(buttons[0])).changeValue = tf.GetSoundInstancer(SoundEnum.MultiChoice_ChangeValue_Big);
            foreach (Choice choice in bikes) {
                Mesh bike = (Mesh)choice.data;
                bike.Instantiate();
                bike.SetupLighting();
                bike.SetFlags(Mesh.Flags.Dynamic);
                // Only the saved pick starts visible, so nothing else shows before the first
                // DrawA.
                bike.IsRenderEnabled = (choice.value == selectedBike);
            }
            
            // Title centred on x = 853 and the button on x = 640 by subtracting half of each
            // width.
            title.Position = new Vector2(853.0f - title.Width / 2, 30.0f);
            buttons[0].Position = new Vector2(640 - buttons[0].Width / 2, 610.0f);
            // Queued prompt; start and back both wait for AllMenuSoundsPlayed before leaving this
            // screen.
            AddMenuSound(new MenuSound(tf.SafeLoad<SoundEffect>("Sound/Voice/Select your bike A"), tf.userChoice.VolumeVoice));
        }

        internal override void Unload()
        {
        }
        internal override void Update(float deltaTime, int threadId)
        {
            base.Update(deltaTime, threadId);
            // At the default speed of -1 the angle falls by 1 radian per second.
            rotation += rotationSpeed * deltaTime;
            this.deltaTime = deltaTime; //Use it in DrawA
        }

        internal override void DrawA()
        {
            tf.spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend);
            // Backdrop drawn at a quarter of full brightness in its own sprite batch, before the
            // model.
            tf.spriteBatch.Draw(veryBack, new Vector2(0.0f, 0.0f), null, new Color(0.25f, 0.25f, 0.25f));
            tf.spriteBatch.End();
            // Visibility is reset every frame so exactly one mesh, the one at selectedBike, is
            // drawn after any change made by the MultiChoice.
            foreach (Choice choice in bikes) {
                ((Mesh)choice.data).IsRenderEnabled = false;
            }
            ((Mesh)bikes[selectedBike].data).IsRenderEnabled = true;
            ((Mesh)bikes[selectedBike].data).Transform = Matrix.CreateTranslation(0.0f, 0.0f, 0.0f)
                * Matrix.CreateRotationZ(rotation * 0.5f);
            deltaTime = 0.0f;
        }

        internal override void DrawB()
        {
            // tf.spriteBatch is used here without Begin, and Label.Draw ends and restarts it, so
            // an active batch is expected on entry; the padlock is drawn only for a locked pick.
            if ( BikeIsLocked(selectedBike) ) {
              tf.spriteBatch.Draw(locked, new Vector2( 505, 169 ), null, Color.White );
            }
            tf.spriteBatch.Draw(background, new Vector2(0.0f, 0.0f), null, Color.White);
            title.Draw();
            foreach (Button button in buttons) {
                button.Draw();
            }
        }

        internal override bool UpdateControls(float deltaTime)
        {
            // A marketplace request from a locked pick is carried out only once the Guide is not
            // visible, then cleared so it opens once.
            if (showMarketplace && !TF.GuideIsVisible) {
              Guide.ShowMarketplace(tf.GamePad2.DefaultPlayerIndex);
              showMarketplace = false;
              RemoveSignedInEvent();
            } else if (start) {
                // Until the queued voice clips have played, each call returns without reading
                // input.
                if (AllMenuSoundsPlayed) {
                  RemoveSignedInEvent();
                  tf.Recreate(new ChooseBikerTrial());
                }
            } else if (back) {
                if (AllMenuSoundsPlayed) {
                  RemoveSignedInEvent();
                  tf.Recreate(new Title2());
                }
            } else {
                base.UpdateControls(deltaTime);
                // Without focus the empty state is used, so no button registers and the stick adds
                // nothing.
                GamePadState2 gamePadState = GamePadState2.Empty;
                if (tf.HasFocus) {
                  gamePadState = tf.GamePad2.GetState();
                }
                // Full stick deflection changes speed by 4 per second: at 60 updates per second
                // one frame adds about 0.067, so going from -1 to 1 takes half a second; the clamp
                // then keeps it in [-1, 1].
                rotationSpeed += 4.0f * deltaTime * (gamePadState.ThumbSticks.Right.X);
                rotationSpeed = TF.Clamp(-1.0f, rotationSpeed, 1.0f);
                if (gamePadState.IsButtonJustPressed(Buttons2.A)
                || (gamePadState.IsButtonJustPressed(Buttons2.Start))) {
                  if ( ! BikeIsLocked(selectedBike) ) {
                    // The clip path is "Sound/Voice/" + colour name + Variation(1); the pick is
                    // saved to tf.userChoice before start is set.
                    AddMenuSound(new MenuSound(tf.SafeLoad<SoundEffect>("Sound/Voice/" + Names[selectedBike] + Variation(1)), tf.userChoice.VolumeVoice));
                    tf.userChoice.selectedBike = selectedBike;
                    start = true;
                  } else {
                      // Only iff we are signed in, can we display the market place.
                      if (Gamer.SignedInGamers[tf.GamePad2.DefaultPlayerIndex] != null && Gamer.SignedInGamers[tf.GamePad2.DefaultPlayerIndex].Privileges.AllowPurchaseContent)
                      {
                          showMarketplace = true;
                      }
                      else
                      {
                          // Without a signed-in gamer allowed to buy content, SigneIn is called
                          // instead of the marketplace.
                          SigneIn();
                      }
                  }
                }
                if (gamePadState.IsButtonJustPressed(Buttons2.B)
                 || (gamePadState.IsButtonJustPressed(Buttons2.Back))) {
                  back = true;
                }
            }
            // Always returns true, on every branch.
            return true;
        }

        internal override void Join()
        {
        }
    }
    /// <summary>
    /// Second step of the flow: one shared biker model is retextured for each choice and plays a
    /// standing animation while it turns.
    /// </summary>
    internal class ChooseBikerTrial : Menu
    {
        /// <summary>
        /// One model serves all five bikers; only its replacement texture changes.
        /// </summary>
        internal const string bikerModelName = "Models/BikesAndBikers/C_Orange";

        internal static string[] Names = { "Red", "Yellow", "Blue", "Green", "Orange" };
        /// <summary>
        /// Indexed like Names; the choice callback loads the texture at the new index.
        /// </summary>
        internal static string[] bikerTextureNames = { "Models/C_Red", 
                                                       "Models/C_Yellow",
                                                       "Models/C_Blue", 
                                                       "Models/C_Green",
                                                       "Models/C_Orange_0"};
        Texture2D background;
        Texture2D veryBack;
        int selectedBiker;
        Choice[] bikers;
        Texture2D locked;

        /// <summary>
        /// Created once in Load and drawn every frame; it is never swapped for another mesh.
        /// </summary>
        Mesh biker;
        float rotation = 0.0f;
        float rotationSpeed = -1.0f;
        float deltaTime = 0.0f; //delta time to draw

        /// <summary>
        /// Same rule as the bike screen, comparing selectedBiker with tf.userChoice.selectedBiker.
        /// </summary>
        internal bool BikerIsLocked(int trackId)
        {
          return selectedBiker != tf.userChoice.selectedBiker && TF.GuideIsTrialMode;
        }

        internal override Matrix Projection
        {
            get
            {
                float drawAspect = tf.ViewportSize.X / tf.ViewportSize.Y;
                float deltaViewX = 0.35f;
                return Matrix.CreatePerspectiveOffCenter(-(1.0f + deltaViewX) * drawAspect, (1.0f - deltaViewX) * drawAspect, -1.0f, 1.0f, 2.0f, 1000.0f);
            }
        }

        internal override void Initialize()
        {
            camera = new Camera(tf);
            tf.basicEffect.View = Matrix.CreateLookAt(new Vector3(0.0f, -400.0f, 110.0f), new Vector3(0.0f, 0.0f, 110.0f), Vector3.UnitZ);
            camera.Transform = Matrix.Invert(tf.basicEffect.View);
            camera.manualSpeed = 50.0f;
            tf.backgroundColor = new Color(255, 255, 255);
        }

        internal override void Load(int numUpdateThreads)
        {
            base.Load(numUpdateThreads);
            biker = new Mesh(tf, null, bikerModelName, null);
            biker.Instantiate();
            biker.SetupLighting();
            biker.SetFlags(Mesh.Flags.Dynamic);
            // The "stand" animation is registered at index 0 and started so the model is posed
            // before the first draw.
            biker.AddAnimation("Models/Animations/stand", 0, false);
            biker.StartAnimation(0);
            background = tf.SafeLoad<Texture2D>("Textures/Interface/screen2");
            veryBack = tf.SafeLoad<Texture2D>("Textures/Interface/bike_background");
            locked = tf.SafeLoad<Texture2D>("Textures/Interface/Locked");
            title = new Label(tf, "SELECT BIKER");
            bikers = new Choice[] { new Choice(Names[0], 0),
                                    new Choice(Names[1], 1),
                                    new Choice(Names[2], 2),
                                    new Choice(Names[3], 3),
                                    new Choice(Names[4], 4),
                                 };
            selectedBiker = tf.userChoice.selectedBiker;
            // The saved biker's texture is applied before the MultiChoice is built, so the first
            // frame already matches the pick.
            biker.ReplacementTexture = tf.SafeLoad<Texture2D>(bikerTextureNames[selectedBiker]);
            buttons.Add(new MultiChoice(tf, "", bikers, delegate(Choice choice)
            {
                selectedBiker = choice.value;
                // Each change of choice loads the texture again through SafeLoad.
                biker.ReplacementTexture = tf.SafeLoad<Texture2D>(bikerTextureNames[selectedBiker]);
            }, selectedBiker, true));
            ((MultiChoice)(buttons[0])).changeValue = tf.GetSoundInstancer(SoundEnum.MultiChoice_ChangeValue_Big);

            title.Position = new Vector2(853.0f - title.Width / 2, 30.0f);
            buttons[0].Position = new Vector2(640 - buttons[0].Width / 2, 610.0f);
            AddMenuSound(new MenuSound(tf.SafeLoad<SoundEffect>("Sound/Voice/Make your choice B"), tf.userChoice.VolumeVoice));
        }

        internal override void Unload()
        {
        }
        internal override void Update(float deltaTime, int threadId)
        {
            base.Update(deltaTime, threadId);
            rotation += rotationSpeed * deltaTime;
            this.deltaTime = deltaTime; //Use it in DrawA
        }

        internal override void DrawA()
        {
            tf.spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend);
            tf.spriteBatch.Draw(veryBack, new Vector2(0.0f, 0.0f), null, new Color(0.25f, 0.25f, 0.25f));
            tf.spriteBatch.End();
            // Lowered 90 units along Z; since that is the turning axis, the turn keeps the model
            // centred.
            biker.Transform = Matrix.CreateTranslation(0.0f, 0.0f, -90.0f)
                * Matrix.CreateRotationZ(rotation * 0.5f);
            // Elapsed time goes in whole milliseconds: 0.0167 s gives 16 ms, as the cast drops the
            // fraction.
            biker.UpdateAnimation(new TimeSpan(0, 0, 0, 0, (int)(deltaTime * 1000.0f)), true, true, true, true, true);
            // Clearing the step means a second DrawA before the next Update advances the animation
            // by 0 ms instead of repeating the step.
            deltaTime = 0.0f;
        }

        internal override void DrawB()
        {
            if ( BikerIsLocked(selectedBiker) ) {
              tf.spriteBatch.Draw(locked, new Vector2( 505, 169 ), null, Color.White );
            }
            tf.spriteBatch.Draw(background, new Vector2(0.0f, 0.0f), null, Color.White);
            title.Draw();
            foreach (Button button in buttons) {
                button.Draw();
            }
        }

        internal override bool UpdateControls(float deltaTime)
        {
            if (showMarketplace && !TF.GuideIsVisible) {
              Guide.ShowMarketplace(tf.GamePad2.DefaultPlayerIndex);
              showMarketplace = false;
              RemoveSignedInEvent();
            } else if (back) {
                if (AllMenuSoundsPlayed) {
                  RemoveSignedInEvent();
                  tf.Recreate(new Title2());
                }
            } else {
                if (start) {
                    if (AllMenuSoundsPlayed) {
                      RemoveSignedInEvent();
                      // The saved activity picks the RaceScene arguments, and the track name comes
                      // from ChooseTrack.TrackNames at the saved track index; for any other
                      // activity no case matches and no scene is created.
                      Activity activity = tf.userChoice.selectedActivity;
                        switch (activity)
                        {
                            case Activity.Race:
                            case Activity.PRACTICE:
                                // The bike count comes from the tunable "numBikesPerPhysicsScene",
                                // read as a float and cast to int.
                                tf.Recreate(new RaceScene(ChooseTrack.TrackNames[tf.userChoice.selectedTrack], null, 1, (int)(float)TunableManager.Get("numBikesPerPhysicsScene"), 4, Bike.ControlType.Player));
                                break;
                            case Activity.SaveTrainingSet:
                                tf.Recreate(new RaceScene(ChooseTrack.TrackNames[tf.userChoice.selectedTrack], null, 1, 1, 1, Bike.ControlType.Player));
                                break;
                            // Both bot activities pass the same counts 10 and 30 and differ only
                            // in control type.
                            case Activity.GenerateAiFromTrainingSet:
                                tf.Recreate(new RaceScene(ChooseTrack.TrackNames[tf.userChoice.selectedTrack], null, 1, 10, 30, Bike.ControlType.Bot_GenerateEvoFromTrainingSet));
                                break;
                            case Activity.OptimizeAI:
                                tf.Recreate(new RaceScene(ChooseTrack.TrackNames[tf.userChoice.selectedTrack], null, 1, 10, 30, Bike.ControlType.Bot_UseEvo));
                                break;
                        }
                    }
                }
                else
                {
                    base.UpdateControls(deltaTime);
                    GamePadState2 gamePadState = GamePadState2.Empty;
                    if (tf.HasFocus) {
                      gamePadState = tf.GamePad2.GetState();
                    }
                    // Same stick handling as the bike screen: at most 4 per second of change,
                    // clamped to [-1, 1].
                    rotationSpeed += 4.0f * deltaTime * (gamePadState.ThumbSticks.Right.X);
                    rotationSpeed = TF.Clamp(-1.0f, rotationSpeed, 1.0f);
                    if (gamePadState.IsButtonJustPressed(Buttons2.A)
                     || (gamePadState.IsButtonJustPressed(Buttons2.Start))) {
                      if ( ! BikerIsLocked(selectedBiker) ) {
                        AddMenuSound(new MenuSound(tf.SafeLoad<SoundEffect>("Sound/Voice/" + Names[selectedBiker] + Variation(1)), tf.userChoice.VolumeVoice));
                        tf.userChoice.selectedBiker = selectedBiker;
                        start = true;
                      } else {
                          // Only iff we are signed in, can we display the market place.
                          if (Gamer.SignedInGamers[tf.GamePad2.DefaultPlayerIndex] != null && Gamer.SignedInGamers[tf.GamePad2.DefaultPlayerIndex].Privileges.AllowPurchaseContent)
                          {
                              showMarketplace = true;
                          }
                          else
                          {
                              SigneIn();
                          }
                      }
                    }
                    if ( gamePadState.IsButtonJustPressed( Buttons2.B )
                      || gamePadState.IsButtonJustPressed( Buttons2.Back ) )  {
                      back = true;
                    }
                }
            }
            return true;
        }

        internal override void Join()
        {
        }
    }

}
