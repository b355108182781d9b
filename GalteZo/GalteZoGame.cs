/*
 * The framework Game that hosts the GalteZo object tf and runs its frame. The constructor sets up
 * the back buffer, full screen and vsync from tunables. Initialize gives tf callbacks through
 * Actions and, when multithreading is on, creates two UpdateThread workers. Each Draw updates
 * states and keyboard, starts the workers on UpdateN without waiting, draws on the render thread
 * while they run, waits for them, then calls tf.Join. With useMultithreading off, Update calls
 * UpdateA on thread 0 instead. UpdateThread workers share a static list and signal through
 * volatile started and finished flags.
 */
using System;
using System.Collections.Generic;
#region Using Statements

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using System.Threading;

#endregion

namespace GalteZo
{
    public class GalteZoGame : Game
    {
        private const bool tunableManagerEnabled = false;

        private GalteZo tf;
        private GraphicsDeviceManager graphics;
        /// <summary>
        /// When false, Update calls UpdateA directly, and Draw neither dispatches workers nor waits
        /// for them.
        /// </summary>
        internal static bool useMultithreading = true;

        System.Action<object, int, int> updateNAction;
        GameTime gameTime;

        #region Tunables
        Tunable TargetFPS = TunableManager.Add("TargetFPS", 60, 15, 1000, tunableManagerEnabled);
        Tunable BackBufferWidth = TunableManager.Add("BackBufferWidth", 1024, 800, 1680, tunableManagerEnabled); //1024
        Tunable BackBufferHeight = TunableManager.Add("BackBufferHeight", 768, 480, 1050, tunableManagerEnabled); //768
        Tunable FullScreen = TunableManager.Add("FullScreen", 0, 0, 1, tunableManagerEnabled);
        Tunable AdjustFPS = TunableManager.Add("AdjustFPS", 0, 0, 1, tunableManagerEnabled);
        int maxNumUpdateProcessors = 1;
        /// <summary>
        /// Copied once from TargetFPS in the constructor. Draw turns it into TargetElapsedTime on
        /// every frame.
        /// </summary>
        float targetFPS2 = 60;
        float deltaTime = 1.0f / 60.0f;
        #endregion

