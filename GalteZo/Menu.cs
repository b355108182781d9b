/*
 * Shared base for menu scenes: a vertical list of buttons with one focused entry, moved by the
 * left stick or the Up and Down buttons, plus a queue of voice clips that play one after another.
 * On update thread 0, Update calls tf.UpdateControls, updates every button and advances the clip
 * queue. UpdateControls moves the focus and hands input to the focused button. Subclasses fill
 * title and buttons in Load and can wait for AllMenuSoundsPlayed before leaving, as Options does.
 * A separate sign-in path shows the guide's sign-in prompt and registers a SignedIn handler that
 * can set showMarketplace.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace GalteZo
{
    public abstract class Menu : Scene
    {
        /// <summary>
        /// Width of the layout space; subclasses center items on half of it, x 640.
        /// </summary>
        internal const int RenderWindowWidth = 1280;
        internal Label title;

        internal List<Button> buttons = new List<Button>();
        /// <summary>
        /// Index into buttons of the entry that currently has focus.
        /// </summary>
        protected int focus = 0;
        /// <summary>
        /// Left-stick Y from the previous call, kept so that a move fires only when the stick
        /// crosses ±0.5, not on every frame it is held.
        /// </summary>
        protected float previousThumbSticksLeftY = 0;

        internal SoundInstancer changeFocus;

        protected bool start = false;
        protected bool back = false;

        // By Promotion
        protected bool showMarketplace = false;
        /// <summary>
        /// Records whether SignedInGamer_SignedIn is subscribed, so the handler is never added
        /// twice or removed when it is absent.
        /// </summary>
        protected bool eventAdded = false;

        /// <summary>
        /// Sets showMarketplace only when the gamer who signed in is the one at the GamePad2
        /// default player index and that profile may purchase content; any other sign-in leaves it
        /// unchanged.
        /// </summary>
        protected void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            // Determine if the player who signed in is the one I care about.
            if (e.Gamer == SignedInGamer.SignedInGamers[tf.GamePad2.DefaultPlayerIndex] && SignedInGamer.SignedInGamers[tf.GamePad2.DefaultPlayerIndex].Privileges.AllowPurchaseContent)
            {
                showMarketplace = true;
            }
        }

        /// <summary>
        /// Does nothing while the guide is visible. Removing before adding keeps at most one
        /// subscription even when this is called repeatedly; Guide.ShowSignIn(1, true) asks for a
        /// single profile pane and online profiles only.
        /// </summary>
        protected void SigneIn()
        {
            if (!TF.GuideIsVisible)
            {
                // Remove event handler.
                RemoveSignedInEvent();
                // Display sign-in prompt.
                SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
                eventAdded = true;
                Guide.ShowSignIn(1, true);
            }
        }

        protected void RemoveSignedInEvent()
        {
            if (eventAdded)
            {
                // Unregister its event handler.
                SignedInGamer.SignedIn -= new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
                eventAdded = false;
            }
        }

        #region Public Functions

        internal override void Load(int numUpdateThreads)
        {
            changeFocus = tf.GetSoundInstancer(SoundEnum.Menu_ChangeFocus);
        }

        internal override Matrix Projection
        {
            // A 45-degree field of view with near plane 10 and far plane 10000, in place of the
            // 66-degree default in Scene.
            get { return Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45), tf.ViewportSize.X / tf.ViewportSize.Y, 10.0f, 10000.0f); }
        }

        internal override void Initialize()
        {
            camera = new Camera(tf);

            tf.basicEffect.View = Matrix.CreateLookAt(new Vector3(0, -200, 0), Vector3.Zero, Vector3.UnitZ);
            // Transform holds the camera's world matrix, the inverse of a view that looks from (0,
            // -200, 0) toward the origin with Z up.
            camera.Transform = Matrix.Invert(tf.basicEffect.View);
        }

        private List<MenuSound> menuSounds = new List<MenuSound>();
        private static Random autoRand = new Random();

        /// <summary>
        /// Queues a clip. Only a clip that lands in an empty queue starts at once; each later one
        /// is started by UpdateSoundMenus when the clip ahead of it finishes.
        /// </summary>
        internal void AddMenuSound(MenuSound menuSound)
        {
            menuSounds.Add(menuSound);
            if (menuSounds.Count == 1)
                menuSounds[0].Play();
        }

        internal bool AllMenuSoundsPlayed
        {
            // Becomes true only after UpdateSoundMenus has removed every finished clip from the
            // queue.
            get { return menuSounds.Count == 0; }
        }

        /// <summary>
        /// Returns a space and a random letter from the first num of A through H; for example num 3
        /// gives " A", " B" or " C". A draw of 8 or more returns null, and Next(0) always gives 0,
        /// so num 0 yields " A".
        /// </summary>
        internal string Variation(int num)
        {
            switch (autoRand.Next(num))
            {
                case 0: return " A";
                case 1: return " B";
                case 2: return " C";
                case 3: return " D";
                case 4: return " E";
                case 5: return " F";
                case 6: return " G";
                case 7: return " H";
            }
            return null;
        }
        /// <summary>
        /// Updates the sound menus.
        /// </summary>
        /// <param name="deltaTime">The delta time.</param>
        /// <param name="threadId">The thread id.</param>
        internal void UpdateSoundMenus(float deltaTime, int threadId)
        {
            // Only update thread 0 drives the queue, so the head clip is updated once per frame.
            if (threadId == 0 && menuSounds.Count > 0)
            {
                menuSounds[0].Update(deltaTime);
                if (menuSounds[0].Finished)
                {
                    // Removing the finished head makes the next clip the head, and starting it at
                    // once plays the clips back to back.
                    menuSounds.Remove(menuSounds[0]);

                    if (menuSounds.Count > 0)
                        menuSounds[0].Play();
                }
            }
        }

        internal override void Update(float deltaTime, int threadId)
        {
            // Input and button updates run once per frame on thread 0; calls from other threads
            // reach only UpdateSoundMenus, which ignores them.
            if (threadId == 0)
            {
                tf.UpdateControls(deltaTime);

                foreach (Button button in buttons)
                {
                    button.Update(deltaTime);
                }
            }

            UpdateSoundMenus(deltaTime, threadId);
        }

        internal override bool UpdateControls(float deltaTime)
        {
            // With no buttons there is nothing to focus, and false is returned.
            if (buttons.Count > 0)
            {
                // The button list may be changed by another thread, so lock it.
                lock (buttons)
                {
                    focus = TF.Clamp(0, focus, buttons.Count - 1);

                    // The mark is cleared before the move and set again on the final index, so the
                    // previously focused button loses it.
                    buttons[focus].HasFocus = false;
                    GamePadState2 padState = GamePadState2.Empty;

                    if (tf.HasFocus)
                        padState = tf.GamePad2.GetState();

                    // Up moves toward index 0. Example: a previous Y of 0.3 and a current Y of 0.8
                    // decrement focus; on the next frame the previous value is 0.8, so holding the
                    // stick does not repeat the move. The sound plays even when the focus is
                    // already at an end.
                    if ((previousThumbSticksLeftY < 0.5f && padState.ThumbSticks.Left.Y > 0.5f) || padState.IsButtonJustPressed(Buttons2.Up))
                    {
                        focus--;
                        var si = changeFocus.GetInstance();
                        si.Volume = tf.userChoice.VolumeInterface;
                        si.Play();
                    }
                    else if ((previousThumbSticksLeftY > -0.5f && padState.ThumbSticks.Left.Y < -0.5f) || padState.IsButtonJustPressed(Buttons2.Down))
                    {
                        focus++;
                        var si = changeFocus.GetInstance();
                        si.Volume = tf.userChoice.VolumeInterface;
                        si.Play();
                    }
                    // Stored after both checks, so the next call compares against this frame's
                    // value.
                    previousThumbSticksLeftY = padState.ThumbSticks.Left.Y;

                    focus = TF.Clamp(0, focus, buttons.Count - 1);
                    buttons[focus].HasFocus = true;

                    // The result of the focused button's own UpdateControls is passed on
                    // unchanged.
                    return buttons[focus].UpdateControls(deltaTime);
                }
            }
            return false;
        }

        internal override void DrawA()
        {
        }

        internal override void Join()
        {
        }

        #endregion
    }
}
