/*
 * A menu screen where the player picks music, race or practice, a lap count and a track. On
 * confirm it stores the picks in tf.userChoice and moves on to ChooseBikeTrial; going back leads
 * to Title2. Load builds two button lists that share the same control objects, and the practice
 * list leaves out the laps control. The update thread moves a strip of track captures with a
 * damped spring so the selected capture slides to x 505, and DrawB draws that strip under the same
 * lock. UpdateControls handles confirm and back, waits for voice prompts, and sends locked tracks
 * in trial mode to sign-in or the marketplace.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using System.Diagnostics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;

namespace GalteZo {
    class ChooseTrack : Menu {

        Texture2D background;
        Texture2D veryBack;

        Activity selectedActivity;
        int selectedTrack;
        int selectedNumLaps = 3;
        int selectedMusic;

        Texture2D trackCapture;

        internal List<Button> buttonsRace = new List<Button>();
        internal List<Button> buttonsPractice = new List<Button>();

        /// <summary>
        /// Current x of the first track capture in the scrolling strip. It starts at 505, the
        /// resting place of track 0.
        /// </summary>
        float pos = 505;

        internal static string[] TrackNames = new string[] { "Oasis", "Kheops", "CountrySide", "Rodeo", "Saguaro" };
        internal static string[] MusicNames = new string[] { "NO MUSIC", "Dirty Lifestyle", "Motocrosser" };
        /// <summary>
        /// Id 0 returns null, meaning no music. Other ids build a content path from the name, so 1
        /// gives "sound/music/Dirty Lifestyle". Ids above 2 are outside MusicNames.
        /// </summary>
        internal static string GetMusicFileName(int id) { switch (id) { case 0: return null; }  return "sound/music/" + MusicNames[id]; }

        Choice[] musics;
        Choice[] activities;
        Choice[] numLaps;
        Choice[] tracks;

        Texture2D locked;

        /// <summary>
        /// In trial mode only track 0 is playable; outside trial mode no track is locked.
        /// </summary>
        internal bool TrackIsLocked(int trackId) { return trackId > 0 && TF.GuideIsTrialMode; }

        internal override void Load(int numUpdateThreads) {
            base.Load(numUpdateThreads);
            background = tf.SafeLoad<Texture2D>("Textures/Interface/screen2");
            veryBack = tf.SafeLoad<Texture2D>("Textures/Interface/bike_background");
            trackCapture = tf.SafeLoad<Texture2D>("Textures/Captures/CountrySide");
            locked = tf.SafeLoad<Texture2D>("Textures/Interface/Locked");

            title = new Label(tf, "SELECT TRACK");

            musics = new Choice[] { new Choice(MusicNames[0], 0), new Choice(MusicNames[1], 1), new Choice(MusicNames[2], 2) };
            selectedMusic = tf.userChoice.selectedMusic;
            // Runs only when the game owns the media player. It stops the current song and spins
            // in an empty loop until the player reports Stopped. For any pick but NO MUSIC, it
            // then starts the new song on repeat and spins again until it reports Playing, before
            // setting the volume. Both loops block the calling thread while they wait.
            buttonsRace.Add(new SmallMultiChoice(tf, "MUSIC", musics, value => {
                selectedMusic = value.value;
                if (MediaPlayer.GameHasControl) {
                    if (MediaPlayer.State == MediaState.Playing) {
                        MediaPlayer.Stop();
                    }
                    while (MediaPlayer.State != MediaState.Stopped) {
                    }
                    if (GetMusicFileName(selectedMusic) != null) {
                        MediaPlayer.Play(tf.SafeLoad<Song>(GetMusicFileName(selectedMusic)));
                        MediaPlayer.IsRepeating = true;
                        while (MediaPlayer.State != MediaState.Playing) {
                        }
                        MediaPlayer.Volume = tf.userChoice.VolumeMusic;
                    }
                }
            }, selectedMusic, true));
            // The same control object sits at index 0 of both lists, so the music pick carries
            // over when the activity changes.
            buttonsPractice.Add(buttonsRace[0]);

            activities = new Choice[] { new Choice("Race", 0), new Choice("Practice", 1) };
            
            // Switching the activity swaps which list the menu uses. The practice list holds
            // music, activity and track only, which hides the laps control.
            buttonsRace.Add(new SmallMultiChoice(tf, "ACTIVITY", activities, value => {
                selectedActivity = (Activity)value.value;
                switch (selectedActivity) {
                    case Activity.Race:
                        buttons = buttonsRace;
                        break;
                    case Activity.PRACTICE:
                        buttons = buttonsPractice;
                        break;
                }
            }, 0, true));
            buttonsPractice.Add(buttonsRace[1]);

            // Seven choices, 2 to 8 laps. The choice index is always laps minus 2, which is why
            // the starting index below is selectedNumLaps - 2.
            numLaps = new Choice[7];
            for (int i = 0; i < 7; ++i) {
                numLaps[i] = new Choice((i + 2).ToString(), (i + 2));
            }
            selectedTrack = tf.userChoice.selectedTrack;
            // The lap count starts from the remembered track's default, not the last saved lap
            // count. For track 1 that is 2 laps, giving index 0.
            selectedNumLaps = tf.userChoice.DefaultNumberOfLaps(selectedTrack);
            buttonsRace.Add(new SmallMultiChoice(tf, "LAPS", numLaps, value => {
                selectedNumLaps = value.value;
            }, selectedNumLaps - 2, true));

            tracks = new Choice[] {new Choice(TrackNames[0], 0, tf.SafeLoad<Texture2D>("Textures/Captures/Oasis")),
                                       new Choice(TrackNames[1], 1, tf.SafeLoad<Texture2D>("Textures/Captures/Kheops")),
                                       new Choice(TrackNames[2], 2, tf.SafeLoad<Texture2D>("Textures/Captures/CountrySide")),
                                       new Choice(TrackNames[3], 3, tf.SafeLoad<Texture2D>("Textures/Captures/Rodeo")),
                                       new Choice(TrackNames[4], 4, tf.SafeLoad<Texture2D>("Textures/Captures/Saguaro"))};
            // Changing the track resets the laps to that track's default and moves the laps
            // control to match. The cast relies on buttonsRace[2] being the laps control.
            buttonsRace.Add(new MultiChoice(tf, "", tracks, value => {
                selectedTrack = value.value;
                selectedNumLaps = tf.userChoice.DefaultNumberOfLaps(selectedTrack);
                ((SmallMultiChoice)buttonsRace[2]).Index = selectedNumLaps - 2;
            }, selectedTrack, false));
            // In the practice list the shared track control sits at index 2.
            buttonsPractice.Add(buttonsRace[3]);

            buttons = buttonsRace;

            title.Position = new Vector2(853 - title.Width / 2, 30);
            // Positions are set through the race list. Because the controls are shared objects,
            // the practice list shows them in the same places.
            buttons[0].Position = new Vector2(250 - buttons[0].Width / 2, 370);
            buttons[1].Position = new Vector2(250 - buttons[1].Width / 2, 450);
            buttons[2].Position = new Vector2(250 - buttons[2].Width / 2, 530);
            buttons[3].Position = new Vector2(640 - buttons[3].Width / 2, 610);
            
            // Index 3 of the race list is the track strip, so focus starts on the track choice.
            focus = 3;
            AddMenuSound(new MenuSound(tf.SafeLoad<SoundEffect>("Sound/Voice/Select your track A"), tf.userChoice.VolumeVoice));
        }

        internal override void Unload() {
        }

        internal override void Update(float deltaTime, int threadId) {
            base.Update(deltaTime, threadId);
            if (threadId == 0) {
                // background serves only as the lock object, shared with DrawB so the strip is
                // never drawn while pos is half updated.
                lock (background) {
                    // Places capture selectedTrack at x 505. With captures W pixels wide and track
                    // 2 selected, the target is 505 - 2W.
                    float x_target = 505 - trackCapture.Width * selectedTrack;
                    // Spring pull toward the target minus friction on the velocity, with both
                    // gains read from the tunables.
                    acc = (float)Spring * (x_target - pos) - (float)Friction * vel;
                    float oldVel = vel;
                    vel = vel + acc * deltaTime;
                    // Trapezoidal step: moves by the average of the old and new velocity over
                    // deltaTime.
                    pos = pos + ((vel + oldVel) * deltaTime * 0.5f);
                }
            }
        }

        /// <summary>
        /// Tunables registered under these names with a default of 1, read as floats each update.
        /// </summary>
        Tunable Spring = TunableManager.Add("MenuSpring", 1f, true);
        Tunable Friction = TunableManager.Add("MenuFriction", 1f, true);

        float vel = 0f;
        float acc = 0f;

        internal override void DrawA() {
            tf.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            // Draws the full-screen bike picture at a quarter brightness as the back layer.
            tf.spriteBatch.Draw(veryBack, new Vector2(0, 0), null, new Color(0.25f, 0.25f, 0.25f));
            tf.spriteBatch.End();
        }

        internal override void DrawB() {
            lock (background) {
                for (int i = 0; i < tracks.Length; ++i) {
                    // Captures sit side by side, each one capture width to the right of the last,
                    // at y 169. A padlock is drawn over each locked one.
                    tf.spriteBatch.Draw(((Texture2D)tracks[i].data), new Vector2(pos + i * ((Texture2D)tracks[i].data).Width, 169), null, Color.White);
                    if (TrackIsLocked(i)) {
                        tf.spriteBatch.Draw(locked, new Vector2(pos + i * ((Texture2D)tracks[i].data).Width, 169), null, Color.White);
                    }
                }
            }
            // The interface frame is drawn after the strip, so it covers the strip's edges.
            tf.spriteBatch.Draw(background, new Vector2(0, 0), null, Color.White);

            title.Draw();
            foreach (Button button in buttons) {
                button.Draw();
            }
        }
        internal override bool UpdateControls(float deltaTime) {
            // A marketplace request from an earlier call opens only once the system guide is
            // closed.
            if (showMarketplace && !TF.GuideIsVisible) {
                Guide.ShowMarketplace(tf.GamePad2.DefaultPlayerIndex);
                showMarketplace = false;
                RemoveSignedInEvent();
                return true;
            }
            // After confirm or back, the screen changes only when all queued voice prompts have
            // played. Until then every call returns true and reads no input.
            if (start) {
                if (AllMenuSoundsPlayed) {
                    RemoveSignedInEvent();
                    tf.Recreate(new ChooseBikeTrial());
                }
                return true;
            }
            if (back) {
                if (AllMenuSoundsPlayed) {
                    RemoveSignedInEvent();
                    tf.Recreate(new Title2());
                }
                return true;
            }
            base.UpdateControls(deltaTime);
            // With the window unfocused the state stays Empty, whose button array is null, so no
            // button reports a press.
            GamePadState2 gamePadState = GamePadState2.Empty;
            if (tf.HasFocus) {
                gamePadState = tf.GamePad2.GetState();
            }
            if (gamePadState.IsButtonJustPressed(Buttons2.A) || gamePadState.IsButtonJustPressed(Buttons2.Start)) {
                if (!TrackIsLocked(selectedTrack)) {
                    // An unlocked track queues its spoken name, saves every pick into
                    // tf.userChoice and starts the wait for the prompts.
                    AddMenuSound(new MenuSound(tf.SafeLoad<SoundEffect>("Sound/Voice/" + TrackNames[selectedTrack] + Variation(1)), tf.userChoice.VolumeVoice));
                    tf.userChoice.selectedMusic = selectedMusic;
                    tf.userChoice.selectedTrack = selectedTrack;
                    tf.userChoice.selectedActivity = selectedActivity;
                    tf.userChoice.selectedNumLaps = selectedNumLaps;

                    start = true;
                }
                else
                if (Gamer.SignedInGamers[tf.GamePad2.DefaultPlayerIndex] == null ||
                   !Gamer.SignedInGamers[tf.GamePad2.DefaultPlayerIndex].Privileges.AllowPurchaseContent) {
                    SigneIn();
                }
                else {
                    showMarketplace = true;
                }
            }
            if (gamePadState.IsButtonJustPressed(Buttons2.B) || gamePadState.IsButtonJustPressed(Buttons2.Back)) {
                back = true;
            }
            return true;
        }
    }
}