        internal GalteZoGame(GalteZo tf, int maxNumUpdateProcessors)
        {
            // GamerServicesDispatcher.Update is also called at the start of every Draw.
            this.Components.Add(new Microsoft.Xna.Framework.GamerServices.GamerServicesComponent(this));

            this.tf = tf;
            this.maxNumUpdateProcessors = maxNumUpdateProcessors;
            this.graphics = new GraphicsDeviceManager(this);

            // Dispose casts Content back to ContentManager2 to call Report, so Content must keep
            // this type.
            this.Content = new ContentManager2(this.Services);

            {
                //Must be set before IsFullScreen is set
                graphics.PreferredBackBufferWidth = (int)BackBufferWidth;
                graphics.PreferredBackBufferHeight = (int)BackBufferHeight;

                graphics.IsFullScreen = (FullScreen == 1) ? true : false;

                // Vsync stays on up to 60 FPS. Above that it is switched off so the refresh rate
                // does not cap the frame rate.
                graphics.SynchronizeWithVerticalRetrace = (TargetFPS > 60) ? false : true;
                graphics.PreferMultiSampling = false;
            }

            graphics.DeviceReset += new EventHandler<EventArgs>(GraphicsDevice_DeviceReset);

            targetFPS2 = TargetFPS;
            // With a fixed time step, the framework calls Update at TargetElapsedTime intervals,
            // and Draw recomputes that interval from targetFPS2.
            this.IsFixedTimeStep = true;
        }
        /// <summary>
        /// Picks the first adapter whose description matches the profiling tool's name, and
        /// switches GraphicsAdapter to the reference device. If nothing matches, the device
        /// settings are left unchanged.
        /// </summary>
        void graphics_PreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e)
        {
            //launches NVIDIA PerfHud for debugging
            foreach (GraphicsAdapter adapter in GraphicsAdapter.Adapters)
            {
                if (adapter.Description.Contains("PerfHUD"))
                {
                    //We found the PerfHUD
                    e.GraphicsDeviceInformation.Adapter = adapter;
                    GraphicsAdapter.UseReferenceDevice = true;
                    break;
                }
            }
        }
        /// <summary>
        /// Point texture filtering is applied again through tf after each device reset.
        /// </summary>
        void GraphicsDevice_DeviceReset(object sender, EventArgs e)
        {
            //Contents load after device reset 
            if (tf != null)
                tf.TextureFilterPoint();
        }
        /// <summary>
        /// In multithreaded mode the callback runs on every worker, and the call waits only if
        /// blocking is set. Otherwise it runs inline as thread 0 of 1. The profiler label includes
        /// the blocking flag, so the two kinds of call are timed separately.
        /// </summary>
        internal void ParallelUpdate(System.Action<object, int, int> updateCallBack, object updateCallBackData, bool blocking)
        {
            Profiler.Start(0, "ParallelUpdate" + blocking.ToString(), blocking);
            if (useMultithreading)
                UpdateThread.ParallelUpdate(updateCallBack, updateCallBackData, blocking);
            else
                updateCallBack(updateCallBackData, 0, 1);
            Profiler.Stop(0, "ParallelUpdate" + blocking.ToString());
        }
        internal void WaitForAllThreads()
        {
            UpdateThread.WaitForAllThreads();
        }
        /// <summary>
        /// The worker callback. It ignores data and numThreads and reads the gameTime field that
        /// Draw stores just before it starts the workers.
        /// </summary>
        private void UpdateN(object data, int threadId, int numThreads)
        {
            Profiler.Start(threadId, "Update Total");
            UpdateA(gameTime, threadId);
            Profiler.Stop(threadId, "Update Total");
        }
        bool IsActiveFunc()
        {
            return IsActive;
        }
        protected void Start()
        {
            tf.Scene.Start();
        }
        protected void Back()
        {
            tf.Scene.Back();
        }
        /// <summary>
        /// Controls are set up before tf.Initialize. The Actions bundle gives tf access to EndDraw,
        /// IsActive, Start, Back and Exit on this game.
        /// </summary>
        protected override void Initialize()
        {
            InitControls();

            TunableManager.Load();
            
            updateNAction = UpdateN;

            tf.Initialize(GraphicsDevice, Content, new Actions(this.EndDraw, IsActiveFunc, Start, Back, Exit, null));

            Activated += GameActivated;

            base.Initialize();
            if (useMultithreading)
            {
                // Worker ids 0 and 1 match their positions in the static list, which SingleUpdate
                // indexes by id. The second argument is stored as processorAffinity.
                new UpdateThread(new ThreadParameters(0, 3));
                new UpdateThread(new ThreadParameters(1, 5));
            }
        }
        /// <summary>
        /// tf is disposed first, then the content report is made and the tunables are saved. The
        /// worker threads are aborted last, after base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            tf.Dispose();
            ((ContentManager2)Content).Report();
            TunableManager.Save();
            DisposeControls();
            base.Dispose(disposing);
            UpdateThread.DisposeAll();
        }
        protected void GameActivated(Object sender, EventArgs e)
        {
            tf.ResetCamera(sender, e);
        }
        protected override void Draw(GameTime gameTime)
        {
            GamerServicesDispatcher.Update();

            Profiler.Start(0, "Draw Total");
            Profiler.Start(0, "  UpdateStates and Controls");
            deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // TicksPerSecond / targetFPS2. At 60 this is 10,000,000 / 60 = 166,666 ticks, about
            // 16.67 ms per frame.
            TargetElapsedTime = new TimeSpan((long)(TimeSpan.TicksPerSecond/targetFPS2));
            this.gameTime = gameTime;

            tf.UpdateStates();
            tf.Keyboard2.UpdateFromRenderThread();

            Profiler.Stop(0, "  UpdateStates and Controls");

            if (useMultithreading)
            {
                // Non-blocking, so the workers update while ParallelDraw and Draw below run on
                // this thread.
                UpdateThread.ParallelUpdate(updateNAction, null, false);
            }

            Profiler.Start(0, " ParallelDraw");
            tf.ParallelDraw(gameTime);
            Profiler.Stop(0, " ParallelDraw");

            Profiler.Start(0, "  TFG Draw");
            tf.Draw();
            base.Draw(gameTime);
            Profiler.Stop(0, "  TFG Draw");

            // The draw should make sure it's not reading from something being generated / updated by another thread
            Profiler.Start(0, " WaitForAllThreads");
            if (useMultithreading)
                WaitForAllThreads();
            Profiler.Stop(0, " WaitForAllThreads");
            
            Profiler.Start(0, " Join");
            // tf.Join runs only after the workers have finished, so it sees the completed update.
            tf.Join(gameTime);
            Profiler.Stop(0, " Join");
            Profiler.Stop(0, "Draw Total");

        }
        /// <summary>
        /// Update does work only in single-threaded mode. Otherwise the update is started from
        /// Draw.
        /// </summary>
        protected override void Update(GameTime gameTime)  
        {
            if (!useMultithreading)
                UpdateA(gameTime, 0);
            base.Update(gameTime);
        }
        protected virtual void UpdateA(GameTime gameTime, int threadId)
        {
            tf.Update(gameTime, threadId, IsActive);
        }
        protected void InitControls()
        {
            tf.GamePad2.Init();
        }
        protected void DisposeControls()
        {

        }
        protected override void LoadContent()
        {
            tf.LoadContent();
        }
        protected override void UnloadContent()
        {
            tf.UnloadContent();
        }

        #region updateManyThreads
        /// <summary>
        /// The id passed to the callback as threadId, plus a stored affinity value.
        /// </summary>
        internal struct ThreadParameters
        {
            internal int threadId;
            internal int processorAffinity;
            internal ThreadParameters(int threadId, int processorAffinity)
            {
                this.threadId = threadId;
                this.processorAffinity = processorAffinity;
            }
        }
        /// <summary>
        /// A worker thread driven by flags. Start sets the callback and then the volatile started
        /// flag. The thread spins until it sees started, runs the callback, clears started and sets
        /// finished. Join waits for finished.
        /// </summary>
        internal class UpdateThread
        {
            /// <summary>
            /// A static registry shared by all workers. Each constructor appends to it, and its
            /// count is passed to callbacks as numThreads.
            /// </summary>
            static volatile List<GalteZoGame.UpdateThread> updateThreads = new List<GalteZoGame.UpdateThread>();
            internal static int Count
            {
                get { return updateThreads.Count; }
            }
            Thread thread;
            volatile bool started, finished;
            bool loop;
            ThreadParameters threadParameters;

            internal object updateCallBackData;
            internal System.Action<object, int, int> updateCallBack;

            internal UpdateThread(ThreadParameters threadParameters)
            {
                this.threadParameters = threadParameters;
                updateThreads.Add(this);
            }
            /// <summary>
            /// The first call, when loop is still false, creates and starts the thread; loop is set
            /// before Thread.Start, so the worker reads the right value. Later looped calls reuse
            /// the spinning thread and only replace the callback and data. started is written last,
            /// so the worker finds them already in place.
            /// </summary>
            internal void Start(System.Action<object, int, int> updateCallBack, object updateCallBackData, bool loop)
            {
                this.updateCallBack = updateCallBack;
                this.updateCallBackData = updateCallBackData;
                finished = false;
                if (!this.loop) 
                {
                    thread = new Thread(updateThreadProc);
                    this.loop = loop;
                    thread.Start();
                }
                else
                {
                    this.loop = loop; 
                }
                started = true;
            }
            /// <summary>
            /// Returns at once if the worker was not started. In loop mode it spins until finished
            /// is set; otherwise it joins the thread. started is cleared in both cases.
            /// </summary>
            internal void Join()
            {
                if (started) 
                {
                    if (loop)
                    {
                        while (!finished) { }
                    }
                    else 
                    {
                       thread.Join();
                    }
                }
                started = false;
            }
            internal static void DisposeAll()
            {
                foreach (UpdateThread ut in updateThreads)
                {
                    ut.Dispose();
                }
                updateThreads.Clear();
            }
            /// <summary>
            /// Aborts the thread only if it is running a task or looping, then clears both flags.
            /// </summary>
            private void Dispose()
            {
                if (started || loop) 
                {
                   thread.Abort();
                   started = false;
                   loop = false;
                }
            }
            /// <summary>
            /// Polls started in a busy loop. After each run it clears started before setting
            /// finished, and it exits only when loop is false.
            /// </summary>
            private void updateThreadProc()
            {
                while (true)
                {
                    if (started)
                    {
                        updateCallBack(updateCallBackData, threadParameters.threadId, updateThreads.Count);
                        started = false;
                        finished = true;
                        if (!loop) 
                        {
                            break;
                        }
                    }
                }
            }
            /// <summary>
            /// Waits on the workers one at a time, in list order.
            /// </summary>
            internal static void WaitForAllThreads()
            {
                int n = updateThreads.Count;
                for (int i = 0; i < n; i++)
                {
                    updateThreads[i].Join();
                }
            }
            /// <summary>
            /// Starts every worker in loop mode, so each thread stays alive for the next frame.
            /// </summary>
            internal static void ParallelUpdate(System.Action<object, int, int> updateCallBack, object updateCallBackData, bool blocking)
            {
                int n = updateThreads.Count;
                for (int i = 0; i < n; i++)
                {
                    updateThreads[i].Start(updateCallBack, updateCallBackData, true);
                }
                if (blocking)
                    WaitForAllThreads();
            }
            /// <summary>
            /// updateThreadId indexes the static list directly, so it must be below Count.
            /// </summary>
            internal static void SingleUpdate(int updateThreadId, System.Action<object, int, int> updateCallBack, object updateCallBackData, bool blocking)
            {
                UpdateThread updateThread = updateThreads[updateThreadId];
                updateThread.Start(updateCallBack, updateCallBackData, true);
                if (blocking)
                    updateThread.Join();
            }
        }
        #endregion
    }
}
