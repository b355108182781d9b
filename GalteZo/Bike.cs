/*
 * Runs one racer: a bike and rider built from two skinned meshes whose bodies are tied together by
 * Ode joints, plus its streamed engine sound, its control source (gamepad, replayed training
 * samples or a neural network) and its race bookkeeping of waypoints, laps, tricks, crashes and AI
 * fitness. The constructor builds models, bodies and joints in baseBike. For the first bike in
 * tf.bikes it then does the mode-specific setup: voice clips, AI weights, a training-set file to
 * write, or one to read through ProcessFile. Each frame UpdateControls fills the shared Sample
 * current, and Update reads it to run the Stopped, Controlled or Crashed logic, apply forces and
 * joint targets, and advance lap clocks and waypoint checks. SetState switches joint groups and
 * collision flags on each state change; when leaving Crashed or None it re-levels the bike through
 * the Transform setter, which Init and Respawn also use to place the bike on the terrain and reset
 * its joints.
 */
namespace GalteZo
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Audio;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using SkinnedModel;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Ode;
    using Ode.Joints;
    using System.Text;

    public class Bike
    {
        /// <summary>
        /// Passed as the final argument of each TunableManager.Add call in this class, so every
        /// tunable below is registered the same way.
        /// </summary>
        private const bool tunableManagerEnabled = true;

        /// <summary>
        /// Seconds of air-trick time allowed before a crash. timeBeforeCrash is refilled from it
        /// while no air trick runs and drains by Traction × deltaTime during one, so at heightDrag
        /// 1 (Traction 0) it does not drain at all. testCrash crashes the bike once it goes below
        /// zero.
        /// </summary>
        private Tunable TIMEBEFORECRASH = TunableManager.Add("TIMEBEFORECRASH", 1f, tunableManagerEnabled);

        /// <summary>
        /// Seconds a Controlled bike may go without passing a waypoint in bounds.
        /// JustPassedWayPoint and the Transform setter refill timeBeforeForceRespawn to this value,
        /// and Update calls ForceRespawn when it runs out, which respawns bots only.
        /// </summary>
        internal const float TIMEBEFOREFORCERESPAWN = 10;

        private const float dE = .005f;

        /// <summary>
        /// Seconds since the finish, advanced in Update only after raceIsFinished is set;
        /// DisplayRaceResults turns true once it reaches 5.
        /// </summary>
        private float raceIsFinishedTime = 0;
        /// <summary>
        /// Set by the first Finish event in NewEvent. Afterwards laps, tricks, crashes and
        /// totalTime stop changing, and the HUD shows the final lap count.
        /// </summary>
        internal bool raceIsFinished;
        /// <summary>
        /// Rank taken from ps.rc.GetRank at the finish. It counts from 1 and is used, minus one, as
        /// an index into youPlaced and rankTexture.
        /// </summary>
        internal int finalRank;
        internal int currentRank;
        /// <summary>
        /// Air-trick countdown described at TIMEBEFORECRASH; testCrash turns a negative value into
        /// a crash.
        /// </summary>
        internal float timeBeforeCrash;
        internal float timeBeforeForceRespawn = TIMEBEFOREFORCERESPAWN;
        /// <summary>
        /// Trick and crash counts change only through NumTricks and NumCrashes, which ignore
        /// changes once the race is finished and refresh the history text.
        /// </summary>
        private int numTricks;
        private int numCrashes;
        /// <summary>
        /// Race time accumulated by UpdateGateTimes only while ps.rc.Go is true and the race is not
        /// finished; compared with the stored best total at the finish.
        /// </summary>
        private float totalTime;

        /// <summary>
        /// Value of current.doTrick in the previous UpdateTricks call, so a trick animation starts
        /// only on the frame the trick button state changes.
        /// </summary>
        private bool previousDoTrick;
        /// <summary>
        /// Set when a trick starts and cleared once the man's animation reports it finished, so
        /// each trick adds one to NumTricks.
        /// </summary>
        private bool countTricks;
        /// <summary>
        /// Sub AI chosen by UpdateType whose weights are loaded into neuralNet. Its running fitness
        /// and lap time are updated by UpdateFitnessA and NewEvent.
        /// </summary>
        private SubAI currentSubAI;
        /// <summary>
        /// Reward total of the current run, built up by NewEvent through GetReward and reset to 0
        /// by NewFitness.
        /// </summary>
        private float fitness;
        /// <summary>
        /// Index of the next entry of tf.samples to replay in Bot_ReplayTrainingSet mode; wraps to
        /// 0 after the last sample.
        /// </summary>
        private int currentSampleId;
        private NeuralNet neuralNet;
        /// <summary>
        /// Training-set file opened by the constructor for the replay and generation modes.
        /// ProcessFile reads it one record per call and closes it when reading fails.
        /// </summary>
        private Stream input;
        private BinaryReader br;
        /// <summary>
        /// Track that the samples currently being read belong to, set by each header record in
        /// ProcessFile.
        /// </summary>
        private DirtBike dirtBike;
        private string aIName;
        private int id;
        /// <summary>
        /// Voice clips are loaded only when the first bike is a Player, so these stay null for
        /// other bikes and in bot-only sessions.
        /// </summary>
        private SoundEffectInstance[] manSounds;
        private SoundEffect congratulation;
        private SoundEffect[] finalLaps;
        private SoundEffect[,] youPlaced;
        private AudioEmitter manEmitter;
        internal ControlType controlType;
        /// <summary>
        /// Training-set output, opened in append mode by SaveTrainingSet and closed by Destroy.
        /// </summary>
        private Stream output;
        private BinaryWriter bw;
        /// <summary>
        /// Scratch input vector of AIParams.numInputs elements, refilled by GetInputs each frame
        /// rather than allocated per call.
        /// </summary>
        private float[] inputs;
        protected GalteZo tf;
        internal PhysicsScene ps;

        /// <summary>
        /// Shared by all bikes to pick engine-sound variations.
        /// </summary>
        private static Random autoRand = new Random();

        /// <summary>
        /// One entry per lap started. The last entry is the running time of the lap in progress,
        /// advanced by UpdateGateTimes; earlier entries are completed lap times. UpdateLaps,
        /// UpdateHistory and UpdateGateTimes lock on this list.
        /// </summary>
        internal IList<float> gateTimes = new List<float>();

        #region Sound

        /// <summary>
        /// 3D emitter moved to the main frame on each UpdateSound call. bikeSound is a streaming
        /// instance that FeedSound keeps supplied with raw sample data.
        /// </summary>
        private AudioEmitter bikeEmitter;
        private DynamicSoundEffectInstance bikeSound;
        /// <summary>
        /// Engine-sound categories chosen by the UpdateSound state machine. NUM sizes the sounds
        /// array, so any new category must go before it.
        /// </summary>
        internal enum BS : int
        {
            LowRev,
            LowAcc,
            HighAcc,
            HighDec,
            LowDec,
            NUM
        }
        /// <summary>
        /// Byte size of 20 ms of audio for bikeSound, the largest chunk FeedSound submits at once.
        /// </summary>
        private int count;
        /// <summary>
        /// Holds faded or silent copies of a chunk, sized to count, because those cannot be
        /// submitted straight from the clip's buffer.
        /// </summary>
        private byte[] workBuffer;
        /// <summary>
        /// currentSoundID is the category being streamed. nextSoundID is the one Play asked for; it
        /// takes over only when FeedSound reaches the end of the clip or changeNow is set.
        /// </summary>
        private BS currentSoundID;
        private BS nextSoundID;
        /// <summary>
        /// Clip being streamed. Its position is the byte offset of the next chunk and is reset to 0
        /// whenever FeedSound moves away from it.
        /// </summary>
        private SoundInstance currentSound;
        /// <summary>
        /// fadingOut makes the next chunk ramp down, after which fadingIn makes the following chunk
        /// ramp up. changeNow switches clips after the current chunk instead of at the clip's end.
        /// </summary>
        private bool fadingIn;
        private bool fadingOut;
        private bool changeNow;

        /// <summary>
        /// One list of interchangeable clips per category; FeedSound picks among them at random.
        /// </summary>
        private List<SoundInstance>[] sounds = new List<SoundInstance>[(int)BS.NUM];
        /// <summary>
        /// When false, FeedSound submits silence but still advances the clip position, so timing
        /// carries on.
        /// </summary>
        private bool playing = true;

        private void InitSound()
        {
            // The emitter comes from the shared sound engine pool and must exist before Apply3D
            // below is called.
            bikeEmitter = tf.soundEngine.Emitters.GetInstance();

            // These are static SoundEffect settings, so they apply to every sound in the process,
            // not just this bike.
            SoundEffect.SpeedOfSound = 34500;
            SoundEffect.DistanceScale = 1000;

            sounds[(int)BS.LowRev] = new List<SoundInstance>();
            sounds[(int)BS.LowRev].Add(new SoundInstance(tf.SafeLoad<Sound>("Sound\\LowRev4")));
            // currentSoundID starts at its default, LowRev, so the first clip streamed must come
            // from that list.
            currentSound = sounds[(int)BS.LowRev][0];

            sounds[(int)BS.LowAcc] = new List<SoundInstance>();
            sounds[(int)BS.LowAcc].Add(new SoundInstance(tf.SafeLoad<Sound>("Sound\\LowAccFast")));

            sounds[(int)BS.HighAcc] = new List<SoundInstance>();
            sounds[(int)BS.HighAcc].Add(new SoundInstance(tf.SafeLoad<Sound>("Sound\\HighAcc2")));
            sounds[(int)BS.HighAcc].Add(new SoundInstance(tf.SafeLoad<Sound>("Sound\\HighAcc3")));
            sounds[(int)BS.HighAcc].Add(new SoundInstance(tf.SafeLoad<Sound>("Sound\\HighAcc4")));
            sounds[(int)BS.HighAcc].Add(new SoundInstance(tf.SafeLoad<Sound>("Sound\\HighAcc5")));

            // HighDec and LowDec load the same asset but as separate SoundInstance objects, each
            // with its own position.
            sounds[(int)BS.HighDec] = new List<SoundInstance>();
            sounds[(int)BS.HighDec].Add(new SoundInstance(tf.SafeLoad<Sound>("Sound\\MedCruise")));

            sounds[(int)BS.LowDec] = new List<SoundInstance>();
            sounds[(int)BS.LowDec].Add(new SoundInstance(tf.SafeLoad<Sound>("Sound\\MedCruise")));

            bikeSound = tf.soundEngine.MonoSounds.GetInstance();
            // Each FeedSound chunk is at most this many bytes.
            count = bikeSound.GetSampleSizeInBytes(System.TimeSpan.FromMilliseconds(20));
            workBuffer = new byte[count];
            // Playback starts with no buffers queued; UpdateSound calls FeedSound to fill them.
            bikeSound.Apply3D(tf.Camera.Listeners, bikeEmitter);
            bikeSound.Play();
            bikeSound.Volume = tf.userChoice.VolumeBikeEngines;
        }

        private void Play(BS soundID, bool fading, bool changeNow)
        {
            // nextSoundID is overwritten on every call, so when UpdateSound calls Play twice in
            // one frame the later request wins. Asking for the category already playing clears any
            // pending fade and early change.
            nextSoundID = soundID;
            if (soundID != currentSoundID)
            {
                fadingIn = false;
                fadingOut = fading;
                this.changeNow = changeNow;
            }
            else
            {
                fadingIn = false;
                fadingOut = false;
                this.changeNow = false;
            }
        }

        private void FeedSound()
        {
            // Tops up the queue until two buffers are pending. Each pass submits two chunks, so
            // one call may submit several.
            while (bikeSound.PendingBufferCount < 2)
            {
                // Each pass submits two chunks back to back, with fading, switching and rewinding
                // checked after each chunk.
                for (int channel = 0; channel < 2; channel++)
                {
                    // The first chunk of a pass is limited to half the bytes left in the clip,
                    // with & ~1 dropping the low bit so it ends on a 16-bit sample boundary; the
                    // second takes up to count bytes. Example: 1003 bytes left gives 1003/2 = 501,
                    // then 500.
                    int submit = 0;
                    if (channel == 0)
                        submit = Math.Min(count, (currentSound.Buffer.Length - currentSound.position) / 2 & ~1);
                    else
                        submit = Math.Min(count, currentSound.Buffer.Length - currentSound.position);

                    // Fade-out multiplies each sample by 1 - j/submit in integer maths, so the
                    // chunk ramps from full level to near silence; with submit 1000, the sample at
                    // j 500 is halved. The following chunk is then marked to fade in.
                    if (fadingOut)
                    {
                        int m = 1;
                        int c = -1;
                        // j steps by 2 because each sample is two bytes.
                        for (int j = 0; j < submit; j += 2)
                        {
                            short sample = Sound.ReadSample(currentSound.Buffer, currentSound.position + j);
                            sample = (short)(sample * m + sample * c * j / submit);
                            Sound.WriteSample(workBuffer, j, sample);
                        }
                        // The data comes from workBuffer at offset 0, while the clip position
                        // still advances by the full chunk.
                        bikeSound.SubmitBuffer(workBuffer, 0, submit);
                        currentSound.position += submit;
                        fadingOut = false;
                        fadingIn = true;
                    }
                    else if (fadingIn)
                    {
                        // Fade-in uses m 0 and c 1, giving sample × j/submit: a ramp from silence
                        // up to nearly full level over the chunk.
                        int m = 0;
                        int c = 1;
                        for (int j = 0; j < submit; j += 2)
                        {
                            short sample = Sound.ReadSample(currentSound.Buffer, currentSound.position + j);
                            sample = (short)(sample * m + sample * c * j / submit);
                            Sound.WriteSample(workBuffer, j, sample);
                        }
                        bikeSound.SubmitBuffer(workBuffer, 0, submit);
                        currentSound.position += submit;
                        fadingIn = false;
                    }
                    else
                    {
                        // Unfaded chunks are submitted straight from the clip's buffer at its
                        // current position, with no copy into workBuffer.
                        if (playing)
                        {
                            bikeSound.SubmitBuffer(currentSound.Buffer, currentSound.position, submit);
                            currentSound.position += submit;
                        }
                        else
                        {
                            // Silence: both bytes of each sample in workBuffer are zeroed.
                            for (int j = 0; j < submit; j += 2)
                            {
                                workBuffer[j] = 0;
                                workBuffer[j + 1] = 0;
                            }
                            bikeSound.SubmitBuffer(workBuffer, 0, submit);
                            currentSound.position += submit;
                        }
                    }

                    // When a fade-out chunk was just sent with changeNow set, the switch happens
                    // here before the next chunk. That chunk then fades in on the new clip, giving
                    // a fade-out on the old clip followed by a fade-in on the new one.
                    if (currentSound.position >= currentSound.Buffer.Length || changeNow)
                    {
                        // The finished clip is rewound so it plays from its start when picked
                        // again.
                        currentSound.position = 0;
                        // Staying in a category with several clips picks a different clip at
                        // random, with the do-while rejecting the one just played. A single-clip
                        // category, or a change of category, takes a random clip from the next
                        // category's list; for a single clip this just loops it.
                        if (currentSoundID == nextSoundID && sounds[(int)currentSoundID].Count > 1)
                        {
                            SoundInstance newSound;
                            do
                            {
                                newSound = sounds[(int)currentSoundID][autoRand.Next(sounds[(int)currentSoundID].Count)];
                            } while (newSound == currentSound);
                            currentSound = newSound;
                        }
                        else
                        {
                            currentSoundID = nextSoundID;
                            currentSound = sounds[(int)currentSoundID][autoRand.Next(sounds[(int)currentSoundID].Count)];
                        }
                        // Cleared so the following chunks play through to the end of the new clip.
                        changeNow = false;
                    }
                }
            }
        }

        internal float SoundVolume
        {
            // Sets bikeSound.Volume directly.
            set { bikeSound.Volume = value; }
        }

        internal void UpdateSound()
        {
            // Nothing is updated or streamed while the bike is not rendered, so hidden bikes queue
            // no engine audio.
            if (IsRenderEnabled)
            {
                // The emitter follows the main frame so that Apply3D gets current position and
                // velocity.
                bikeEmitter.Position = (Vector3)MainFrame.body.Position;
                bikeEmitter.Velocity = (Vector3)MainFrame.body.LinearVel;
                bikeSound.Apply3D(tf.Camera.Listeners, bikeEmitter);
                float accelerate = Accelerate;
                // Forward speed along the bike's heading, from the averaged velocity; the
                // transitions below compare it with 1200, 1000 and 300.
                float velocity = Microsoft.Xna.Framework.Vector3.Dot(LinearVelocity10, Forward);
                // Stopped and Crashed always request LowRev with fade and immediate change. In
                // Controlled, the next category depends on the current one, on throttle above or
                // below 0.5, and on forward speed. Example: in LowAcc at throttle 0.8 and speed
                // 1300, HighAcc is requested without fade, so it starts when the LowAcc clip ends.
                switch (state)
                {
                    case BikeState.Stopped:
                        Play(BS.LowRev, true, true);
                        break;
                    case BikeState.Crashed:
                        Play(BS.LowRev, true, true);
                        break;
                    case BikeState.Controlled:
                        switch (currentSoundID)
                        {
                            case BS.LowRev:
                                if (accelerate > .5f)
                                    Play(BS.LowAcc, true, true);
                                break;
                            // If throttle drops below 0.5 while speed is above 1200, the second
                            // Play replaces the first request and HighAcc wins.
                            case BS.LowAcc:
                                if (accelerate < .5f)
                                    Play(BS.LowRev, true, true);
                                if (velocity > 1200)
                                    Play(BS.HighAcc, false, false);
                                break;
                            case BS.HighAcc:
                                if (accelerate < .5f)
                                    Play(BS.HighDec, true, true);
                                break;
                            case BS.HighDec:
                                if (accelerate > .5f)
                                    Play(BS.HighAcc, true, true);
                                if (velocity < 1000)
                                    Play(BS.LowDec, true, true);
                                break;
                            case BS.LowDec:
                                if (accelerate > .5f)
                                    Play(BS.LowAcc, true, true);
                                if (velocity < 300)
                                    Play(BS.LowRev, true, true);
                                break;
                        }
                        break;
                }
                // heightDrag is clamped to 0..1 in Update, so pitch ranges from 0 on the ground to
                // 0.1 when well above it.
                bikeSound.Pitch = .1f * heightDrag;
                // Streaming runs after the category and pitch are updated, so new chunks pick them
                // up.
                FeedSound();
            }
        }
        #endregion

        #region Events and Forces

        /// <summary>
        /// None is the field's default before the first SetState; leaving None or Crashed makes
        /// SetState re-level the bike.
        /// </summary>
        internal enum BikeState
        {
            None,
            Stopped,
            Controlled,
            Crashed,
        }

        /// <summary>
        /// Player is driven by the gamepad. The Bot_ values choose between replaying recorded
        /// samples, training from them, and driving with a sub AI's network.
        /// </summary>
        internal enum ControlType
        {
            Player = 0,
            Bot_ReplayTrainingSet = 3,
            Bot_GenerateEvoFromTrainingSet = 4,
            Bot_UseEvo = 5,
            Bot_UseBest = 6,
        }

        /// <summary>
        /// Written into each training-set header after the track name; ProcessFile reads the value
        /// and discards it.
        /// </summary>
        protected const int SampleVersion = 2;

        /// <summary>
        /// Suspension values for both Hinge2 wheel joints, turned into ERP and CFM each frame by
        /// SetJointsERPandCFM.
        /// </summary>
        private Tunable SuspensionSpring = TunableManager.Add("SuspensionSpring", 6f, tunableManagerEnabled);
        private Tunable SuspensionDamping = TunableManager.Add("SuspensionDamping", 1f, tunableManagerEnabled);
        private Tunable SuspensionPreload = TunableManager.Add("SuspensionPreload", .1f, tunableManagerEnabled);
        /// <summary>
        /// A main-frame force above this crashes the bike in testCrash; above half of it, only a
        /// message is logged.
        /// </summary>
        private Tunable MaxForceMainFrame = TunableManager.Add("MaxForceMainFrame", 100000f, tunableManagerEnabled);
        /// <summary>
        /// Stop stiffness for both Hinge2 joints, replacing the stop ERP and CFM set in baseBike.
        /// </summary>
        private Tunable Hinge2Spring = TunableManager.Add("Hinge2Spring", 24000f, tunableManagerEnabled);
        private Tunable Hinge2Damping = TunableManager.Add("Hinge2Damping", 1800f, tunableManagerEnabled);

        /// <summary>
        /// Stop limits applied each frame to the ragdoll shoulder joints, replacing the ±0.8 set
        /// when those joints are created.
        /// </summary>
        private float CrashShoulder1 = .2f;
        private float CrashShoulder2 = .6f;

        /// <summary>
        /// The shoulder orientation joints use these values, which are far softer than
        /// DefaultSpring and DefaultDamping.
        /// </summary>
        private float ShoulderSpring = .2f;
        private float ShoulderDamping = .1f;
        /// <summary>
        /// Used only by SetERPandCFM_NoMuscle for FixedOrientation joints.
        /// </summary>
        private float NoMuscleSpring = .24f;
        private float NoMuscleDamping = .008f;

        /// <summary>
        /// mapPosition is the main frame's position, copied on each Update. mapForward is the
        /// heading drawn on the map: the long average velocity while Controlled and faster than
        /// 100, otherwise Forward.
        /// </summary>
        private Vector3 mapPosition;
        private Vector3 mapForward = Vector3.UnitY;

        /// <summary>
        /// Passed to tf.GetSubAI when a bot selects its sub AI.
        /// </summary>
        internal float exploiter;
        internal float explorer;

        private AIType aIType = AIType.None;
        /// <summary>
        /// Tracks read while loading a training set, keyed by track name, so each track file is
        /// read and its terrain built only once.
        /// </summary>
        private Dictionary<string, DirtBike> dirtBikes = new Dictionary<string, DirtBike>();

        /// <summary>
        /// Updated on every Update from the contacts whose first body is a wheel.
        /// </summary>
        protected Vector3 savedFrontWheelContactNormal = Vector3.UnitZ;
        protected Vector3 savedBackWheelContactNormal = Vector3.UnitZ;

        private Normalizer VelocityNormalizer = new Normalizer(-AIParams.acceleratorMultiplier[0], 1 + AIParams.acceleratorMultiplier[0]);

        /// <summary>
        /// One skid mark strip per wheel, indexed the same way as wheelNames and the
        /// skidMarkCollision arrays.
        /// </summary>
        internal SkidMark[] skidMarks = new SkidMark[2];
        internal ContactGeomList contactGeomList = new ContactGeomList(10);
        internal RayContactGeomComparer rayContactGeomComparer = new RayContactGeomComparer();
        /// <summary>
        /// Scratch contact storage for the Transform setter's respawn collision test, emptied
        /// before each test.
        /// </summary>
        private JointGroup respawnTestContactGroup = new JointGroup();

        /// <summary>
        /// Per-axis spring and damping for the AMotor stops, converted to StopERP and StopCFM on
        /// every Controlled frame.
        /// </summary>
        private Tunable AMotorSpringX = TunableManager.Add("AMotorSpringX", 200f, tunableManagerEnabled);
        private Tunable AMotorSpringY = TunableManager.Add("AMotorSpringY", 200f, tunableManagerEnabled);
        private Tunable AMotorSpringZ = TunableManager.Add("AMotorSpringZ", 200f, tunableManagerEnabled);
        private Tunable AMotorDampingX = TunableManager.Add("AMotorDampingX", 100f, tunableManagerEnabled);
        private Tunable AMotorDampingY = TunableManager.Add("AMotorDampingY", 100f, tunableManagerEnabled);
        private Tunable AMotorDampingZ = TunableManager.Add("AMotorDampingZ", 100f, tunableManagerEnabled);

        /// <summary>
        /// Applied to FixedOrientation joints in the muscle groups, so the animated pose pulls
        /// limbs with this spring while the ball joints keep the default stiffness.
        /// </summary>
        private Tunable MuscleSpring = TunableManager.Add("MuscleSpring", 2400f, tunableManagerEnabled);
        private Tunable MuscleDamping = TunableManager.Add("MuscleDamping", 800f, tunableManagerEnabled);

        /// <summary>
        /// Spring and damping used for all non-muscle joints of the bike and rider.
        /// </summary>
        private Tunable DefaultSpring = TunableManager.Add("DefaultSpring", 24000f, tunableManagerEnabled);
        private Tunable DefaultDamping = TunableManager.Add("DefaultDamping", 800f, tunableManagerEnabled);

        /// <summary>
        /// Coefficients of the steering angle angle2 computed in Update: Cs weighs roll error, Cn
        /// roll, Cv angular velocity about local Y and Cy the slip angle. The sum is divided by the
        /// speed, but by no less than 1000.
        /// </summary>
        private Tunable ControlCs = TunableManager.Add("ControlCs", 1000f, tunableManagerEnabled);
        private Tunable ControlCn = TunableManager.Add("ControlCn", 50f, tunableManagerEnabled);
        private Tunable ControlCd = TunableManager.Add("ControlCd", 0f, tunableManagerEnabled);
        private Tunable ControlCv = TunableManager.Add("ControlCv", 350f, tunableManagerEnabled);
        private Tunable ControlCy = TunableManager.Add("ControlCy", 1.0f, tunableManagerEnabled);

        /// <summary>
        /// Scales the steering input added to the yaw target in Update.
        /// </summary>
        private Tunable YallAngle = TunableManager.Add("YallAngle", 1.0f, tunableManagerEnabled);
        /// <summary>
        /// Four values read by GetValue. X to Y is the grounded range over throttle -1..1 and Z to
        /// W the airborne range; the result scales the yaw rotation of body velocities.
        /// </summary>
        private Tunable4 VelocityRotation =
            TunableManager.Add("VelocityRotation",
            new Vector4(-0.00116f, -0.00313f, -0.0003f, -0.0009f), -1000f, 1000f, tunableManagerEnabled);
        /// <summary>
        /// Roll target limit: the rate-limited steering input is scaled by this and clamped to
        /// ±RollAngle.
        /// </summary>
        private Tunable RollAngle = TunableManager.Add("RollAngle", 0.5f, -1f, 1f, tunableManagerEnabled);
        /// <summary>
        /// Maximum AMotor force, and the pitch velocity gain for the balance input.
        /// </summary>
        private Tunable BackFlipFMax = TunableManager.Add("BackFlipFMax", 2000000f, tunableManagerEnabled);
        private Tunable BackFlipVel = TunableManager.Add("BackFlipVel", -3.62f, tunableManagerEnabled);
        /// <summary>
        /// Fraction of the slip angle subtracted from the yaw target.
        /// </summary>
        private Tunable YallCorrection = TunableManager.Add("YallCorrection", 0.3f, tunableManagerEnabled);
        private Tunable FrontWheelFriction = TunableManager.Add("FrontWheelFriction", 0.5f, tunableManagerEnabled);
        private Tunable RearWheelFriction = TunableManager.Add("RearWheelFriction", 0.5f, tunableManagerEnabled);
        /// <summary>
        /// Scales the terrain-slope roll correction.
        /// </summary>
        private Tunable RollCorrection = TunableManager.Add("RollCorrection", 0.5f, tunableManagerEnabled);
        /// <summary>
        /// Maximum change per second of the smoothed steering input ThumbSticksLeftXPos.
        /// </summary>
        private Tunable ThumbSticksLeftXSpeed = TunableManager.Add("ThumbSticksLeftXSpeed", 1f, tunableManagerEnabled);
        /// <summary>
        /// Gain of the automatic pitch correction added to the AMotor velocity.
        /// </summary>
        private Tunable AutoBalance = TunableManager.Add("AutoBalance", 1f, tunableManagerEnabled);
        /// <summary>
        /// Dust particles per unit of wheel speed on contact.
        /// </summary>
        private Tunable DustVelocity = TunableManager.Add("DustVelocity", 0.0001f, tunableManagerEnabled);

        /// <summary>
        /// The drag force is speed² × DragVelocitySquared + DragConstant, applied against the
        /// velocity at an offset of DragPos along local Z.
        /// </summary>
        private Tunable DragVelocitySquared = TunableManager.Add("DragVelocitySquared", 0.005f, tunableManagerEnabled);
        private Tunable DragConstant = TunableManager.Add("DragConstant", 10000f, tunableManagerEnabled);
        private Tunable DragPos = TunableManager.Add("DragPos", -20f, tunableManagerEnabled);
        /// <summary>
        /// Throttle force and the local Z offsets it is applied at; on the ground, the offset
        /// blends from Low to High as pitch goes from 0 to 1.
        /// </summary>
        private Tunable AccelerateForce = TunableManager.Add("AccelerateForce", 80000f, tunableManagerEnabled);
        private Tunable AcceleratePosHigh = TunableManager.Add("AcceleratePosHigh", -20f, tunableManagerEnabled);
        private Tunable AcceleratePosLow = TunableManager.Add("AcceleratePosLow", -20f, tunableManagerEnabled);
        /// <summary>
        /// Brake force, applied against the local velocity at the offset (0, BrakeFront, BrakePos).
        /// </summary>
        private Tunable BrakeForce = TunableManager.Add("BrakeForce", 80000f, tunableManagerEnabled);
        private Tunable BrakePos = TunableManager.Add("BrakePos", -20f, tunableManagerEnabled);
        private Tunable BrakeFront = TunableManager.Add("BrakeFront", 100f, tunableManagerEnabled);

        /// <summary>
        /// Frames left before a wheel that lost contact is treated as off the ground for skid
        /// marks; set to SKIDMARKCOLLISIONSTARTIME on each contact.
        /// </summary>
        private int[] skidMarkCollisionTime = new int[2];
        private const int SKIDMARKCOLLISIONSTARTIME = 10;
        /// <summary>
        /// Last contact point of each wheel, used to close its skid mark strip.
        /// </summary>
        private dVector3[] skidMarkCollisionPos = new dVector3[2];
        /// <summary>
        /// Frame names of the two wheels: index 0 is the frame frontwheel attaches and index 1 the
        /// frame backwheel attaches.
        /// </summary>
        private string[] wheelNames = new string[] { "RoueAv", "RoueAr" };
        private float updateStringTime = 1;

        #region Actions
        private System.Action<Joint> jaSetERPandCFM_BikeWheel;
        private System.Action<Joint> jaSetERPandCFM_BikeFork;
        private System.Action<Joint> jaSetERPandCFM_BikeBrake;
        private System.Action<Joint> jaSetERPandCFM_MuscleLowerBody;
        private System.Action<Joint> jaSetERPandCFM_ConstraintUpperBody;
        private System.Action<Joint> jaSetERPandCFM_MuscleUpperBody;
        private System.Action<Joint> jaSetERPandCFM_RagDoll;
        private System.Action<Joint> jaSaveContactNormals;
        private System.Action<Joint> jaReInitJoint;
        private bool actionsReady;
        private System.Action<Joint> jaSetERPandCFM_NoMuscle;
        private System.Action<SkinnedModel.Frame, Object> faRotateVelocity;

        // initialized once and used every updates to reduce garbage collector stuff
        private void InitActions()
        {
            jaSetERPandCFM_BikeWheel = SetERPandCFM_BikeWheel;
            jaSetERPandCFM_BikeFork = SetERPandCFM_BikeFork;
            jaSetERPandCFM_BikeBrake = SetERPandCFM_BikeBrake;
            jaSetERPandCFM_MuscleLowerBody = SetERPandCFM_MusclesLowerBody;
            jaSetERPandCFM_ConstraintUpperBody = SetERPandCFM_ConstraintUpperBody;
            jaSetERPandCFM_MuscleUpperBody = SetERPandCFM_MuscleUpperBody;
            jaSetERPandCFM_RagDoll = SetERPandCFM_RagDoll;
            jaSaveContactNormals = SaveContactNormals;
            jaReInitJoint = ReInitJoint;
            jaSetERPandCFM_NoMuscle = SetERPandCFM_NoMuscle;
            faRotateVelocity = RotateVelocity;
            actionsReady = true;
        }

        internal void SetJointsERPandCFM()
        {
            // Runs on every Update, so changes to the tunables take effect while the game runs;
            // each group callback below reads them again per joint.
            float fERP, fCFM;

            // Both Hinge2 wheel joints share the same suspension ERP, CFM and preload.
            TF.ComputeERPCFM(out fERP, out fCFM, (float)SuspensionSpring, (float)SuspensionDamping);
            backwheel.SetParam(Joint.Param.SuspensionERP, fERP);
            backwheel.SetParam(Joint.Param.SuspensionCFM, fCFM);
            backwheel.SetParam(Joint.Param.SuspensionPreload, (float)SuspensionPreload);
            frontwheel.SetParam(Joint.Param.SuspensionERP, fERP);
            frontwheel.SetParam(Joint.Param.SuspensionCFM, fCFM);
            frontwheel.SetParam(Joint.Param.SuspensionPreload, (float)SuspensionPreload);

            float fERP2, fCFM2;
            // Hinge2 stop stiffness, replacing the 0.99 ERP and 1e-9 CFM set in baseBike.
            TF.ComputeERPCFM(out fERP2, out fCFM2, (float)Hinge2Spring, (float)Hinge2Damping);
            frontwheel.SetParam(Joint.Param.StopERP, fERP2);
            frontwheel.SetParam(Joint.Param.StopCFM, fCFM2);
            backwheel.SetParam(Joint.Param.StopERP, fERP2);
            backwheel.SetParam(Joint.Param.StopCFM, fCFM2);

            // Narrows the ragdoll shoulder limits from the ±0.8 given at creation to
            // ±CrashShoulder1 on the first axis and ±CrashShoulder2 on the second.
            rightShoulderCrash.SetStop(-CrashShoulder1, CrashShoulder1);
            rightShoulderCrash.SetStop2(-CrashShoulder2, CrashShoulder2);
            leftShoulderCrash.SetStop(-CrashShoulder1, CrashShoulder1);
            leftShoulderCrash.SetStop2(-CrashShoulder2, CrashShoulder2);
            TF.ComputeERPCFM(out fERP, out fCFM, ShoulderSpring, ShoulderDamping);
            leftShoulder2.ERP = rightShoulder2.ERP = fERP;
            leftShoulder2.CFM = rightShoulder2.CFM = fCFM;

            // Each group gets its callback through a cached delegate; the hand constraints reuse
            // the upper-body constraint callback.
            jgBikeWheels.ForAllJoints(jaSetERPandCFM_BikeWheel);
            jgBikeFork.ForAllJoints(jaSetERPandCFM_BikeFork);
            jgBikeBrakes.ForAllJoints(jaSetERPandCFM_BikeBrake);
            jgMusclesLowerBody.ForAllJoints(jaSetERPandCFM_MuscleLowerBody);
            jgConstraintsUpperBody.ForAllJoints(jaSetERPandCFM_ConstraintUpperBody);
            jgConstraintsHands.ForAllJoints(jaSetERPandCFM_ConstraintUpperBody);
            jgMusclesUpperBody.ForAllJoints(jaSetERPandCFM_MuscleUpperBody);
            jgRagDoll.ForAllJoints(jaSetERPandCFM_RagDoll);
        }

        private void SetERPandCFM_BikeWheel(Joint joint)
        {
            // Bike wheel, fork and brake joints all take DefaultSpring and DefaultDamping.
            float fERP, fCFM;
            TF.ComputeERPCFM(out fERP, out fCFM, (float)DefaultSpring, (float)DefaultDamping);
            joint.ERP = fERP;
            joint.CFM = fCFM;
        }
        private void SetERPandCFM_BikeFork(Joint joint)
        {
            float fERP, fCFM;
            TF.ComputeERPCFM(out fERP, out fCFM, (float)DefaultSpring, (float)DefaultDamping);
            joint.ERP = fERP;
            joint.CFM = fCFM;
        }
        private void SetERPandCFM_BikeBrake(Joint joint)
        {
            float fERP, fCFM;
            TF.ComputeERPCFM(out fERP, out fCFM, (float)DefaultSpring, (float)DefaultDamping);
            joint.ERP = fERP;
            joint.CFM = fCFM;
        }
        private void SetERPandCFM_MusclesLowerBody(Joint joint)
        {
            // FixedOrientation joints are the orientation half of each Attach pair and get the
            // muscle values; the ball half keeps the default stiffness.
            float fERP, fCFM;
            if (joint is FixedOrientation)
            {
                TF.ComputeERPCFM(out fERP, out fCFM, (float)MuscleSpring, (float)MuscleDamping);
            }
            else
            {
                TF.ComputeERPCFM(out fERP, out fCFM, (float)DefaultSpring, (float)DefaultDamping);
            }
            joint.ERP = fERP;
            joint.CFM = fCFM;
        }
        private void SetERPandCFM_ConstraintUpperBody(Joint joint)
        {
            float fERP, fCFM;
            TF.ComputeERPCFM(out fERP, out fCFM, (float)DefaultSpring, (float)DefaultDamping);
            joint.ERP = fERP;
            joint.CFM = fCFM;
        }
        private void SetERPandCFM_MuscleUpperBody(Joint joint)
        {
            // Same rule as the lower body: orientation joints take the muscle values.
            float fERP, fCFM;
            if (joint is FixedOrientation)
            {
                TF.ComputeERPCFM(out fERP, out fCFM, (float)MuscleSpring, (float)MuscleDamping);
            }
            else
            {
                TF.ComputeERPCFM(out fERP, out fCFM, (float)DefaultSpring, (float)DefaultDamping);
            }
            joint.ERP = fERP;
            joint.CFM = fCFM;
        }
        private void SetERPandCFM_NoMuscle(Joint joint)
        {
            // Like the muscle callbacks, except that orientation joints take the fixed NoMuscle
            // values instead of tunables.
            float fERP, fCFM;
            if (joint is FixedOrientation)
            {
                TF.ComputeERPCFM(out fERP, out fCFM, NoMuscleSpring, NoMuscleDamping);
            }
            else
            {
                TF.ComputeERPCFM(out fERP, out fCFM, (float)DefaultSpring, (float)DefaultDamping);
            }
            joint.ERP = fERP;
            joint.CFM = fCFM;
        }
        private void SetERPandCFM_RagDoll(Joint joint)
        {
            float fERP, fCFM;
            TF.ComputeERPCFM(out fERP, out fCFM, (float)DefaultSpring, (float)DefaultDamping);
            joint.ERP = fERP;
            joint.CFM = fCFM;
        }
        private void SaveContactNormals(Joint joint)
        {
            // Assumes every joint passed is a Contact, as in ps.contactGroup. Body 1 of each
            // Hinge2 is its wheel, so a contact whose first body is that wheel gives the wheel's
            // ground normal. When there are several such contacts, the last one visited is kept.
            Contact contactJoint = joint as Contact;
            if (contactJoint.GetBody(0) == frontwheel.GetBody(1))
            {
                savedFrontWheelContactNormal = (Vector3)contactJoint.contactGeom.normal;
            }
            if (contactJoint.GetBody(0) == backwheel.GetBody(1))
            {
                savedBackWheelContactNormal = (Vector3)contactJoint.contactGeom.normal;
            }
        }
        private Body GetBody(SkinnedModel.Frame a)
        {
            // A null frame gives a null body.
            return a == null ? null : a.body;
        }

        private Fixed AttachFixed(JointGroup jointGroup, SkinnedModel.Frame a, SkinnedModel.Frame b)
        {
            // Every Attach helper stores frame b in Data; setJoints later reads it to re-anchor
            // the joint at b's world position.
            Fixed fixedJoint = new Fixed(ps.world, jointGroup);
            fixedJoint.Attach(GetBody(a), GetBody(b));
            fixedJoint.Data = b;
            return fixedJoint;
        }

        private FixedOrientation AttachFixedOrientation(JointGroup jointGroup, SkinnedModel.Frame a, SkinnedModel.Frame b)
        {
            FixedOrientation fixedJoint = new FixedOrientation(ps.world, jointGroup);
            fixedJoint.Attach(GetBody(a), GetBody(b));
            fixedJoint.Data = b;
            return fixedJoint;
        }

        private Ball AttachBall(JointGroup jointGroup, SkinnedModel.Frame a, SkinnedModel.Frame b)
        {
            Ball ballJoint = new Ball(ps.world, jointGroup);
            ballJoint.Attach(GetBody(a), GetBody(b));
            ballJoint.Data = b;
            return ballJoint;
        }

        // if the bodies b and a are not a single shape, we only have a ball joint.
        // The ball joint is not stable if the bodies are parallel, so a fixed orientation is added too
        private Ball Attach(JointGroup jointGroup, SkinnedModel.Frame a, SkinnedModel.Frame b)
        {
            // Only the ball is returned. The paired FixedOrientation is reached through the joint
            // group, for example by the ERP/CFM callbacks and setJoints.
            Ball ball = AttachBall(jointGroup, a, b);
            AttachFixedOrientation(jointGroup, a, b);
            return ball;
        }

        private void Attach(JointGroup jointGroup, SkinnedModel.Frame a, SkinnedModel.Frame b, out Ball ball, out FixedOrientation fixedOrientation)
        {
            // Same pair as above, returning both joints.
            ball = AttachBall(jointGroup, a, b);
            fixedOrientation = AttachFixedOrientation(jointGroup, a, b);
        }

        private Universal AttachUniversal(JointGroup jointGroup, SkinnedModel.Frame a, SkinnedModel.Frame b, Vector3 Axis1, Vector3 Axis2)
        {
            // Axes are given in world space when the joint is made, so they follow the pose at
            // creation.
            Universal universalJoint = new Universal(ps.world, jointGroup);
            universalJoint.Attach(GetBody(a), GetBody(b));
            universalJoint.Data = b;
            universalJoint.SetAxis1((dVector3)Axis1);
            universalJoint.SetAxis2((dVector3)Axis2);
            return universalJoint;
        }

        private Hinge AttachHinge(JointGroup jointGroup, SkinnedModel.Frame a, SkinnedModel.Frame b, Vector3 Axis1)
        {
            // Single-axis counterpart of the helpers above, anchored later by setJoints.
            Hinge hinge = new Hinge(ps.world, jointGroup);
            hinge.Attach(GetBody(a), GetBody(b));
            hinge.Data = b;
            hinge.SetAxis((dVector3)Axis1);
            return hinge;
        }
        private void frameTestCrash(SkinnedModel.Frame frame, object data)
        {
            // Only frames that own a geom are checked; any of them hitting static scenery crashes
            // the bike. Used over the man's frames during tricks.
            if (frame.geoms != null && frame.geoms[0] != null)
            {
                if (frame.JustCollidedWithStaticEnvironment)
                {
                    SetState(BikeState.Crashed);
                    TF.Msg("Crash frameTest");
                }
            }
        }

        private void SetVelocity(SkinnedModel.Frame frame, object data)
        {
            // data is a boxed Vector3 applied to both the linear and the angular velocity; the
            // Transform setter passes zero to stop every body.
            if (frame.body != null)
            {
                frame.body.LinearVel = (dVector3)(Microsoft.Xna.Framework.Vector3)data;
                frame.body.AngularVel = (dVector3)(Microsoft.Xna.Framework.Vector3)data;
            }
        }

        // /Actions
        #endregion

        internal void UpdateTricks(float deltaTime)
        {
            // Reacts only when the trick button state changes: pressing starts the chosen trick
            // animation and arms trick counting, and releasing returns to Pose0.
            if (current.doTrick != previousDoTrick)
            {
                countTricks = current.doTrick;
                if (current.doTrick)
                {
                    StartAnimation(current.animationId, true);
                }
                else
                {
                    StartAnimation(BikeAnimation.Pose0, true);
                }
            }
            previousDoTrick = current.doTrick;
        }

        private void setJoints2(JointGroup jointGroup)
        {
            // Re-anchors the second anchor of hinges and universals at their Data frame.
            if (jointGroup != null)
            {
                for (int i = 0, count = jointGroup.joints.Count; i < count; i++)
                {
                    Joint joint = jointGroup.joints[i];
                    SkinnedModel.Frame frame;
                    if (joint is Hinge)
                    {
                        frame = (SkinnedModel.Frame)joint.Data;
                        (joint as Hinge).SetAnchor2((dVector3)frame.WorldTransform.Translation);
                    }
                    else if (joint is Universal)
                    {
                        frame = (SkinnedModel.Frame)joint.Data;
                        (joint as Universal).SetAnchor2((dVector3)frame.WorldTransform.Translation);
                    }
                }
            }
        }

        private void setJoints(JointGroup jointGroup)
        {
            // Re-anchors joints after an animation pass has moved the bodies. Anchored joints are
            // placed at their Data frame's world position, and Fixed and FixedOrientation joints
            // capture the current relative pose with Set.
            if (jointGroup != null)
            {
                for (int i = 0, count = jointGroup.joints.Count; i < count; i++)
                {
                    Joint joint = jointGroup.joints[i];
                    SkinnedModel.Frame frame;
                    if (joint is Ball)
                    {
                        frame = (SkinnedModel.Frame)joint.Data;
                        (joint as Ball).SetAnchor((dVector3)frame.WorldTransform.Translation);
                    }
                    else if (joint is FixedOrientation)
                    {
                        (joint as FixedOrientation).Set();
                    }
                    else if (joint is Fixed)
                    {
                        (joint as Fixed).Set();
                    }
                    else if (joint is Universal)
                    {
                        frame = (SkinnedModel.Frame)joint.Data;
                        (joint as Universal).SetAnchor((dVector3)frame.WorldTransform.Translation);
                    }
                    else if (joint is Hinge)
                    {
                        frame = (SkinnedModel.Frame)joint.Data;
                        (joint as Hinge).SetAnchor((dVector3)frame.WorldTransform.Translation);
                    }
                }
            }
        }

        #endregion

        #region Getters Setters, Properties

        internal SkinnedModel.Frame MainFrame
        {
            // The bike's main frame; forces, velocities and the AMotor act on its body.
            get { return bike["Corps_moto"]; }
        }

        /// <summary>
        /// Three views of the main body's velocity: instantaneous, AverageLinearVelocity10 and
        /// AverageLinearVelocity. Steering and sound use the 10 variant, and the speedometer uses
        /// LinearVelocity100.
        /// </summary>
        internal Vector3 LinearVelocity0
        {
            get { return MainFrame.body.InstantaneousLinearVelocity; }
        }
        internal Vector3 LinearVelocity10
        {
            get { return MainFrame.body.AverageLinearVelocity10; }
        }
        internal Vector3 LinearVelocity100
        {
            get { return MainFrame.body.AverageLinearVelocity; }
        }
        internal Vector3 AngularVelocity0
        {
            get { return MainFrame.body.InstantaneousAngularVelocity; }
        }
        internal Vector3 AngularVelocity10
        {
            get { return MainFrame.body.AverageAngularVelocity10; }
        }
        internal Vector3 AngularVelocity100
        {
            get { return MainFrame.body.AverageAngularVelocity; }
        }
        /// <summary>
        /// XNA's Down is minus the matrix's second row and Backward is its third row, so the bike's
        /// nose lies along local -Y and its up along local +Z.
        /// </summary>
        internal Vector3 Forward
        {
            get { return bike["Corps_moto"].PhysicsTransform.Down; }
        }
        internal Vector3 Up
        {
            get { return bike["Corps_moto"].PhysicsTransform.Backward; }
        }
        #endregion

        #region draw debug joints, saving the body matrices and restore them


        // saving the bodies matrices, because it seems a joint Hinge2 move the bodies that are not in this joint
        private void saveBodies()
        {
            // Only frames that own their body are saved, so a body shared by several frames is
            // stored once. The arrays are sized per frame in baseBike.
            int manFrameCount = man.frames.Length;
            int bikeFrameCount = bike.frames.Length;
            for (int i = 0; i < manFrameCount; i++)
            {
                if (man.frames[i].body != null &&
                    man.frames[i].bodyOwner)
                {
                    manBodyTransforms[i] =
                        (Matrix)man.frames[i].body.Transform;
                }
            }
            for (int i = 0; i < bikeFrameCount; i++)
            {
                if (bike.frames[i].body != null &&
                    bike.frames[i].bodyOwner)
                {
                    bikeBodyTransforms[i] =
                        (Matrix)bike.frames[i].body.Transform;
                }
            }
        }

        /// <summary>
        /// Update saves the bodies, lets the animation move them so setJoints can read target
        /// anchors, then restores them here. The joints therefore pull the simulated bodies toward
        /// the animated pose instead of teleporting them.
        /// </summary>
        private void restoreBodies()
        {
            int manFrameCount = man.frames.Length;
            int bikeFrameCount = bike.frames.Length;
            for (int i = 0; i < manFrameCount; i++)
            {
                if (man.frames[i].body != null &&
                    man.frames[i].bodyOwner)
                {
                    man.frames[i].body.Transform =
                        (dMatrix)manBodyTransforms[i];
                }
            }
            for (int i = 0; i < bikeFrameCount; i++)
            {
                if (bike.frames[i].body != null &&
                    bike.frames[i].bodyOwner)
                {
                    bike.frames[i].body.Transform =
                        (dMatrix)bikeBodyTransforms[i];
                }
            }
        }

        private void drawBalls(JointGroup jointGroup)
        {
            // Debug drawing: red is a ball's first anchor and blue its second; the two differ when
            // the joint is being violated.
            for (int i = 0, count = jointGroup.joints.Count; i < count; i++)
            {
                if (jointGroup.joints[i] is Ball)
                {
                    tf.immediate.DrawVertex((Vector3)((Ball)jointGroup.joints[i]).GetAnchor(), 25, Color.Red);
                    tf.immediate.DrawVertex((Vector3)((Ball)jointGroup.joints[i]).GetAnchor2(), 25, Color.Blue);
                }
            }
        }
        #endregion

        #region Map Control

        Matrix MapTransform
        {
            get
            {
                // Rows are right = forward × Z, the normalized forward, world Z, and the
                // translation mapPosition.
                Vector3 mapUpAverageForward = mapForward;
                mapUpAverageForward.Normalize();
                Vector3 mapUp = Vector3.UnitZ;
                Vector3 mapRight = Vector3.Cross(mapUpAverageForward, mapUp);
                Vector3 p = mapPosition;
                return new Matrix(
                    mapRight.X, mapRight.Y, mapRight.Z, 0,
                    mapUpAverageForward.X, mapUpAverageForward.Y, mapUpAverageForward.Z, 0,
                    mapUp.X, mapUp.Y, mapUp.Z, 0,
                    p.X, p.Y, p.Z, 1);
            }
        }

        internal void DrawMap()
        {
            // The heading is atan2 of the forward row's X and Y: forward (0,1) gives 0 and (1,0)
            // gives π/2.
            float h = (float)Math.Atan2(MapTransform.M21, MapTransform.M22);
            tf.dirtBike.DrawMap(mapPosition, Color.Blue, h);
        }

        internal void DrawOnMap(Bike targetBike)
        {
            // The target bike is drawn at the map centre with heading 0; other bikes are placed by
            // their transform relative to it.
            if (targetBike == this)
            {
                tf.dirtBike.DrawBikeOnMap(new Vector3(0, 0, 0), Color.Blue, 0);
            }
            else
            {
                // we want to see the localisation of this bike relatively to the targeted bike
                Matrix m = MapTransform * Matrix.Invert(targetBike.MapTransform);

                // our orientation
                float h = (float)Math.Atan2(m.M21, m.M22);

                // our position
                Vector3 p = m.Translation;
                tf.dirtBike.DrawBikeOnMap(p, Color.Black, h);
            }
        }
        #endregion

        #region  Collisions, Transitions States, Animations

        internal SkinnedModel.Frame GetCameraTargetA()
        {
            // Camera targets: the main frame and the rider's torso.
            return bike["Corps_moto"];
        }

        internal SkinnedModel.Frame GetCameraTargetB()
        {
            return man["Torse"];
        }

        private bool IsPlayer
        {
            get
            {
                return controlType == ControlType.Player;
            }
        }

        private void playArgh(SkinnedModel.Frame frame, object data)
        {
            // On a static hit by a frame with a geom, plays one of the eight cries from manSounds
            // at the torso, at 0.4 of the voice volume.
            if (frame.geoms != null && frame.geoms[0] != null && frame.JustCollidedWithStaticEnvironment)
            {
                SoundEffectInstance manSound = manSounds[TF.autoRand.Next(8)];
                manEmitter.Position = (Vector3)man["Torse"].body.Position;
                manEmitter.Velocity = (Vector3)man["Torse"].body.LinearVel;
                manSound.Apply3D(tf.Camera.Listeners, manEmitter);
                manSound.Volume = .4f * tf.userChoice.VolumeVoice;
                manSound.Play();
            }
        }


        #region Event management

        internal enum EventType
        {
            PassedWayPoint,
            MissedWayPoint,
            Crashed,
            Respawned,
            NewLap,
            Finish,
        }

        internal float TimeBeforeRestart
        {
            // Setting a restart delay also sets how long bots halve their steering. A Player
            // starts value + 0.75 s later with no halving. Bots 0 to 3 are staggered 0.5 s apart,
            // others start 1 s plus TF.Rand(1) later, and halving lasts one second past the start.
            // Example: value 0 and bikeId 2 give a start at 1.0 s and halving until 2.0 s.
            set
            {
                switch (controlType)
                {
                    case ControlType.Player:
                        timeBeforeStart = value + 0.75f;
                        hackTimeStraight = 0;
                        break;
                    default:
                        if (bikeId <= 3)
                        {
                            timeBeforeStart = value + 0.5f * bikeId;
                        }
                        else
                        {
                            timeBeforeStart = value + 1 + TF.Rand(1);
                        }
                        hackTimeStraight = timeBeforeStart + 1;
                        break;
                }
            }
        }

        internal void SaveTrainingSet(string trainingSetName)
        {
            // Header record: tag 1, track name, SampleVersion. UpdateControls then appends tag 0
            // followed by a sample each frame; ProcessFile reads the same layout.
            output = new FileStream(trainingSetName, FileMode.Append, FileAccess.Write);
            bw = new BinaryWriter(output);
            bw.Write(1);
            bw.Write(ps.rc.TrackName);
            bw.Write(SampleVersion);
        }

        #endregion

        /// <summary>
        /// Current control sample: filled by baseUpdateControls, the AI or a replayed sample, read
        /// by Update and the sound code, and written to the training set.
        /// </summary>
        internal Sample current = new Sample();

        /// <summary>
        /// Text buffers kept for the life of the bike and cleared with Length = 0 before each use.
        /// </summary>
        protected StringBuilder lapTimesStringBuilder = new StringBuilder(1000);
        protected StringBuilder historyStringBuilder = new StringBuilder(1000);
        protected StringBuilder nameStringBuilder = new StringBuilder(1000);
        protected StringBuilder speedStringBuilder = new StringBuilder(1000);
        protected StringBuilder rankStringBuilder = new StringBuilder(1000);
        protected StringBuilder lapStringBuilder = new StringBuilder(1000);
        protected string historyString = "";
        /// <summary>
        /// Argument arrays reused for AppendFormat calls instead of being allocated every frame.
        /// </summary>
        object[] table2 = new object[2];
        object[] table3 = new object[3];
        object[] table4 = new object[4];
        private string oneSpaceString = " ";
        private string emptyString = "";
        private StringBuilder evoStringBuilder = new StringBuilder();

        #region Race Results

        /// <summary>
        /// Six result columns; raceResultPos holds each column's centre until UpdateRaceResult
        /// turns it into a left edge.
        /// </summary>
        StringBuilder[] raceResult = new StringBuilder[6];
        float[] raceResultPos = new float[] { 130, 470, 640, 810, 980, 1150 };

        internal bool DisplayRaceResults
        {
            get
            {
                // True five seconds after the finish.
                return (raceIsFinished && raceIsFinishedTime >= 5);
            }
        }

        #endregion

        // Race result at the end of a race
        private void RenderEvo()
        {
            // tf.periodTime is shown as minutes and seconds next to the iteration count.
            int min, sec, hun;
            TF.ConvertTime(out min, out sec, out hun, tf.periodTime);
            // Cleared and rebuilt on each call: a title, this bike's sub AI and fitness, every
            // bike's fitness on one line, then one line per sub AI.
            evoStringBuilder.Length = 0;
            evoStringBuilder.AppendFormat("Evolution\n");
            if (currentSubAI != null)
            {
                evoStringBuilder.AppendFormat("{0}, Bike {1} Id {2} It {3} F ({4}) {5} (({6}) {7:d2}:{8:d2})\n",
                    aIType, id, currentSubAI.id, currentSubAI.iteration, (int)currentSubAI.fitness, (int)fitness, tf.iteration, min, sec);
            }
            else
            {
                evoStringBuilder.AppendFormat("{0}, Bike {1} Id {2} (({3}) {4:d2}:{5:d2})\n",
                    aIType, id, (int)fitness, tf.iteration, min, sec);
            }
            for (int i = 0; i < tf.bikes.Count; i++)
            {
                evoStringBuilder.AppendFormat("{0} ", (int)tf.bikes[i].fitness);
            }
            evoStringBuilder.AppendFormat("\n");
            for (int i = 0; i < tf.subAIs.Count; i++)
            {
                evoStringBuilder.AppendFormat("SubAI {0} Id {1} It {2} U {3} F {4} \n", i, tf.subAIs[i].id, tf.subAIs[i].iteration, tf.subAIs[i].used, (int)tf.subAIs[i].fitness);
            }
            tf.DrawText(evoStringBuilder, new Vector2(250, 47f), Color.White, FontEnum.Small);
            tf.FlushText();
        }

        internal void UpdateAI(float deltaTime)
        {
            // Forwards to tf.UpdateAI with this bike's AI name.
            tf.UpdateAI(aIName, deltaTime);
        }

        #region Fitness Iterations

        internal void UpdateFitnessA()
        {
            // Bots fold the run's fitness into their sub AI's running mean and mark it unused.
            // Example: a mean of 10 over 3 iterations and a new run of 30 give 10 + (30 - 10)/4 =
            // 15, and the iteration count becomes 4.
            if (!IsPlayer)
            {
                currentSubAI.fitness += (1.0f / // run through a moving average filter
                    ((float)(currentSubAI.iteration + 1)) * // k/N
                    (fitness - currentSubAI.fitness)); // like x1 = x0 + 1/k+1 * (xk+1 - x0)
                currentSubAI.iteration++;
                currentSubAI.used = 0;
            }
            // Every caller, player or bot, starts a new fitness run.
            NewFitness();
        }

        internal void UpdateFitnessB()
        {
            // An explorer whose sub AI now beats the first entry of tf.subAIs replaces that entry,
            // and the list is sorted again so its order holds.
            if (aIType == AIType.Explorer &&
                currentSubAI.fitness > tf.subAIs[0].fitness)
            {
                tf.subAIs[0] = currentSubAI;
                tf.subAIs.Sort();
            }
        }

        /// <summary>
        /// Set by NewFitness. The next NewLap skips its lap time, since that lap began under a
        /// different sub AI.
        /// </summary>
        private bool ignoreNextLapTime;
        private void NewFitness()
        {
            fitness = 0;
            ignoreNextLapTime = true;
        }
        #endregion

        internal void UpdateType()
        {
            // Players and Bot_UseBest load the best sub AI, and other bots ask tf.GetSubAI using
            // explorer and exploiter. Only bots increase the sub AI's used count.
            switch (controlType)
            {
                case ControlType.Player:
                    currentSubAI = tf.GetBestSubAI(out aIType);
                    break;
                case ControlType.Bot_UseBest:
                    currentSubAI = tf.GetBestSubAI(out aIType);
                    currentSubAI.used++;
                    break;
                default:
                    currentSubAI = tf.GetSubAI(explorer, exploiter, out aIType);
                    currentSubAI.used++;
                    break;
            }
            // index is reset between the two calls so each starts at the beginning of its array:
            // first the sub AI weights, then tf.normalizers with the flag pair that
            // GetWeights(false, true) used to produce them in ProcessFile.
            int index = 0;
            neuralNet.PutWeights(currentSubAI.weights, ref index, true, false);
            index = 0;
            neuralNet.PutWeights(tf.normalizers, ref index, false, true);
        }

        #region Neural net
        private float GetReward(EventType e, float value)
        {
            // Events with no case here, NewLap and Finish, give 0.
            float reward = 0;
            switch (e)
            {
                case EventType.PassedWayPoint:
                    {
                        // Waypoints flagged as gates earn passGatePoint, others passWayPoint.
                        // value is the crossing's distance from the centre as a fraction of half
                        // the window. The full reward applies below wayPointWidthRatio[0], falls
                        // linearly to 0 at wayPointWidthRatio[1], and is 0 beyond that. Example:
                        // ratios 0.5 and 1 with value 0.75 give half the reward.
                        float maxReward = current.dirtBike.GetWayPointGate(current.wayPointId, 0) ? RewardParams.passGatePoint : RewardParams.passWayPoint;
                        if (value < RewardParams.wayPointWidthRatio[0])
                        {
                            reward = maxReward;
                        }
                        else if (value < RewardParams.wayPointWidthRatio[1])
                        {
                            reward = maxReward * (1 - (value - RewardParams.wayPointWidthRatio[0]) / (RewardParams.wayPointWidthRatio[1] - RewardParams.wayPointWidthRatio[0]));
                        }
                        else
                        {
                            reward = 0;
                        }
                    }
                    break;
                case EventType.MissedWayPoint:
                    reward = RewardParams.missWayPoint;
                    break;
                case EventType.Crashed:
                    reward = RewardParams.crash;
                    break;
                case EventType.Respawned:
                    reward = RewardParams.respawn;
                    break;
            }
            return reward;
        }

        internal void NewEvent(EventType e, float value)
        {
            // Every event adds its reward first; the switch below handles only finishing and laps.
            fitness += GetReward(e, value);
            switch (e)
            {
                case EventType.Finish:
                    // Only the first Finish counts. UpdateRaceResult runs before raceIsFinished is
                    // set, and then UpdateLaps writes the final lap text.
                    if (!raceIsFinished)
                    {
                        finalRank = ps.rc.GetRank(this);
                        UpdateRaceResult();
                        raceIsFinished = true;
                        UpdateLaps();
                        // In a race, the player hears a congratulation for first place and a
                        // random take announcing the rank. Control then passes to Bot_UseBest, so
                        // the AI drives the bike after the finish.
                        if (IsPlayer && tf.userChoice.selectedActivity == Activity.Race)
                        {
                            if (finalRank == 1)
                            {
                                ps.rc.AddMenuSound(new MenuSound(congratulation, tf.userChoice.VolumeVoice));
                            }
                            // youPlaced is 4 ranks by 2 takes, so finalRank 2 picks row 1 and a
                            // random take.
                            ps.rc.AddMenuSound(new MenuSound(youPlaced[finalRank - 1, TF.autoRand.Next(2)], tf.userChoice.VolumeVoice));
                            controlType = ControlType.Bot_UseBest;
                        }
                    }
                    break;
                case EventType.NewLap:
                    // gateTimes still holds the lap just completed, so its count is the number of
                    // laps done. Example with 3 laps: after lap 1 (count 1) the checkpoint voice
                    // plays, after lap 2 (count 2) the final-lap voice plays, and after lap 3
                    // nothing plays.
                    if (IsPlayer && tf.userChoice.selectedActivity == Activity.Race)
                    {
                        if (gateTimes.Count != tf.userChoice.selectedNumLaps)
                        {
                            if (gateTimes.Count == tf.userChoice.selectedNumLaps - 1)
                            {
                                SoundEffectInstance finalLap = finalLaps[TF.autoRand.Next(3)].CreateInstance();
                                finalLap.Volume = tf.userChoice.VolumeVoice;
                                finalLap.Play();
                            }
                            else
                            {
                                ps.rc.AddMenuSound(new MenuSound(tf.GetSoundInstancer(SoundEnum.Voice_CheckPoint), tf.userChoice.VolumeVoice));
                            }
                        }
                    }
                    // value is the completed lap's time. With a sub AI, it updates the sub AI's
                    // running mean lap time the same way fitness is averaged, unless the lap began
                    // under another sub AI.
                    tf.lapTimes.Add(value);
                    if (currentSubAI != null)
                    {
                        if (ignoreNextLapTime)
                        {
                            TF.Msg("NewLap {0}; lap started by another sub AI.\n", currentSubAI.id);
                            ignoreNextLapTime = false;
                        }
                        else
                        {
                            TF.Msg("NewLap {0} {1} {2} {3}.\n", currentSubAI.id, value, currentSubAI.lapTime, currentSubAI.numLaps);
                            currentSubAI.lapTime += (1.0f / // run through a moving average filter
                                ((float)(currentSubAI.numLaps + 1)) * // k/N
                                (value - currentSubAI.lapTime)); // like x1 = x0 + 1/k+1 * (xk+1 - x0)
                            currentSubAI.numLaps++;
                        }
                    }
                    break;
            }
        }

        private Matrix GetForwardTransform(Vector3 BikeDir1, Vector3 BikeVel, Vector3 BikePos)
        {
            Vector3 front;
            // The heading comes from the velocity once the bike moves faster than 100 along its
            // facing, otherwise from the facing itself; Z is dropped so the frame stays level.
            bool moving = Vector3.Dot(BikeDir1, BikeVel) > 100;
            if (!moving)
            {
                front = BikeDir1;
            }
            else
            {
                front = BikeVel;
            }
            front.Z = 0;
            front.Normalize();
            Vector3 up = Vector3.UnitZ;
            Vector3 right = Vector3.Cross(front, up);
            right.Normalize();
            // Rows are right, level front, world Z and the bike position, so the inverse maps
            // world points into a heading-aligned frame.
            return new Matrix(
                right.X, right.Y, right.Z, 0,
                front.X, front.Y, front.Z, 0,
                up.X, up.Y, up.Z, 0,
                BikePos.X, BikePos.Y, BikePos.Z, 1);
        }

        private void GetInputs(float[] inputs, Sample sample, bool render)
        {
            // Writes 6 + 4 × groundSampleCDist.Length + groundSampleAPos.Length + 2 values, which
            // must fit in the array passed (AIParams.numInputs elements). In order: the right and
            // front vectors in the heading frame; for each track distance, the local position of
            // the track point and a gate flag; the terrain heights; then speed and vertical speed.
            int index = 0;
            Matrix forwardTransform = GetForwardTransform(sample.front, sample.vel, sample.pos);
            Matrix inverseTransform = Matrix.Invert(forwardTransform);
            Vector3 local = Vector3.TransformNormal(sample.right, inverseTransform);
            inputs[index++] = local.X;
            inputs[index++] = local.Y;
            inputs[index++] = local.Z;
            local = Vector3.TransformNormal(sample.front, inverseTransform);
            inputs[index++] = local.X;
            inputs[index++] = local.Y;
            inputs[index++] = local.Z;
            for (int i = 0; i < AIParams.groundSampleCDist.Length; i++)
            {
                // Track points at fixed distances along the path from the sample's waypoint,
                // expressed in the heading frame. Render mode draws them 200 units up with their
                // direction.
                float distance = AIParams.groundSampleCDist[i];
                Vector3 position = sample.dirtBike.GetWayPointPosition(sample.wayPointId, distance);
                Vector3 localPosition = Vector3.Transform(position, inverseTransform);
                bool gate = sample.dirtBike.GetWayPointGate(sample.wayPointId, distance);
                inputs[index++] = localPosition.X;
                inputs[index++] = localPosition.Y;
                inputs[index++] = localPosition.Z;
                inputs[index++] = gate ? 1 : 0;
                if (render)
                {
                    Vector3 direction = sample.dirtBike.GetWayPointDirection(sample.wayPointId, distance);
                    position.Z += 200;
                    tf.immediate.DrawVertex(position, 100, gate ? Color.Yellow : Color.White);
                    tf.immediate.DrawLine(position, position + direction * 150, Color.Red);
                }
            }
            for (int i = 0; i < AIParams.groundSampleAPos.Length; i++)
            {
                // Fixed sample points around the bike, placed by the heading frame. Each input is
                // the terrain height there minus the bike's height, clamped to ±maxDeltaHeight.
                Vector3 groundPosition = Vector3.Transform(AIParams.groundSampleAPos[i], forwardTransform);
                groundPosition.Z = sample.dirtBike.GetHeight(groundPosition.X, groundPosition.Y) - sample.pos.Z;
                groundPosition.Z = TF.Clamp(-AIParams.maxDeltaHeight, groundPosition.Z, AIParams.maxDeltaHeight);
                inputs[index++] = groundPosition.Z;
                if (render)
                {
                    // Drawing uses the absolute terrain height plus 200, not the clamped input.
                    groundPosition.Z = sample.dirtBike.GetHeight(groundPosition.X, groundPosition.Y) + 200;
                    tf.immediate.DrawVertex(groundPosition, 100, Color.Yellow);
                }
            }
            // The last two inputs are raw speed and vertical speed.
            float speed = sample.vel.Length();
            inputs[index++] = speed;
            inputs[index++] = sample.vel.Z;
        }

        private void GetDecisionFromOutputs(float[] outputs, ref Sample sample)
        {
            // Outputs 0, 1 and 2 map to turn, accelerate and balance, each clamped to -1..1, in
            // the same order GetOutputsFromDecision returns.
            sample.turn = outputs[0];
            sample.accelerate = outputs[1];
            sample.balance = outputs[2];
            sample.turn = TF.Clamp(-1, sample.turn, 1);
            sample.accelerate = TF.Clamp(-1, sample.accelerate, 1);
            sample.balance = TF.Clamp(-1, sample.balance, 1);
        }

        internal static float[] GetOutputsFromDecision(Sample sample)
        {
            return new float[] { sample.turn, sample.accelerate, sample.balance };
        }

        #endregion

        internal BikeState State
        {
            get
            {
                return state;
            }
        }

        #endregion

        #region  Loading Graphics and Animations

        private bool progressBar;
        private int numFilesLoaded;

        protected void Progress(string name)
        {
            // Only the first 20% of the progress bar is spread over the loading steps, over 44 of
            // them. That is the number of Progress calls when the first bike is a player: two
            // model names, 22 animations and 20 voice clips. Example: after 22 files the bar is at
            // 10.
            if (progressBar)
            {
                tf.Progress(20f * numFilesLoaded / 44f, string.Format("Loading {0}", name));
                ++numFilesLoaded;
            }
        }

        internal SkinnedModel.Animation AddAnimation(string name, BikeAnimation bikeAnimation)
        {
            // trick defaults to true here; only pose0 is added with false.
            name = "Models/Animations/" + name;
            Progress(name);
            return man.AddAnimation(name, (int)bikeAnimation, true);
        }
        internal SkinnedModel.Animation AddAnimation(string name, BikeAnimation bikeAnimation, bool trick)
        {
            name = "Models/Animations/" + name;
            Progress(name);
            return man.AddAnimation(name, (int)bikeAnimation, trick);
        }

        internal void StartAnimation(BikeAnimation bikeAnimation, bool transition)
        {
            if (transition)
            {
                man.StartAnimation((int)bikeAnimation);
            }
            else
            {
                man.StartAnimationNoTransition((int)bikeAnimation);
            }
        }

        internal void StartAnimation(int nId, bool transition)
        {
            BikeAnimation bikeAnimation = (BikeAnimation)nId;
            // An id of 0 or below, or of NUM or above, falls back to Pose0.
            if (nId <= 0 || nId >= (int)BikeAnimation.NUM)
                bikeAnimation = BikeAnimation.Pose0;
            if (transition)
            {
                man.StartAnimation((int)bikeAnimation);
            }
            else
            {
                man.StartAnimationNoTransition((int)bikeAnimation);
            }
        }

        internal SkinnedModel.Animation GetAnimation(BikeAnimation bikeAnimation)
        {
            return man.GetAnimation((int)bikeAnimation);
        }

        internal void SetBindPose(BikeAnimation bikeAnimation, float time)
        {
            man.SetBindPose((int)bikeAnimation, time);
        }

        #endregion

        internal int DistanceTravelled
        {
            get
            {
                // Completed laps times NumWayPoints, plus the current waypoint index. Example: 3
                // gate entries, 200 waypoints and waypoint 50 give 2 × 200 + 50 = 450.
                return (Math.Max(gateTimes.Count - 1, 0) * current.dirtBike.NumWayPoints + current.wayPointId);
            }
        }

        internal Vector3 prevObjectPos = new Vector3();

        internal void JustPassedWayPoint(float ratio, bool passed)
        {
            // Rewards and penalties count only while Controlled; the waypoint index and lap
            // bookkeeping advance in every state.
            if (state == BikeState.Controlled)
            {
                if (passed)
                {
                    NewEvent(EventType.PassedWayPoint, ratio);
                }
                else
                {
                    NewEvent(EventType.MissedWayPoint, ratio);
                }
            }

            current.wayPointId++;
            // At the end of the list, a closed track wraps to the chrono line waypoint and an open
            // one finishes.
            if (current.wayPointId == current.dirtBike.NumWayPoints)
            {
                if (current.dirtBike.TrackIsClosed)
                {
                    current.wayPointId = current.dirtBike.ChronoLineWaypointId;
                }
                else
                {
                    NewEvent(EventType.Finish, 0);
                }
            }
            // Leaving the chrono line waypoint starts a lap: the running lap, if any, is reported
            // as NewLap, then a new zero entry is added. With N laps the start crossing adds the
            // first entry, so the crossing that makes the count N + 1 ends the race.
            if (current.wayPointId == current.dirtBike.ChronoLineWaypointId + 1)
            {
                if (gateTimes.Count > 0)
                {
                    NewEvent(EventType.NewLap, gateTimes[gateTimes.Count - 1]);
                }
                if (!raceIsFinished)
                {
                    gateTimes.Add(0);
                    UpdateHistory();
                    DumpLapTimes();
                }
                if (gateTimes.Count == tf.userChoice.selectedNumLaps + 1 && tf.userChoice.selectedActivity == Activity.Race)
                {
                    NewEvent(EventType.Finish, 0);
                }
            }
            // Only in-bounds passes refill the force-respawn timer.
            if (passed)
            {
                timeBeforeForceRespawn = TIMEBEFOREFORCERESPAWN;
            }
        }

        internal void DumpLapTimes()
        {
        }

        #region  the Bike

        /// <summary>
        /// bike and man are the two skinned meshes; their frames, looked up by name, own the bodies
        /// and geoms.
        /// </summary>
        protected SkinnedModel.Mesh bike;
        protected SkinnedModel.Mesh man;

        /// <summary>
        /// Saved body transforms per frame index, sized in baseBike; see saveBodies.
        /// </summary>
        protected Matrix[] manBodyTransforms;
        protected Matrix[] bikeBodyTransforms;

        internal DirtBike DirtBike
        {
            get { return current.dirtBike; }
            set { current.dirtBike = value; }
        }

        /// <summary>
        /// Joint groups enabled and disabled as a whole by SetState and Update: the AMotor, bike
        /// parts, rider muscles, posture constraints, hand grips, and the ragdoll set used when
        /// crashed.
        /// </summary>
        protected JointGroup jgAMotor;
        protected JointGroup jgBikeWheels;
        protected JointGroup jgBikeFork;
        protected JointGroup jgBikeBrakes;
        protected JointGroup jgMusclesLowerBody;
        protected JointGroup jgConstraintsUpperBody;
        protected JointGroup jgConstraintsHands;
        protected JointGroup jgMusclesUpperBody;
        protected JointGroup jgRagDoll;

        /// <summary>
        /// Joints kept by name because they are adjusted after creation: stops, suspension and
        /// steering stops, brake locks and the AMotor.
        /// </summary>
        protected Universal rightShoulderCrash;
        protected Universal leftShoulderCrash;
        protected AMotor aMotor;
        protected Hinge2 backwheel;
        protected Hinge2 frontwheel;
        protected FixedOrientation rearbrake;
        protected FixedOrientation frontbrake;
        protected Ball leftFootPeg;
        protected Ball rightFootPeg;
        protected Ball Fork;
        protected Ball Fork2;

        protected FixedOrientation leftShoulder2;
        protected FixedOrientation rightShoulder2;

        /// <summary>
        /// False until baseBike has built the bodies and joints; until then the Transform setter
        /// skips the terrain test, joint resets and skid marks.
        /// </summary>
        protected bool physicsReady;

        internal BikeState state;

        /// <summary>
        /// Geoms created by ps.rc for this bike and rider, moved on each UpdateTransSceneGeoms
        /// call.
        /// </summary>
        private List<Geom> transSceneBike;
        private List<Geom> transSceneMan;

        /// <summary>
        /// Sphere of radius 150, not added to any space, used only to probe the space when placing
        /// the bike.
        /// </summary>
        private Geom respawnTestSphere;
        /// <summary>
        /// Rotation applied to every body's linear velocity on each Controlled frame, built from
        /// the yaw input.
        /// </summary>
        internal Matrix velocityRotation;
        /// <summary>
        /// Steering input after rate limiting; it follows Turn by at most ThumbSticksLeftXSpeed per
        /// second.
        /// </summary>
        private float ThumbSticksLeftXPos;

        /// <summary>
        /// bikeId is the grid slot given by Init and can differ from id, the index in tf.bikes.
        /// </summary>
        protected int bikeId;
        protected int numBikes;
        /// <summary>
        /// Start delay counted down while Stopped; hackTimeStraight is how long bots keep halving
        /// their steering.
        /// </summary>
        float timeBeforeStart;
        float hackTimeStraight;
        /// <summary>
        /// Contact state and pitch at the last ground/air change, compared at the next change to
        /// count flips.
        /// </summary>
        bool wasInContactWithGround;
        float previousPitch;
        /// <summary>
        /// Counts down on each Update. It is set to 1 s on entering Controlled and 2 s on entering
        /// Crashed, blocking stopping and respawning right after a change.
        /// </summary>
        float transitionTime;
        /// <summary>
        /// 0 on the ground, rising to 1 well above it; it drives Traction, engine pitch and the
        /// air-trick timer.
        /// </summary>
        float heightDrag;

        internal Bike(GalteZo tf, PhysicsScene ps, string bikeModelName, string manTextureName, string trainingSetName, string aIName, ControlType controlType, bool progressBar)
        {
            // Models, physics and sound come first. Registration follows, with id set to this
            // bike's index in tf.bikes.
            baseBike(tf, ps, bikeModelName, manTextureName, progressBar);
            id = tf.bikes.Count;
            tf.bikes.Add(this);
            // True only for the first bike constructed, which sets up the shared AIParams before
            // inputs is sized from them.
            if (tf.bikes[0] == this)
            {
                AIParams.Init();
            }
            inputs = new float[AIParams.numInputs];
            this.controlType = controlType;
            this.aIName = aIName;
            tf.SpecializeAI();
            tf.periodTime = EvoParams.periodTime;
            neuralNet = new NeuralNet(AIParams.numInputs, AIParams.numOutputs, AIParams.numHiddenLayers, AIParams.numNeuronsPerHiddenLayer, AIParams.activationMultiplier, AIParams.activationResponse);
            // The first bike handles the mode-specific setup and always returns from this switch;
            // the switch after it runs only for later bikes.
            if (tf.bikes[0] == this)
            {
                switch (this.controlType)
                {
                    case ControlType.Player:
                        // Voice clips: eight crash cries, a congratulation, three final-lap calls,
                        // and "you placed" for ranks 1 to 4 in two takes each.
                        manSounds = new SoundEffectInstance[8];
                        for (char letter = 'A'; letter <= 'H'; letter++)
                        {
                            string soundName = "Sound/Voice/Argh ! " + letter.ToString();
                            manSounds[letter - 'A'] = tf.Content.Load<SoundEffect>(soundName).CreateInstance();
                            Progress(soundName);
                        }
                        manEmitter = tf.soundEngine.Emitters.GetInstance();
                        string congratulationName = "Sound/Voice/Congratulations B";
                        congratulation = tf.Content.Load<SoundEffect>(congratulationName);
                        Progress(congratulationName);
                        finalLaps = new SoundEffect[3];
                        for (char letter = 'A'; letter <= 'C'; letter++)
                        {
                            string soundName = "Sound/Voice/Gentlemen this is your final lap " + letter.ToString();
                            finalLaps[letter - 'A'] = tf.Content.Load<SoundEffect>(soundName);
                            Progress(soundName);
                        }
                        youPlaced = new SoundEffect[4, 2];
                        for (char letter = 'A'; letter <= 'B'; letter++)
                        {
                            for (int rank = 0; rank < 4; rank++)
                            {
                                string soundName = "Sound/Voice/You placed " + (1 + rank).ToString() + " " + letter.ToString();
                                youPlaced[rank, letter - 'A'] = tf.Content.Load<SoundEffect>(soundName);
                                Progress(soundName);
                            }
                        }
                        // In the track editor the bike gets no AI weights and no training file.
                        if (tf.RunningInTrackEditor)
                        {
                            return;
                        }
                        // In a race the player's network is loaded too, so it can drive after the
                        // finish; recording opens the training-set file.
                        switch (tf.userChoice.selectedActivity)
                        {
                            case Activity.Race:
                                tf.Serialize(aIName, false);
                                UpdateType();
                                break;
                            case Activity.SaveTrainingSet:
                                SaveTrainingSet(trainingSetName);
                                break;
                        }
                        return;
                    case ControlType.Bot_ReplayTrainingSet:
                    case ControlType.Bot_GenerateEvoFromTrainingSet:
                        // numSamples, the file length divided by the sample size, is the iteration
                        // count handed to the Process. ProcessFile returns false when reading
                        // fails.
                        input = new FileStream(trainingSetName, FileMode.Open, FileAccess.Read);
                        int numSamples = (int)input.Length / Sample.SizeInFile;
                        br = new BinaryReader(input);
                        dirtBike = null;
                        tf.AddProcess(new Process(ProcessFile, null, 1000, numSamples, ""));
                        return;
                    case ControlType.Bot_UseEvo:
                        // Loads the AI by name, then picks this bot's sub AI.
                        tf.Serialize(aIName, false);
                        UpdateType();
                        return;
                    default:
                        return;
                }
            }
            switch (this.controlType)
            {
                // Here tf.bikes holds at least two bikes, so a Player that is not the first bike
                // is driven as Bot_UseBest.
                case ControlType.Player:
                    if (tf.bikes.Count == 1)
                    {
                        return;
                    }
                    this.controlType = ControlType.Bot_UseBest;
                    tf.Serialize(aIName, false);
                    UpdateType();
                    break;
                case ControlType.Bot_UseEvo:
                case ControlType.Bot_UseBest:
                    tf.Serialize(aIName, false);
                    UpdateType();
                    break;
            }
        }

        private bool ProcessFile(object data, int i, int numIterations, StringBuilder stringBuilder)
        {
            int recordType = 0;
            try
            {
                // Each call reads one record. A failure to read the tag ends the file: the reader
                // is dropped, the file is closed and, in generation mode, the training steps are
                // queued.
                recordType = br.ReadInt32();
            }
            catch
            {
                br = null;
                dirtBike = null;
                input.Close();
                if (controlType == ControlType.Bot_GenerateEvoFromTrainingSet)
                {
                    // Normalizer ranges come from the min and max that ModifyMinMax collected over
                    // every sample. The queue then normalizes inputs, trains and stores each sub
                    // AI by back propagation, saves the AI and refreshes the bike types, in that
                    // order.
                    tf.normalizers = neuralNet.GetWeights(false, true);
                    tf.AddProcess(new Process(tf.NormalizeInputs, neuralNet, 1000, tf.samples.Count, "Normalizing inputs..."));
                    for (int subAI = 0; subAI < EvoParams.numSubAIs; subAI++)
                    {
                        tf.AddProcess(new Process(tf.BackPropagation, neuralNet, 100, AIParams.numIterations, string.Format("BackPropagation SubAI {0}...", subAI)));
                        tf.AddProcess(new Process(tf.SaveWeightsToSubAI, neuralNet, 1, 1, "SaveWeightsToSubAI..."));
                    }
                    tf.AddProcess(new Process(tf.Save, aIName, 1, 1, "Save..."));
                    tf.AddProcess(new Process(tf.UpdateTypes, null, 1, 1, "UpdateTypes..."));
                }
                return false;
            }
            // Tag 1 is a header: the track name, then the sample version, which is skipped. Any
            // other tag is a sample of that track.
            if (recordType == 1)
            {
                string trackName = br.ReadString();
                br.ReadInt32();
                // The track is read from tracks/<name>.tra and its terrain built the first time it
                // appears; the stream is closed at the end of this block.
                if (!dirtBikes.TryGetValue(trackName, out dirtBike))
                {
                    using Stream trackStream = new FileStream("tracks/" + trackName + ".tra", FileMode.Open, FileAccess.Read);
                    dirtBike = new DirtBike(tf, null);
                    dirtBike.ReadFromStream(trackStream);
                    dirtBike.CreateTerrain();
                    dirtBikes.Add(trackName, dirtBike);
                }
                stringBuilder.Length = 0;
                stringBuilder.AppendFormat("Processing file {0}.tra...", trackName);
            }
            else
            {
                // Inputs are computed now against the loaded track and widen the network's input
                // ranges; the sample is stored for training or replay.
                Sample sample = new Sample();
                sample.dirtBike = dirtBike;
                sample.Read(br);
                sample.inputs = new float[AIParams.numInputs];
                GetInputs(sample.inputs, sample, false);
                neuralNet.ModifyMinMax(sample.inputs);
                tf.samples.Add(sample);
            }
            return true;
        }

        private void baseBike(GalteZo tf, PhysicsScene ps, string bikeModelName, string manTextureName, bool progressBar)
        {
            // Order matters: sound and cached delegates first, then meshes and animations, physics
            // shapes, bodies and masses, frame merges and joints, and finally state, joint
            // stiffness and HUD text.
            this.tf = tf;
            this.ps = ps;
            this.progressBar = progressBar;
            numFilesLoaded = 0;
            InitSound();
            InitActions();
            Progress(bikeModelName);
            bike = new SkinnedModel.Mesh(tf, ps, bikeModelName, null);
            bike.Instantiate();
            bike.Density = 0.001f;
            bike.SetFlags(SkinnedModel.Mesh.Flags.CastShadows | SkinnedModel.Mesh.Flags.ReceiveShadows | SkinnedModel.Mesh.Flags.Skinned | SkinnedModel.Mesh.Flags.Physics);
            bike.SetupLighting();
            Progress(manTextureName);
            // An empty texture name selects the bot rider model; otherwise the other model is used
            // with the given texture.
            if (manTextureName == "")
            {
                man = new SkinnedModel.Mesh(tf, ps, "Models/BikesAndBikers/C_Orange_Bot", null);
            }
            else
            {
                man = new SkinnedModel.Mesh(tf, ps, "Models/BikesAndBikers/C_Orange", null);
                man.ReplacementTexture = tf.SafeLoad<Texture2D>(manTextureName);
            }
            man.Instantiate();
            man.Density = 0.00015f;
            man.SetFlags(SkinnedModel.Mesh.Flags.CastShadows | SkinnedModel.Mesh.Flags.ReceiveShadows | SkinnedModel.Mesh.Flags.Skinned | SkinnedModel.Mesh.Flags.Physics);
            man.SetupLighting();

            // pose0 is the non-trick base pose, and its frame 0 becomes the bind pose.
            AddAnimation("pose0", BikeAnimation.Pose0, false);
            SetBindPose(BikeAnimation.Pose0, 0);
            GetAnimation(BikeAnimation.Pose0).speed = 0.1f;
            AddAnimation("Left", BikeAnimation.Left);
            GetAnimation(BikeAnimation.Left).speed = 1.5f;
            AddAnimation("Right", BikeAnimation.Right);
            GetAnimation(BikeAnimation.Right).speed = 1.5f;
            AddAnimation("LeftStop", BikeAnimation.LeftStop);
            AddAnimation("RightStop", BikeAnimation.RightStop);
            AddAnimation("stand", BikeAnimation.stand);
            AddAnimation("barhop", BikeAnimation.barhop);
            AddAnimation("Barney", BikeAnimation.Barney);
            AddAnimation("fishwrap", BikeAnimation.fishwrap);
            AddAnimation("splitsX", BikeAnimation.splitsX);
            AddAnimation("splits", BikeAnimation.splits);
            AddAnimation("lazyboy", BikeAnimation.lazyboy);
            GetAnimation(BikeAnimation.lazyboy).speed = 0.5f;
            AddAnimation("skurfer", BikeAnimation.skurfer);
            AddAnimation("twist", BikeAnimation.twist);
            // no_nacnac reuses the barhop clip at half speed.
            AddAnimation("barhop", BikeAnimation.no_nacnac);
            GetAnimation(BikeAnimation.no_nacnac).speed = 0.5f;
            AddAnimation("Doublecancan2", BikeAnimation.Doublecancan2);
            AddAnimation("seatgrab", BikeAnimation.seatgrab);
            GetAnimation(BikeAnimation.seatgrab).speed = 0.75f;
            AddAnimation("superman", BikeAnimation.superman);
            AddAnimation("tailgrab", BikeAnimation.tailgrab);
            AddAnimation("CliffHanger", BikeAnimation.CliffHanger);
            GetAnimation(BikeAnimation.CliffHanger).speed = 0.75f;
            AddAnimation("saranwrap", BikeAnimation.saranwrap);
            AddAnimation("saranwrap2", BikeAnimation.saranwrap2);
            StartAnimation(BikeAnimation.Pose0, true);
            // physicsReady is still false here, so this only places the meshes.
            Transform = Matrix.Identity;

            // Frames start with no shape, and only those named here get one; the wheels are
            // maximized and use ConeX shapes.
            bike.SetShapesType(ShapeType.None);
            bike["Corps_moto"].ShapeType = ShapeType.Box;
            bike["Corps_moto"].Lengths = new Vector3(25, 90, 50);
            bike["Corps_moto"].ShapeLocalTransform = Matrix.CreateTranslation(0, -5, 0);
            bike["FourcheAr"].ShapeType = ShapeType.Box;
            bike["FourcheAr"].Density /= 7.25f;
            bike["AmortisseursAv"].ShapeType = ShapeType.Box;
            bike["AmortisseursAv"].Density /= 1.25f;
            bike["Rear"].ShapeType = ShapeType.Sphere;
            bike["Rear"].Lengths = new Vector3(10, 10, 10);
            bike["Rear"].ShapeLocalTransform = Matrix.CreateTranslation(0, -15, 20);
            bike["GuidonFourche"].ShapeType = ShapeType.Box;
            bike["GuidonFourche"].NoFillGaps();
            // The handlebar box is recentred on X and flattened to 1 unit along Y.
            Matrix handleBarTransform = bike["GuidonFourche"].ShapeLocalTransform;
            handleBarTransform.M41 = 0;
            bike["GuidonFourche"].ShapeLocalTransform = handleBarTransform;
            Vector3 handleBarLengths = bike["GuidonFourche"].Lengths;
            handleBarLengths.Y = 1;
            bike["GuidonFourche"].Lengths = handleBarLengths;
            bike["Poign_eG"].ShapeType = ShapeType.Sphere;
            bike["Poign_eG"].MaximizeNoFillGaps();
            bike["Poign_eD"].ShapeType = ShapeType.Sphere;
            bike["Poign_eD"].MaximizeNoFillGaps();
            bike["RoueAv"].Maximize();
            bike["RoueAv"].ShapeType = ShapeType.ConeX;
            bike["RoueAr"].Maximize();
            bike["RoueAr"].ShapeType = ShapeType.ConeX;
            bike.CreateShapes(Color.Yellow);
            bike.CreateSelectionShapes();
            bike.CreateGeoms(ps.space, ps.threadVariables);
            bike.CreateBodies(ps.world);

            // Both wheels get the same wheel mass.
            Mass mass = new Mass();
            mass.SetMassWheel(0.002f, 43, 35, 2);
            bike["RoueAv"].body.Mass = mass;
            mass = new Mass();
            mass.SetMassWheel(0.002f, 43, 35, 2);
            bike["RoueAr"].body.Mass = mass;
            // The main frame's mass is a box whose centre sits at (0, 66, 30) from the rear wheel
            // in world space, converted into the main frame's local space for Translate.
            mass = new Mass();
            mass.SetBox(0.00075f, new dVector3(20, 90, 30));
            Vector3 centerOffset = new Vector3(0, 66, 30);
            Matrix rearWheelTransform = bike["RoueAr"].ShapeWorldTransform;
            Vector3 centerOfMass = centerOffset + rearWheelTransform.Translation;
            Matrix inverseMainFrame = Matrix.Invert(bike["Corps_moto"].PhysicsTransform);
            Vector3 localCenterOfMass = Vector3.Transform(centerOfMass, inverseMainFrame);
            mass.Translate((dVector3)localCenterOfMass);
            bike["Corps_moto"].body.Mass = mass;
            // These three frames keep their bodies but do not collide.
            bike["FourcheAr"].geoms[0].IsEnabled = false;
            bike["AmortisseursAv"].geoms[0].IsEnabled = false;
            bike["GuidonFourche"].geoms[0].IsEnabled = false;

            // Rider shapes: spheres for the trunk, head, shoulders, hands and feet, and boxes for
            // the limbs.
            man.SetShapesType(ShapeType.None);
            man["Abdomen"].ShapeType = ShapeType.Sphere;
            man["Torse"].ShapeType = ShapeType.Sphere;
            man["Torse"].Density /= 2;
            man["Cou"].ShapeType = ShapeType.Sphere;
            man["Tete"].ShapeType = ShapeType.Sphere;
            man["EpauleG"].ShapeType = ShapeType.Sphere;
            man["BrasG"].ShapeType = ShapeType.Box;
            man["BrasG"].Lengths = new Vector3(42, 10, 10);
            man["AvBrasG"].ShapeType = ShapeType.Box;
            man["AvBrasG"].Lengths = new Vector3(40, 9, 9);
            man["DoigtG"].ShapeType = ShapeType.Sphere;
            man["EpauleD"].ShapeType = ShapeType.Sphere;
            man["BrasD"].ShapeType = ShapeType.Box;
            man["BrasD"].Lengths = new Vector3(42, 10, 10);
            man["AvBrasD"].ShapeType = ShapeType.Box;
            man["AvBrasD"].Lengths = new Vector3(40, 9, 9);
            man["DoigtD"].ShapeType = ShapeType.Sphere;
            man["Bassin"].ShapeType = ShapeType.Sphere;
            man["CuisseG"].ShapeType = ShapeType.Box;
            man["TibiaG"].ShapeType = ShapeType.Box;
            man["TalonG"].ShapeType = ShapeType.Sphere;
            man["PiedG"].ShapeType = ShapeType.Sphere;
            man["PiedG"].Lengths = new Vector3(7, 7, 7);
            man["CuisseD"].ShapeType = ShapeType.Box;
            man["TibiaD"].ShapeType = ShapeType.Box;
            man["TalonD"].ShapeType = ShapeType.Sphere;
            man["PiedD"].ShapeType = ShapeType.Sphere;
            man["PiedD"].Lengths = new Vector3(7, 7, 7);
            man.CreateShapes(Color.Red);
            man.CreateSelectionShapes();
            man.CreateGeoms(ps.space, ps.threadVariables);
            man.CreateBodies(ps.world);

            // Frame.Merge groups lower legs with heels and feet, forearms with fingers, neck with
            // head, torso with shoulders, the main frame with Rear, and the handlebar with both
            // grips.
            SkinnedModel.Frame.Merge(new SkinnedModel.Frame[] { man["TibiaD"], man["TalonD"], man["PiedD"] });
            SkinnedModel.Frame.Merge(new SkinnedModel.Frame[] { man["TibiaG"], man["TalonG"], man["PiedG"] });
            SkinnedModel.Frame.Merge(new SkinnedModel.Frame[] { man["AvBrasD"], man["DoigtD"] });
            SkinnedModel.Frame.Merge(new SkinnedModel.Frame[] { man["AvBrasG"], man["DoigtG"] });
            SkinnedModel.Frame.Merge(new SkinnedModel.Frame[] { man["Cou"], man["Tete"] });
            SkinnedModel.Frame.Merge(new SkinnedModel.Frame[] { man["Torse"], man["EpauleD"], man["EpauleG"] });
            SkinnedModel.Frame.Merge(new SkinnedModel.Frame[] { bike["Corps_moto"], bike["Rear"] });
            SkinnedModel.Frame.Merge(new SkinnedModel.Frame[] { bike["GuidonFourche"], bike["Poign_eG"], bike["Poign_eD"] });

            jgAMotor = new JointGroup();
            jgBikeFork = new JointGroup();
            jgBikeWheels = new JointGroup();
            jgBikeBrakes = new JointGroup();
            jgMusclesLowerBody = new JointGroup();
            jgConstraintsUpperBody = new JointGroup();
            jgConstraintsHands = new JointGroup();
            jgMusclesUpperBody = new JointGroup();
            jgRagDoll = new JointGroup();

            // Lower-body chain: each call adds a ball joint and an orientation joint between the
            // two frames.
            Attach(jgMusclesLowerBody, man["CuisseD"], man["TibiaD"]);
            Attach(jgMusclesLowerBody, man["CuisseG"], man["TibiaG"]);
            Attach(jgMusclesLowerBody, man["Bassin"], man["CuisseD"]);
            Attach(jgMusclesLowerBody, man["Bassin"], man["CuisseG"]);
            Attach(jgMusclesLowerBody, man["Abdomen"], man["Bassin"]);
            Attach(jgMusclesLowerBody, man["Abdomen"], man["Torse"]);
            Attach(jgMusclesLowerBody, man["Torse"], man["Cou"]);

            // AMotor attached to the main frame only (second body null), in Euler mode with axis 0
            // along world X and axis 2 along world Z. Update reads its angles X, Y and Z as pitch,
            // roll and yaw.
            aMotor = new AMotor(ps.world, jgAMotor);
            aMotor.Attach(bike["Corps_moto"].body, null);
            aMotor.SetAxis(0, 0, (dVector3)Vector3.UnitX);
            aMotor.SetAxis(2, 0, (dVector3)Vector3.UnitZ);
            aMotor.SetMode(AMotor.Mode.Euler);
            aMotor.SetParam(Joint.Param.Bounce4, 0);

            // The Fork ball's Data is switched to the front wheel frame, so setJoints anchors it
            // at the wheel rather than the handlebar; Fork2 stays anchored at the handlebar.
            Fork = Attach(jgBikeFork, bike["Corps_moto"], bike["GuidonFourche"]);
            Fork.Data = bike["RoueAv"];
            Fork2 = AttachBall(jgBikeFork, bike["Corps_moto"], bike["GuidonFourche"]);

            // Swing arm: a hinge about world X at the arm's origin, linking it to the main frame.
            Hinge swingArm = new Hinge(ps.world, jgBikeWheels);
            swingArm.Attach(bike["Corps_moto"].body, bike["FourcheAr"].body);
            swingArm.SetAnchor((dVector3)bike["FourcheAr"].WorldTransform.Translation);
            swingArm.SetAxis((dVector3)Vector3.UnitX);
            swingArm.Data = bike["FourcheAr"];

            // Axle balls tie each wheel to its arm or shock frame at the wheel centre.
            Ball rearAxle = new Ball(ps.world, jgBikeWheels);
            rearAxle.Attach(bike["FourcheAr"].body, bike["RoueAr"].body);
            rearAxle.Data = bike["RoueAr"];
            rearAxle.SetAnchor((dVector3)bike["RoueAr"].WorldTransform.Translation);

            Ball frontAxle = new Ball(ps.world, jgBikeWheels);
            frontAxle.Attach(bike["AmortisseursAv"].body, bike["RoueAv"].body);
            frontAxle.SetAnchor((dVector3)bike["RoueAv"].WorldTransform.Translation);
            frontAxle.Data = bike["RoueAv"];

            // Keeps the front shock frame at its current orientation relative to the handlebar.
            FixedOrientation frontFork = new FixedOrientation(ps.world, jgBikeWheels);
            frontFork.Attach(bike["AmortisseursAv"].body, bike["GuidonFourche"].body);
            frontFork.Set();

            // Hinge2 wheels: axis 1 is the steering axis and axis 2 the spin axis. The ±0.0025
            // stops hold the rear wheel straight, while the front stops are set to the steering
            // angle each frame. Suspension and stop ERP/CFM are replaced by SetJointsERPandCFM.
            backwheel = new Hinge2(ps.world, jgBikeWheels);
            backwheel.Attach(bike["Corps_moto"].body, bike["RoueAr"].body);
            backwheel.Data = bike["RoueAr"];
            backwheel.SetAnchor((dVector3)bike["RoueAr"].WorldTransform.Translation);
            backwheel.SetAxis1((dVector3)(-Vector3.UnitZ));
            backwheel.SetAxis2((dVector3)Vector3.UnitX);
            backwheel.SetParam(Joint.Param.SuspensionERP, 0.1f);
            backwheel.SetParam(Joint.Param.SuspensionCFM, 0.0011f);
            backwheel.SetParam(Joint.Param.LoStop, -0.0025f);
            backwheel.SetParam(Joint.Param.HiStop, 0.0025f);
            backwheel.SetParam(Joint.Param.StopERP, 0.99f);
            backwheel.SetParam(Joint.Param.StopCFM, 1e-09f);

            frontwheel = new Hinge2(ps.world, jgBikeWheels);
            frontwheel.Attach(bike["Corps_moto"].body, bike["RoueAv"].body);
            frontwheel.Data = bike["RoueAv"];
            frontwheel.SetAnchor((dVector3)bike["RoueAv"].WorldTransform.Translation);
            frontwheel.SetAxis1((dVector3)bike["GuidonFourche"].WorldTransform.Forward);
            frontwheel.SetAxis2((dVector3)Vector3.UnitX);
            frontwheel.SetParam(Joint.Param.SuspensionERP, 0.1f);
            frontwheel.SetParam(Joint.Param.SuspensionCFM, 0.0011f);
            frontwheel.SetParam(Joint.Param.LoStop, -0.0025f);
            frontwheel.SetParam(Joint.Param.HiStop, 0.0025f);
            frontwheel.SetParam(Joint.Param.StopERP, 0.99f);
            frontwheel.SetParam(Joint.Param.StopCFM, 1e-09f);

            // Brake locks: FixedOrientation joints holding each wheel's orientation to the main
            // frame, enabled only while Stopped.
            rearbrake = new FixedOrientation(ps.world, jgBikeBrakes);
            rearbrake.Attach(bike["Corps_moto"].body, bike["RoueAr"].body);
            rearbrake.Set();
            rearbrake.SetParam(Joint.Param.StopERP, 0.2f);
            rearbrake.SetParam(Joint.Param.StopCFM, 1e-07f);

            frontbrake = new FixedOrientation(ps.world, jgBikeBrakes);
            frontbrake.Attach(bike["Corps_moto"].body, bike["RoueAv"].body);
            frontbrake.Set();
            frontbrake.SetParam(Joint.Param.StopERP, 0.2f);
            frontbrake.SetParam(Joint.Param.StopCFM, 1e-07f);

            // Feet and hands are tied to the main frame in the muscle groups.
            rightFootPeg = Attach(jgMusclesLowerBody, bike["Corps_moto"], man["PiedD"]);
            leftFootPeg = Attach(jgMusclesLowerBody, bike["Corps_moto"], man["PiedG"]);

            Attach(jgMusclesUpperBody, man["Torse"], man["BrasD"]);
            Attach(jgMusclesUpperBody, man["Torse"], man["BrasG"]);
            Attach(jgMusclesUpperBody, man["BrasD"], man["AvBrasD"]);
            Attach(jgMusclesUpperBody, man["BrasG"], man["AvBrasG"]);
            Attach(jgMusclesUpperBody, bike["Corps_moto"], man["DoigtD"]);
            Attach(jgMusclesUpperBody, bike["Corps_moto"], man["DoigtG"]);

            // Shoulder and elbow universals limited to ±0.5 rad on both axes, enabled while
            // Controlled and not tricking.
            Universal rightShoulder = AttachUniversal(jgConstraintsUpperBody, man["Torse"], man["BrasD"], Vector3.UnitX, Vector3.UnitY);
            rightShoulder.SetStop(-0.5f, 0.5f);
            rightShoulder.SetStop2(-0.5f, 0.5f);
            Universal leftShoulder = AttachUniversal(jgConstraintsUpperBody, man["Torse"], man["BrasG"], Vector3.UnitX, Vector3.UnitY);
            leftShoulder.SetStop(-0.5f, 0.5f);
            leftShoulder.SetStop2(-0.5f, 0.5f);
            Universal rightElbow = AttachUniversal(jgConstraintsUpperBody, man["BrasD"], man["AvBrasD"], Vector3.UnitX, Vector3.UnitY);
            rightElbow.SetStop(-0.5f, 0.5f);
            rightElbow.SetStop2(-0.5f, 0.5f);
            Universal leftElbow = AttachUniversal(jgConstraintsUpperBody, man["BrasG"], man["AvBrasG"], Vector3.UnitX, Vector3.UnitY);
            leftElbow.SetStop(-0.5f, 0.5f);
            leftElbow.SetStop2(-0.5f, 0.5f);

            // Hands are gripped to the handlebar so they follow the steering.
            AttachUniversal(jgConstraintsHands, bike["GuidonFourche"], man["DoigtD"], Vector3.UnitX, Vector3.UnitZ);
            AttachUniversal(jgConstraintsHands, bike["GuidonFourche"], man["DoigtG"], Vector3.UnitX, Vector3.UnitZ);

            // Shoulder orientation joints are kept so SetJointsERPandCFM can soften them each
            // frame.
            leftShoulder2 = AttachFixedOrientation(jgConstraintsUpperBody, man["Torse"], man["BrasG"]);
            leftShoulder2.Set();
            rightShoulder2 = AttachFixedOrientation(jgConstraintsUpperBody, man["Torse"], man["BrasD"]);
            rightShoulder2.Set();

            // Ragdoll set, enabled only in Crashed: wider shoulder limits, elbows, hips, knees and
            // the spine chain.
            rightShoulderCrash = AttachUniversal(jgRagDoll, man["Torse"], man["BrasD"], Vector3.UnitX, Vector3.UnitY);
            rightShoulderCrash.SetStop(-0.8f, 0.8f);
            rightShoulderCrash.SetStop2(-0.8f, 0.8f);
            leftShoulderCrash = AttachUniversal(jgRagDoll, man["Torse"], man["BrasG"], Vector3.UnitX, Vector3.UnitY);
            leftShoulderCrash.SetStop(-0.8f, 0.8f);
            leftShoulderCrash.SetStop2(-0.8f, 0.8f);
            rightElbow = AttachUniversal(jgRagDoll, man["BrasD"], man["AvBrasD"], Vector3.UnitX, Vector3.UnitY);
            rightElbow.SetStop(-0.5f, 0.5f);
            rightElbow.SetStop2(-0.5f, 0.5f);
            leftElbow = AttachUniversal(jgRagDoll, man["BrasG"], man["AvBrasG"], Vector3.UnitX, Vector3.UnitY);
            leftElbow.SetStop(-0.5f, 0.5f);
            leftElbow.SetStop2(-0.5f, 0.5f);
            Universal leftHip = AttachUniversal(jgRagDoll, man["Bassin"], man["CuisseG"], Vector3.UnitX, Vector3.UnitZ);
            leftHip.SetStop(-0.75f, 0.75f);
            leftHip.SetStop2(-0.5f, 0.5f);
            Universal rightHip = AttachUniversal(jgRagDoll, man["Bassin"], man["CuisseD"], Vector3.UnitX, Vector3.UnitZ);
            rightHip.SetStop(-0.75f, 0.75f);
            rightHip.SetStop2(-0.5f, 0.5f);
            Hinge leftKnee = AttachHinge(jgRagDoll, man["CuisseG"], man["TibiaG"], man["TibiaG"].WorldTransform.Up);
            leftKnee.SetStop(-0.5f, 0.5f);
            Hinge rightKnee = AttachHinge(jgRagDoll, man["CuisseD"], man["TibiaD"], man["TibiaD"].WorldTransform.Up);
            rightKnee.SetStop(-0.5f, 0.5f);
            Attach(jgRagDoll, man["Abdomen"], man["Bassin"]);
            Attach(jgRagDoll, man["Abdomen"], man["Torse"]);
            Attach(jgRagDoll, man["Torse"], man["Cou"]);

            manBodyTransforms = new Matrix[man.frames.Length];
            bikeBodyTransforms = new Matrix[bike.frames.Length];
            // State is still None here, so SetState re-levels through Transform, still without any
            // physics reset.
            SetState(BikeState.Stopped);
            SetJointsERPandCFM();
            skidMarks[0] = new SkidMark(tf);
            skidMarks[1] = new SkidMark(tf);
            respawnTestSphere = new Ode.Sphere(null, 150);
            physicsReady = true;
            // When only one bike is rendered, every bike starts hidden.
            if (tf.RenderOnlyOneBike)
            {
                IsRenderEnabled = false;
            }
            UpdateHistory();
        }

        // user choices /////////////////////////////////
        private void baseUpdateControls(bool hasFocus, float deltaTime)
        {
            // The sample captures the main body's state before the input is applied.
            current.dirtBike = tf.DirtBike;
            current.Update(MainFrame.body);

            GamePadState2 gamePadState = GamePadState2.Empty;
            KeyboardState2 keyboardState = KeyboardState2.Empty;

            // Without focus, the empty states give zero input.
            if (hasFocus)
            {
                gamePadState = tf.GamePad2.GetState();
                keyboardState = tf.Keyboard2.GetState();
            }

            // Throttle is the right trigger minus the left, so braking gives negative values down
            // to -1.
            current.turn = gamePadState.ThumbSticks.Left.X;
            current.accelerate = gamePadState.Triggers.Right - gamePadState.Triggers.Left;
            current.balance = gamePadState.ThumbSticks.Left.Y;
            current.doTrick = false;
            current.animationId = BikeAnimation.saranwrap;
            int trickId = 0;

            {
                // Buttons
                if (gamePadState.IsButtonPressed(Buttons2.LeftShoulder) ||
                    gamePadState.IsButtonPressed(Buttons2.RightShoulder))
                {
                    // Shoulder buttons add 8 to the button index, where the first pressed of A, B,
                    // Y, X, Down, Right, Up, Left gives 0 to 7. Example: RightShoulder with Y
                    // gives 10, the animation ten entries after saranwrap.
                    trickId = 8;
                }

                if (gamePadState.IsButtonPressed(Buttons2.A))
                {
                    trickId += 0;
                    current.doTrick = true;
                }
                else if (gamePadState.IsButtonPressed(Buttons2.B))
                {
                    trickId += 1;
                    current.doTrick = true;
                }
                else if (gamePadState.IsButtonPressed(Buttons2.Y))
                {
                    trickId += 2;
                    current.doTrick = true;
                }
                else if (gamePadState.IsButtonPressed(Buttons2.X))
                {
                    trickId += 3;
                    current.doTrick = true;
                }
                else if (gamePadState.IsButtonPressed(Buttons2.Down))
                {
                    trickId += 4;
                    current.doTrick = true;
                }
                else if (gamePadState.IsButtonPressed(Buttons2.Right))
                {
                    trickId += 5;
                    current.doTrick = true;
                }
                else if (gamePadState.IsButtonPressed(Buttons2.Up))
                {
                    trickId += 6;
                    current.doTrick = true;
                }
                else if (gamePadState.IsButtonPressed(Buttons2.Left))
                {
                    trickId += 7;
                    current.doTrick = true;
                }

                trickId %= 16; // only use 16 trick combos
                current.animationId = (BikeAnimation)((int)current.animationId + trickId);
            }

            // Q crashes the bike at once.
            if (keyboardState.IsKeyJustPressed(Keys.Q))
            {
                SetState(BikeState.Crashed);
                TF.Msg("Crash Q");
            }

            // Once the crash transition time is over, A, B, Back or Y respawn at the waypoint, and
            // X stands the bike up in place.
            if (state == BikeState.Crashed &&
                transitionTime <= 0)
            {
                if (gamePadState.IsButtonJustPressed(Buttons2.A) ||
                    gamePadState.IsButtonJustPressed(Buttons2.B) ||
                    gamePadState.IsButtonJustPressed(Buttons2.Back) ||
                    gamePadState.IsButtonJustPressed(Buttons2.Y))
                {
                    Respawn();
                }
                if (gamePadState.IsButtonJustPressed(Buttons2.X))
                {
                    SetState(BikeState.Stopped);
                }
            }

            if (state == BikeState.Stopped)
            {
                // Respawn when the bike is far from the way point
                if ((current.dirtBike.GetWayPointPosition(current.wayPointId, 0) - (Vector3)MainFrame.body.Transform.pos).Length() > 1000)
                {
                    // Respawning is offered only when the bike is more than 1000 units from the
                    // current waypoint.
                    if (gamePadState.IsButtonJustPressed(Buttons2.A) ||
                        gamePadState.IsButtonJustPressed(Buttons2.B) ||
                        gamePadState.IsButtonJustPressed(Buttons2.Back) ||
                        gamePadState.IsButtonJustPressed(Buttons2.Y))
                    {
                        Respawn();
                    }
                }
            }
        }

        internal void UpdateArrow()
        {
            if (tf.arrow == null)
                return;
            // The arrow sits at screen point (0.1, 0.9), is scaled with the far clip (0.25 at
            // 100000), and points at the track 4000 units past the current waypoint.
            Vector3 arrowPos = tf.Camera.ScreenToWorld(new Vector3(.1f, .9f, .2f));
            tf.arrow.Transform =
                Matrix.CreateScale(.25f * (float)tf.FarClip / 100000) *
                Matrix.CreateRotationX((float)Math.PI) *
                Matrix.Invert(Matrix.CreateLookAt(
                arrowPos,
                current.dirtBike.GetWayPointPosition(current.wayPointId, 4000), (Vector3)dVector3.UnitZ));
        }

        internal Vector3 GetObjectPosition(int wayPointId)
        {
            // The camera target's position in the frame of waypoint wayPointId; a positive Y means
            // it is past that waypoint.
            return Vector3.Transform(GetCameraTargetA().PhysicsTransform.Translation, Matrix.Invert(current.dirtBike.GetWayPointTransform(wayPointId, 0)));
        }

        internal void UpdateWayPoints()
        {
            Vector3 objectPos = GetObjectPosition(current.wayPointId);
            bool wasPassed = false;

            // A prevObjectPos.Z of 0 means there is no earlier position, as after Init, so the
            // first call only records one.
            if (prevObjectPos.Z != 0)
            {
                // Loops while the bike is past the current waypoint, so each waypoint crossed in
                // one frame is handled.
                while (objectPos.Y > 0)
                {
                    Vector3 projection = new Vector3();
                    {
                        // The crossing point mixes the two positions, each weighted by its own
                        // |Y|. Example: previous (10, -30) and current (50, 10) give X = (50×10 +
                        // 10×30)/40 = 20.
                        float a = Math.Abs(objectPos.Y) + Math.Abs(prevObjectPos.Y);
                        projection.X = (objectPos.X * Math.Abs(objectPos.Y) + prevObjectPos.X * Math.Abs(prevObjectPos.Y)) / a;
                        projection.Z = (objectPos.Z * Math.Abs(objectPos.Y) + prevObjectPos.Z * Math.Abs(prevObjectPos.Y)) / a;
                    }
                    Vector3 min;
                    Vector3 max;
                    float width = current.dirtBike.GetWayPointWidth(current.wayPointId, 0);
                    // The window is 80% of the waypoint width: X within ±w/2 and Z within ±w. The
                    // ratio is |X| divided by w/2, so width 1000 gives w 800, and X 200 gives 0.5.
                    width *= .8f;
                    min = new Vector3(-width / 2, 0, -width);
                    max = new Vector3(width / 2, 0, width);
                    bool inBoundary = projection.X > min.X && projection.X < max.X && projection.Z > min.Z && projection.Z < max.Z;
                    JustPassedWayPoint(Math.Max(projection.X / min.X, projection.X / max.X), inBoundary);
                    // The old position is relative to the waypoint just passed; the new one is
                    // relative to the next waypoint.
                    prevObjectPos = objectPos;
                    objectPos = GetObjectPosition(current.wayPointId);
                    wasPassed = true;
                }

                // If nothing was crossed but the bike is already past the waypoint 20 ahead, those
                // 20 waypoints are credited as passed at ratio 0.5.
                if (!wasPassed)
                {
                    Vector3 objectPosP20 = GetObjectPosition(current.dirtBike.GetWayPointId(current.wayPointId + 20));

                    if (objectPosP20.Y > 0)
                    {
                        objectPos = objectPosP20;
                        for (int i = 0; i < 20; i++)
                            JustPassedWayPoint(0.5f, true);
                    }
                }
            }
            prevObjectPos = objectPos;
        }

        internal void UpdateLaps()
        {
            // gateTimes is locked because UpdateGateTimes and UpdateHistory use it under the same
            // lock.
            lock (gateTimes)
            {
                lapTimesStringBuilder.Length = 0;
                int min = 0;
                int sec = 0;
                int hun = 0;
                // Shows the running lap time, 0:00.00 before any lap starts, followed by the
                // history text.
                if (gateTimes.Count - 1 >= 0)
                {
                    TF.ConvertTime(out min, out sec, out hun, gateTimes[gateTimes.Count - 1]);
                }
                // Minutes, seconds and hundredths are formatted into table4, with the history
                // string as the fourth argument.
                table4[0] = TF.GetString2(min);
                table4[1] = TF.GetString2(sec);
                table4[2] = TF.GetString2(hun);
                table4[3] = historyString;
                lapTimesStringBuilder.AppendFormat("Lap Time: {0}:{1}.{2}\n{3}", table4);
                rankStringBuilder.Length = 0;
                // Outside races, the activity name is shown instead of the rank.
                if (tf.userChoice.selectedActivity == Activity.Race)
                {
                    table2[0] = TF.GetString(currentRank);
                    table2[1] = TF.GetString(numBikes);
                    rankStringBuilder.AppendFormat("Pos {0}/{1}", table2);
                }
                else
                {
                    rankStringBuilder.AppendFormat(tf.userChoice.selectedActivity.ToString(), new object[0]);
                }
                lapStringBuilder.Length = 0;
                // The lap counter is laps started over laps chosen, frozen at N/N after the
                // finish.
                if (!raceIsFinished)
                {
                    table2[0] = TF.GetString(gateTimes.Count);
                    table2[1] = TF.GetString(tf.userChoice.selectedNumLaps);
                    lapStringBuilder.AppendFormat("Lap {0}/{1}", table2);
                }
                else
                {
                    table2[0] = TF.GetString(tf.userChoice.selectedNumLaps);
                    table2[1] = TF.GetString(tf.userChoice.selectedNumLaps);
                    lapStringBuilder.AppendFormat("Lap {0}/{1}", table2);
                }
            }
        }

        // update the results... at the end of the race
        private void UpdateRaceResult()
        {
            // When the watched bike finishes, all bike engines are silenced.
            if (tf.Camera.TargetBike == this)
            {
                tf.BikesSoundVolume = 0;
            }
            // The global best total is kept under its own lock, storing this bike's name builder
            // itself.
            lock (tf.userChoice.BestTotal)
            {
                if (totalTime < tf.userChoice.BestTotal.time)
                {
                    tf.userChoice.BestTotal.name = nameStringBuilder;
                    tf.userChoice.BestTotal.time = totalTime;
                }
            }

            float bestTime = float.MaxValue;
            // Best completed lap; the last entry, the lap in progress, is skipped.
            for (int i = 0; i < gateTimes.Count - 1; i++)
            {
                if (gateTimes[i] < bestTime)
                    bestTime = gateTimes[i];
            }
            int minT, secT, hunT;
            TF.ConvertTime(out minT, out secT, out hunT, bestTime);
            int minO, secO, hunO;
            TF.ConvertTime(out minO, out secO, out hunO, totalTime);

            int min, sec, hun;
            TF.ConvertTime(out min, out sec, out hun, tf.userChoice.BestLap.time);
            int minB, secB, hunB;
            TF.ConvertTime(out minB, out secB, out hunB, tf.userChoice.BestTotal.time);
            // Columns: rank, the bike's short name without its first two characters, tricks,
            // crashes, best lap and total time.
            raceResult[0] = new StringBuilder(String.Format("{0}", finalRank));
            raceResult[1] = new StringBuilder(bike.ShortName.Substring(2));
            raceResult[2] = new StringBuilder(String.Format("{0}", NumTricks));
            raceResult[3] = new StringBuilder(String.Format("{0}", NumCrashes));
            raceResult[4] = new StringBuilder(String.Format("{0}:{1}.{2}", TF.GetString(minT), TF.GetString2(secT), TF.GetString2(hunT)));
            raceResult[5] = new StringBuilder(String.Format("{0}:{1}.{2}", TF.GetString(minO), TF.GetString2(secO), TF.GetString2(hunO)));
            // Turns each column centre into a left edge by subtracting half the text width.
            for (int i = 0; i < 6; i++)
            {
                raceResultPos[i] -= tf.TextSize(raceResult[i], FontEnum.Eurostile_Medium).X / 2;
            }

            ps.rc.localBestLap.Length = 0;
            ps.rc.localBestLap.AppendFormat("{0}:{1}.{2}", TF.GetString(min), TF.GetString2(sec), TF.GetString2(hun));

            ps.rc.localBestTotal.Length = 0;
            ps.rc.localBestTotal.AppendFormat("{0}:{1}.{2}", TF.GetString(minB), TF.GetString2(secB), TF.GetString2(hunB));

            ps.rc.localBestTotalTitle.Length = 0;
            ps.rc.localBestTotalTitle.AppendFormat("Local BestTotal {0} laps", TF.GetString(tf.userChoice.selectedNumLaps));
        }

        // Draw the results at the end of a race
        internal void DrawRaceResult(float y)
        {
            // Draws six columns at the positions from UpdateRaceResult, then the name at x 300.
            for (int i = 0; i < 6; ++i)
            {
                tf.DrawText(raceResult[i], new Vector2(raceResultPos[i], y),
                    Color.White, FontEnum.Eurostile_Medium, Color.Black, 1, 0);
            }
            ps.rc.DrawName(nameStringBuilder, new Vector2(300, y), false);
        }

        // display while you race
        internal void Draw()
        {
            // Once the result screen shows, the HUD is not drawn.
            if (DisplayRaceResults)
                return;
            tf.spriteBatch.Draw(ps.rc.speedTexture, new Vector2(850, 600), Color.White);

            if (!raceIsFinished)
            {
                UpdateLaps();
            }
            speedStringBuilder.Length = 0;
            // Speed from the long average velocity, at 160934 units per mile and 3600 s per hour,
            // truncated to an int. Example: 2235 units/s gives 49 mph.
            int speed = (int)(LinearVelocity100.Length() * 3600 / 160934);
            table3[0] = TF.GetString(speed);
            // Padding spaces right-align the number: one space below 100, two below 10.
            table3[1] = speed < 100 ? oneSpaceString : emptyString;
            table3[2] = speed < 10 ? oneSpaceString : emptyString;
            speedStringBuilder.AppendFormat( "{1}{2}{0} mph", table3);
            updateStringTime = 0;
            // The sprite batch is closed for the text passes and reopened below, so the caller's
            // batch is open again on return.
            tf.spriteBatch.End();
            {
                tf.DrawText(nameStringBuilder, new Vector2(60, 127), Color.White, FontEnum.Eurostile_Medium);
                tf.FlushText();
                tf.DrawText(lapTimesStringBuilder, new Vector2(60, 232), new Color(69, 255, 65), FontEnum.Digital_Small);
                tf.FlushText();
                tf.DrawText(speedStringBuilder, new Vector2(1060, 608), new Color(69, 255, 65), FontEnum.Digital_Big);
                tf.FlushText();
                // Half the rank text width, used to centre it on x 640.
                int length = (int)(tf.TextSize(rankStringBuilder, FontEnum.Eurostile_Big).X / 2);
                tf.DrawText(lapStringBuilder, new Vector2(60, 162), Color.White, FontEnum.Eurostile_Big);
                tf.FlushText();
                tf.DrawText(rankStringBuilder, new Vector2(640 - length, 60), new Color(237, 28, 36), FontEnum.Eurostile_Big, Color.White, 1, 0);
                tf.FlushText();
                // Evolution info is drawn, and this bike becomes the one whose inputs the AI view
                // shows.
                if (tf.renderEvo)
                {
                    RenderEvo();
                    tf.renderEvoBike = this;
                }
            }
            tf.spriteBatch.Begin();
            if (raceIsFinished)
            {
                // finalRank 1 selects the first rank texture.
                Texture2D texture = ps.rc.rankTexture[finalRank - 1];
                tf.spriteBatch.Draw(texture,
                    new Vector2(640 - texture.Width / 2, 100),
                    Color.White);
            }
        }

        internal void UpdateHistory()
        {
            float best = 0;
            bool found = false;
            lock (gateTimes)
            {
                historyStringBuilder.Length = 0;
                float prev = 0;
                // With two or more entries, prev is the last completed lap and best the fastest
                // completed one. Example: [61.2, 58.9, 12.4] gives prev 58.9 and best 58.9. With
                // fewer entries, both show 0.
                if (gateTimes.Count >= 2)
                {
                    prev = gateTimes[gateTimes.Count - 2];
                    best = float.MaxValue;
                    for (int i = 0; i < gateTimes.Count - 1; i++)
                    {
                        if (gateTimes[i] < best)
                        {
                            best = gateTimes[i];
                            found = true;
                        }
                    }
                }
                int min, sec, hun;
                TF.ConvertTime(out min, out sec, out hun, prev);
                historyStringBuilder.AppendFormat("Prev Lap: {0}:{1}.{2}\n",
                    TF.GetString2(min), TF.GetString2(sec), TF.GetString2(hun));
                TF.ConvertTime(out min, out sec, out hun, best);
                historyStringBuilder.AppendFormat("Best Lap: {0}:{1}.{2}\n",
                    TF.GetString2(min), TF.GetString2(sec), TF.GetString2(hun));
                historyStringBuilder.AppendFormat("Tricks  : {0}\n", TF.GetString(NumTricks));
                historyStringBuilder.AppendFormat("Crashes : {0}\n", TF.GetString(NumCrashes));
                // Stored as a string so UpdateLaps can pass it as a format argument.
                historyString = historyStringBuilder.ToString();
            }
            // The global best lap is updated only when a completed lap exists.
            if (found)
            {
                lock (tf.userChoice.BestLap)
                {
                    if (best < tf.userChoice.BestLap.time)
                    {
                        tf.userChoice.BestLap.name = nameStringBuilder;
                        tf.userChoice.BestLap.time = best;
                    }
                }
            }
        }

        internal void UpdateGateTimes(float deltaTime)
        {
            lock (gateTimes)
            {
                // Clocks stop at the finish. The lap clock runs whenever a lap exists; the total
                // runs only while ps.rc.Go.
                if (!raceIsFinished)
                {
                    if (gateTimes.Count >= 1)
                    {
                        gateTimes[gateTimes.Count - 1] += deltaTime;
                    }
                    if (ps.rc.Go)
                    {
                        totalTime += deltaTime;
                    }
                }
                // Waypoints are checked inside the lock because passing them may add gate entries.
                UpdateWayPoints();
            }
        }

        internal float HeightDrag
        {
            get { return heightDrag; }
        }

        internal float Traction
        {
            // 1 on the ground, falling to 0 well above it; it scales drive, brake and correction
            // forces.
            get { return 1 - heightDrag; }
        }

        internal int NumTricks
        {
            get { return numTricks; }
            set
            {
                // After the finish the count stays frozen.
                if (raceIsFinished) return;
                numTricks = value;
                UpdateHistory();
            }
        }

        private int NumCrashes
        {
            get { return numCrashes; }
            set
            {
                if (raceIsFinished) return;
                numCrashes = value;
                UpdateHistory();
            }
        }

        internal bool RaceIsFinished
        {
            get { return raceIsFinished; }
        }

        internal float TotalTime
        {
            get { return totalTime; }
        }

        private string Rank
        {
            get
            {
                switch (currentRank)
                {
                    case 1: return "1ST";
                    case 2: return "2ND";
                    case 3: return "3RD";
                    case 4: return "4TH";
                    default: return "";
                }
            }
        }

        internal int Id
        {
            get { return id; }
        }

        internal StringBuilder Name
        {
            get { return nameStringBuilder; }
        }

        internal void UpdateName()
        {
            nameStringBuilder.Length = 0;
            // Slot 0 shows the player's name, except while generating or optimizing AIs; every
            // other slot shows "Bot n".
            if (bikeId == 0 &&
                tf.userChoice.selectedActivity != Activity.GenerateAiFromTrainingSet &&
                tf.userChoice.selectedActivity != Activity.OptimizeAI)
            {
                nameStringBuilder.Append(tf.PlayerName);
                return;
            }
            nameStringBuilder.AppendFormat("Bot {0}", bikeId);
        }

        #endregion

        private void enableCollisionWithDynamicObjects(SkinnedModel.Frame frame, object data)
        {
            // Only frames with a geom are changed; data is the boxed bool.
            if (frame.geoms != null && frame.geoms[0] != null)
            {
                frame.collidesWithDynamicObjects = (bool)data;
            }
        }

        private bool IsInContactWithGround
        {
            get
            {
                // True when either wheel touched static scenery in the last step.
                return
                    bike["RoueAv"].JustCollidedWithStaticEnvironment ||
                    bike["RoueAr"].JustCollidedWithStaticEnvironment;
            }
        }

        private void UpdateEngine(float deltaTime)
        {
        }

        internal Matrix Transform
        {
            get
            {
                // Returns the bike mesh's transform.
                return bike.Transform;
            }
            set
            {
                // Any placement refills the force-respawn timer and closes both skid strips at the
                // wheels' old positions.
                timeBeforeForceRespawn = TIMEBEFOREFORCERESPAWN;
                if (physicsReady)
                    for (int skidMark = 0; skidMark < 2; skidMark++)
                    {
                        SkinnedModel.Frame wheel = bike[wheelNames[skidMark]];
                        skidMarks[skidMark].AddMark(wheel.PhysicsTransform.Translation, false);
                    }
                Matrix transform = value;
                bool ok = false;
                // Tries heights 0, 290 and 580 above the terrain at the spawn point. If the probe
                // sphere hits anything other than the terrain, a plane, or this bike and rider,
                // the spawn point moves 100 units along the transform's Up row and the whole test
                // repeats. The loop ends only after a pass that finds no obstruction.
                if (physicsReady && ps.terrain != null)
                {
                    do
                    {
                        ok = false;
                        for (int i = 0; i < 3 && !ok; i++)
                        {
                            transform.M43 = ps.terrain.GetHeight(transform.M41, transform.M42) + i * 290; // we do not want we return to the same position...
                            // We are now doing a CollideSpaceGeom instead of a Collide with the ground, because we don't want to detect a Geom not yet added to the physics scene by the merge point generator
                            respawnTestSphere.Transform = (dMatrix)transform;
                            respawnTestContactGroup.EmptyContacts();
                            int cur = respawnTestContactGroup.Cur;
                            int num = Geom.CollideSpaceGeom(ps.space, respawnTestSphere, Geom.CollisionFlags.All, respawnTestContactGroup.contactGeoms, cur);
                            for (int j = cur; j < cur + num; j++)
                            {
                                Geom geom1 = respawnTestContactGroup.contactGeoms[j].g1;
                                Geom geom2 = respawnTestContactGroup.contactGeoms[j].g2;
                                Geom other = geom1 != respawnTestSphere ? geom1 : geom2;

                                // Terrain, planes and the bike's own geoms do not block the spot.
                                if (other is TerrainTrackAndPerimeterZ) continue;
                                if (other is Ode.Plane) continue;
                                if (other.Data is SkinnedModel.Frame)
                                {
                                    SkinnedModel.Frame theFrame = other.Data as SkinnedModel.Frame;
                                    if (theFrame.parentMesh == bike)
                                        continue;
                                    if (theFrame.parentMesh == man)
                                        continue;
                                }

                                ok = true;
                                transform.Translation += transform.Up * 100;
                                break;
                            }
                        }

                        // Each pass leaves the height at 10 above the terrain, so the final spot
                        // rests just above the ground.
                        transform.M43 = ps.terrain.GetHeight(transform.M41, transform.M42) + 10;
                    } while (ok);
                }
                // The bike's animation is evaluated with zero time so its frames take the new
                // transform before the rider is placed on Dummy_Moto.
                bike.Transform = transform;
                bike.UpdateAnimation(System.TimeSpan.Zero, false, true, true, true, false);
                // The rider's animation starts at the Dummy_Motard bone.
                man.StartBone = man.FindBone("Dummy_Motard");
                man.Transform = bike["Dummy_Moto"].WorldTransform;
                man.UpdateAnimation(System.TimeSpan.Zero, false, true, true, true, false);

                // All bodies stop, then every joint group is re-anchored and reinitialized for the
                // new pose, and the AMotor holds the current yaw.
                Vector3 vel = Vector3.Zero;
                bike.ForAllFrames(SetVelocity, vel);
                man.ForAllFrames(SetVelocity, vel);
                if (physicsReady)
                {
                    setJoints(jgBikeFork);
                    setJoints(jgBikeWheels);
                    setJoints(jgMusclesLowerBody);
                    setJoints(jgConstraintsUpperBody);
                    setJoints(jgConstraintsHands);
                    setJoints(jgMusclesUpperBody);
                    setJoints(jgRagDoll);
                    jgBikeFork.ForAllJoints(jaReInitJoint);
                    jgBikeWheels.ForAllJoints(jaReInitJoint);
                    jgMusclesLowerBody.ForAllJoints(jaReInitJoint);
                    jgConstraintsUpperBody.ForAllJoints(jaReInitJoint);
                    jgConstraintsHands.ForAllJoints(jaReInitJoint);
                    jgMusclesUpperBody.ForAllJoints(jaReInitJoint);
                    jgRagDoll.ForAllJoints(jaReInitJoint);
                    jgAMotor.ForAllJoints(jaReInitJoint);
                    AMotorStop();
                    for (int skidMark = 0; skidMark < 2; skidMark++)
                    {
                        SkinnedModel.Frame wheel = bike[wheelNames[skidMark]];
                        skidMarks[skidMark].AddMark(wheel.PhysicsTransform.Translation, false);
                    }
                }
                // The map heading resets to the new facing.
                mapForward = Forward;
            }
        }

        public void ReInitJoint(Joint joint)
        {
            // Cached as jaReInitJoint for ForAllJoints.
            joint.ReInit();
        }

        private bool testCrash()
        {
            // Checks in order, and the first match crashes the bike: main-frame force over
            // MaxForceMainFrame, a wheel hitting something dynamic, a grip, the head or Rear
            // hitting static scenery, or the air-trick timer below zero.
            if (MainFrame.body.Force.Length() > (float)MaxForceMainFrame)
            {
                SetState(BikeState.Crashed);
                TF.Msg("Crash MaxForceMainFrame {0}", MainFrame.body.Force.Length());
                return true;
            }
            else if (MainFrame.body.Force.Length() > (float)MaxForceMainFrame / 2)
            {
                TF.Msg("NoCrash MaxForceMainFrame {0}", MainFrame.body.Force.Length());
            }
            if (bike["RoueAv"].JustCollidedWithDynamicEnvironment)
            {
                SetState(BikeState.Crashed);
                TF.Msg("Crash Wheel");
                return true;
            }
            if (bike["RoueAr"].JustCollidedWithDynamicEnvironment)
            {
                SetState(BikeState.Crashed);
                TF.Msg("Crash Wheel");
                return true;
            }
            if (bike["Poign_eG"].JustCollidedWithStaticEnvironment)
            {
                SetState(BikeState.Crashed);
                TF.Msg("Crash Poign_eG");
                return true;
            }
            if (bike["Poign_eD"].JustCollidedWithStaticEnvironment)
            {
                SetState(BikeState.Crashed);
                TF.Msg("Crash Poign_eD");
                return true;
            }
            if (man["Tete"].JustCollidedWithStaticEnvironment)
            {
                SetState(BikeState.Crashed);
                TF.Msg("Crash Tete");
                return true;
            }
            if (bike["Rear"].JustCollidedWithStaticEnvironment)
            {
                SetState(BikeState.Crashed);
                TF.Msg("Crash Rear");
                return true;
            }
            if (timeBeforeCrash < 0)
            {
                SetState(BikeState.Crashed);
                TF.Msg("Crash Air Trick");
                return true;
            }
            return false;
        }

        #region Airtrick management

        private void AMotorStop()
        {
            // Holds the bike: pitch is left free with stops at the float limits, the roll stop is
            // 0 and the yaw stop is the current yaw, with zero motor velocity at BackFlipFMax.
            // UpdateAxesAndAngles runs first so GetAngle is current.
            aMotor.SetParam(Joint.Param.StopERP, 0.05f);
            aMotor.SetParam(Joint.Param.StopERP2, 0.05f);
            aMotor.SetParam(Joint.Param.StopERP3, 0.05f);
            aMotor.SetParam(Joint.Param.StopCFM, 0.000002f);
            aMotor.SetParam(Joint.Param.StopCFM2, 0.0000004f);
            aMotor.SetParam(Joint.Param.StopCFM3, 0.000002f);
            aMotor.UpdateAxesAndAngles();
            aMotor.SetStop(float.MinValue, float.MaxValue);
            aMotor.SetParam(Joint.Param.FMax, (float)BackFlipFMax);
            aMotor.SetParam(Joint.Param.Vel, 0);
            aMotor.SetStop2(0);
            aMotor.SetStop3(aMotor.GetAngle().Z);
        }
        #endregion

        public void RotateVelocity(SkinnedModel.Frame frame, object data)
        {
            // Bodyless frames are skipped; velocityRotation is built in Update.
            if (frame.body != null)
            {
                frame.body.lvel = (dVector3)Vector3.Transform((Vector3)frame.body.lvel, velocityRotation);
            }
        }

        private float GetValue(float _acceleration, float _air, Vector4 parameter)
        {
            // Blends linearly over throttle in both ranges, then between the two ranges by air.
            // With the defaults, throttle 1 and air 0 give -0.00313; throttle 0 and air 0.5 land
            // midway between -0.002145 and -0.0006, i.e. -0.0013725.
            float aceleratePos = parameter.X + (_acceleration + 1) * (parameter.Y - parameter.X) / 2;
            float aceleratePosAir = parameter.Z + (_acceleration + 1) * (parameter.W - parameter.Z) / 2;
            return aceleratePos + _air * (aceleratePosAir - aceleratePos);
        }

        internal void Update(float deltaTime)
        {
            current.dirtBike = tf.DirtBike;
            mapPosition = GetCameraTargetA().PhysicsTransform.Translation;
            {
                float speed = LinearVelocity10.Length();

                // Wheel contact normals are saved and all joint stiffness reapplied before the
                // state logic.
                ps.contactGroup.ForAllJoints(jaSaveContactNormals);
                SetJointsERPandCFM();
                if (raceIsFinished)
                {
                    raceIsFinishedTime += deltaTime;
                }
                switch (state)
                {
                    case BikeState.Stopped:
                        {
                            // While Stopped but still moving (main frame or torso average above
                            // 10), wheel contacts leave single marks.
                            if (GetCameraTargetA().body.AverageLinearVelocity10.Length() > 10 ||
                                GetCameraTargetB().body.AverageLinearVelocity10.Length() > 10)
                            {
                                for (int skidMark = 0; skidMark < 2; skidMark++)
                                {
                                    SkinnedModel.Frame wheel = bike[wheelNames[skidMark]];
                                    if (wheel.JustCollidedWithStaticEnvironment)
                                    {
                                        skidMarks[skidMark].AddIsolatedMark(wheel.collisionPosition, Forward * 20, 1);
                                    }
                                }
                            }
                        }
                        dMatrix bikeMatrix = MainFrame.body.Transform;
                        // If the main body's col2 has a Z component under 0.5, i.e. it is more
                        // than 60° from vertical, the bike counts as fallen.
                        if (bikeMatrix.col2.Z < .5f)
                        {
                            SetState(BikeState.Crashed);
                        }
                        else
                        {
                            // The air-trick timer stays full while Stopped.
                            timeBeforeCrash = (float)TIMEBEFORECRASH;
                            if (!testCrash())
                            {
                                // Starts when throttle exceeds 0.5 after the start delay.
                                if (current.accelerate > .5f && timeBeforeStart <= 0)
                                {
                                    SetState(BikeState.Controlled);
                                }
                                else
                                {
                                    // Standing pose: the handlebar is straight, the rider
                                    // animated, and the muscle joints re-anchored between
                                    // saveBodies and restoreBodies. Steering is locked at 0, and
                                    // the arms use muscles instead of posture constraints.
                                    bike["GuidonFourche"].LocalTransform = bike.modelInfo.bindPose[bike["GuidonFourche"].frameIndex];
                                    saveBodies();
                                    bike.UpdateAnimation(System.TimeSpan.Zero, false, false, true, true, false);
                                    man.UpdateAnimation(
                                        new System.TimeSpan(0, 0, 0, 0, (int)(deltaTime * 1000)),
                                        true, true, true, true, false);
                                    setJoints(jgMusclesLowerBody);
                                    setJoints(jgBikeFork);
                                    frontwheel.SetStop(0, 0);
                                    jgConstraintsUpperBody.Enable(false);
                                    jgConstraintsHands.Enable(false);
                                    jgMusclesUpperBody.Enable(true);
                                    setJoints(jgMusclesUpperBody);
                                    jgMusclesUpperBody.ForAllJoints(jaSetERPandCFM_MuscleUpperBody);
                                    restoreBodies();
                                    timeBeforeStart -= deltaTime;
                                }
                            }

                        }
                        break;
                    case BikeState.Controlled:
                        // Skid marks: a contact starts a mark, dust and a 10-frame countdown. Off
                        // the ground, the strip keeps the last contact for those frames; at 1 it
                        // closes at the last contact and at the wheel, after which marks follow
                        // the wheel with the off-ground flag.
                        for (int skidMark = 0; skidMark < 2; skidMark++)
                        {
                            SkinnedModel.Frame wheel = bike[wheelNames[skidMark]];
                            if (wheel.JustCollidedWithStaticEnvironment)
                            {
                                skidMarkCollisionTime[skidMark] = SKIDMARKCOLLISIONSTARTIME;
                                skidMarks[skidMark].AddMark(wheel.collisionPosition, true);
                                if (bike.IsRenderEnabled)
                                {
                                    // Dust generator 1 is used only for the rear wheel (index 1)
                                    // at throttle 0.5 or more; all other cases use 0. Example:
                                    // DustVelocity 0.0001 and a wheel speed of 2000 give 0.2
                                    // particles.
                                    int dust = skidMark == 0 || Accelerate < .5f ? 0 : 1;
                                    float particles = (float)DustVelocity * wheel.body.LinearVel.Length();
                                    tf.DirtBike.DustGenerators[dust].transform = MainFrame.PhysicsTransform;
                                    tf.DirtBike.DustGenerators[dust].transform.Translation = wheel.collisionPosition; // the contact location
                                    tf.DirtBike.DustGenerators[dust].linearSpeed =
                                        (Vector3)(wheel.body.LinearVel * deltaTime / particles);
                                    tf.DirtBike.DustGenerators[dust].GenerateParticles(particles);
                                }
                                skidMarkCollisionPos[skidMark] = (dVector3)wheel.collisionPosition;
                            }
                            else
                            {
                                if (skidMarkCollisionTime[skidMark] > 1)
                                {
                                    skidMarkCollisionTime[skidMark]--;
                                }
                                else if (skidMarkCollisionTime[skidMark] == 1)
                                {
                                    skidMarks[skidMark].AddMark((Vector3)skidMarkCollisionPos[skidMark], false);
                                    skidMarks[skidMark].AddMark(wheel.PhysicsTransform.Translation, false);
                                    skidMarkCollisionTime[skidMark]--;
                                }
                                else
                                {
                                    skidMarks[skidMark].AddMark(wheel.PhysicsTransform.Translation, false);
                                }
                            }
                        }
                        // The air-trick timer runs only during an air trick, draining at Traction
                        // per second: fastest near the ground and not at all at heightDrag 1.
                        if (!DoingAirTrick)
                        {
                            timeBeforeCrash = (float)TIMEBEFORECRASH;
                        }
                        else
                        {
                            timeBeforeCrash -= Traction * deltaTime;
                        }
                        if (!testCrash())
                        {
                            // When the timer runs out, ForceRespawn respawns a bot and returns
                            // true, which skips the rest of the frame; players carry on.
                            timeBeforeForceRespawn -= deltaTime;
                            if (!(timeBeforeForceRespawn < 0 &&
                                    ForceRespawn()))
                            {
                                // Speed under 50 with no throttle, gravity on and the transition
                                // over returns the bike to Stopped.
                                if (speed < 50 && current.accelerate <= 0 && tf.gravity && transitionTime <= 0)
                                {
                                    SetState(BikeState.Stopped);
                                }
                                else
                                {
                                    UpdateTricks(deltaTime);

                                    SkinnedModel.Animation animation = man.GetCurrentAnimation();
                                    int curAnimId = animation.nId;
                                    bool correct = true;
                                    float accelerate = Accelerate;
                                    float angle2 = 0;
                                    float angle = 0;
                                    float rollCorrection = 0;
                                    // Velocity in body space: the transpose of the rotation is its
                                    // inverse, and TransformNormal ignores translation.
                                    Vector3 localLinearVelocity10 = Vector3.TransformNormal(LinearVelocity10, Matrix.Transpose((Matrix)MainFrame.body.Transform));
                                    Vector3 mainFramePosition = ((Matrix)MainFrame.body.Transform).Translation;
                                    Vector3 mapNormal = ps.terrain.GetNormal(mainFramePosition.X, mainFramePosition.Y);
                                    // Above speed 50, angle is the slip angle, atan2 of the
                                    // body-space velocity's X over its Y. rollCorrection is the
                                    // angle of the terrain normal across the bike in a level frame
                                    // built around the body's col1 axis, scaled by Traction and
                                    // RollCorrection.
                                    if (speed > 50)
                                    {
                                        angle = OdeMath.dAtan2(localLinearVelocity10.X, localLinearVelocity10.Y);
                                        dMatrix m = MainFrame.body.Transform;
                                        Vector3 x = (Vector3)m.col1;
                                        Vector3 y = Vector3.Cross(x, Vector3.UnitZ);
                                        y.Normalize();
                                        Vector3 z = Vector3.Cross(y, x);
                                        z.Normalize();

                                        Matrix localToWorldMotard = new Matrix(
                                            y.X, y.Y, y.Z, 0,
                                            x.X, x.Y, x.Z, 0,
                                            z.X, z.Y, z.Z, 0,
                                            0, 0, 0, 1);

                                        Vector3 n = Vector3.TransformNormal(mapNormal, Matrix.Transpose(localToWorldMotard));
                                        n.Y = 0;
                                        rollCorrection = OdeMath.dAtan2(n.X, -n.Z) * Traction * (float)RollCorrection;
                                    }
                                    // Pitch plus π is compared between ground/air changes, and a
                                    // difference above π adds a trick. It is then wrapped back to
                                    // -π..π for the balance term.
                                    float pitch = aMotor.GetAngle().X + (float)Math.PI;
                                    if (IsInContactWithGround != wasInContactWithGround)
                                    {
                                        if (Math.Abs(previousPitch - pitch) > (float)Math.PI)
                                            NumTricks++;
                                        wasInContactWithGround = IsInContactWithGround;
                                        previousPitch = pitch;
                                    }
                                    pitch = OdeMath.PositiveModulo(pitch, (float)Math.PI * 2) - (float)Math.PI;
                                    float roll = aMotor.GetAngle().Y;
                                    float k2 = 1;
                                    // Wheel friction is reset every frame from the tunables.
                                    bike["RoueAv"].friction = (float)FrontWheelFriction * k2;
                                    bike["RoueAr"].friction = (float)RearWheelFriction * k2;

                                    // Rate limit example: a speed of 1 with 16 ms frames moves the
                                    // value by 0.016 per frame, about 62 frames from 0 to full
                                    // lock.
                                    ThumbSticksLeftXPos += OdeMath.Clamp(-(float)ThumbSticksLeftXSpeed * deltaTime, Turn - ThumbSticksLeftXPos, (float)ThumbSticksLeftXSpeed * deltaTime);
                                    float rollTarget = ThumbSticksLeftXPos;
                                    float yawCorrection = ThumbSticksLeftXPos;

                                    rollTarget -= rollCorrection;
                                    yawCorrection -= rollCorrection;

                                    {
                                        // The rotation axis blends minus the terrain normal,
                                        // weighted by Traction, with the body's col2 axis,
                                        // weighted by 1 - Traction. The angle is the yaw input
                                        // times GetValue, and rotating every body's velocity turns
                                        // the whole bike.
                                        dVector3 vel = (dVector3)(-mapNormal) * Traction + MainFrame.body.Transform.col2 * (1 - Traction);
                                        vel.Normalize();
                                        velocityRotation = Matrix.CreateFromAxisAngle((Vector3)vel, yawCorrection * GetValue(Accelerate, 1 - Traction, (Vector4)VelocityRotation));

                                        if (correct)
                                        {
                                            // Example: RollAngle 0.5 and input 0.8 give a target
                                            // of 0.4; no input gives more than ±0.5.
                                            rollTarget = OdeMath.Clamp(-(float)RollAngle, rollTarget * (float)RollAngle, (float)RollAngle);
                                        }
                                        else
                                        {
                                            rollTarget = 0;
                                        }

                                        // Yaw target: the current yaw, plus the input times
                                        // YallAngle, minus the slip angle times YallCorrection.
                                        yawCorrection = aMotor.GetAngle().Z + yawCorrection * (float)YallAngle - angle * (float)YallCorrection;
                                        bike.ForAllFrames(faRotateVelocity, null);
                                        man.ForAllFrames(faRotateVelocity, null);
                                    }
                                    if (!DoingTrick)
                                    {
                                        // Outside tricks, the rider leans when the roll target
                                        // goes beyond ±0.3 and returns to Pose0 when it drops
                                        // back.
                                        if (rollTarget > .3f)
                                        {
                                            StartAnimation(BikeAnimation.Right, true);
                                        }
                                        else if (rollTarget < -.3f)
                                        {
                                            StartAnimation(BikeAnimation.Left, true);
                                        }
                                        else if (curAnimId == (int)BikeAnimation.Left ||
                                            curAnimId == (int)BikeAnimation.Right)
                                        {
                                            StartAnimation(BikeAnimation.Pose0, true);
                                        }
                                    }
                                    aMotor.IsEnabled = true;
                                    float fERPx, fCFMx;
                                    // Each AMotor axis gets its own stop ERP and CFM from the
                                    // tunables.
                                    TF.ComputeERPCFM(out fERPx, out fCFMx, (float)AMotorSpringX, (float)AMotorDampingX);

                                    aMotor.SetParam(Joint.Param.StopERP, fERPx);
                                    aMotor.SetParam(Joint.Param.StopCFM, fCFMx);
                                    float fERPy, fCFMy;
                                    TF.ComputeERPCFM(out fERPy, out fCFMy, (float)AMotorSpringY, (float)AMotorDampingY);
                                    aMotor.SetParam(Joint.Param.StopERP2, fERPy);
                                    aMotor.SetParam(Joint.Param.StopCFM2, fCFMy);
                                    float fERPz, fCFMz;
                                    TF.ComputeERPCFM(out fERPz, out fCFMz, (float)AMotorSpringZ, (float)AMotorDampingZ);
                                    aMotor.SetParam(Joint.Param.StopERP3, fERPz);
                                    aMotor.SetParam(Joint.Param.StopCFM3, fCFMz);
                                    aMotor.SetStop2(rollTarget);
                                    aMotor.SetStop(float.MinValue, float.MaxValue);
                                    aMotor.SetParam(Joint.Param.FMax, (float)BackFlipFMax);
                                    // Pitch is driven by velocity: the balance input times
                                    // BackFlipVel, plus a pitch correction scaled by Traction.
                                    // Example: balance 1 and pitch 0 give -3.62.
                                    aMotor.SetParam(Joint.Param.Vel, (float)BackFlipVel * current.balance + pitch * (float)AutoBalance * Traction);
                                    Vector3 angVel = Vector3.TransformNormal(AngularVelocity10, Matrix.Invert(MainFrame.PhysicsTransform));
                                    aMotor.SetStop3(yawCorrection);
                                    // Leg collision is off while riding and on during tricks, when
                                    // any rider frame hitting scenery crashes the bike; after such
                                    // a crash the break leaves the switch at once.
                                    if (!DoingTrick)
                                    {
                                        man["CuisseG"].geoms[0].IsEnabled = false;
                                        man["CuisseD"].geoms[0].IsEnabled = false;
                                        man["TibiaG"].geoms[0].IsEnabled = false;
                                        man["TalonD"].geoms[0].IsEnabled = false;
                                        man["TalonG"].geoms[0].IsEnabled = false;
                                        man["TibiaD"].geoms[0].IsEnabled = false;
                                        man["PiedG"].geoms[0].IsEnabled = false;
                                        man["PiedD"].geoms[0].IsEnabled = false;
                                    }
                                    else
                                    {
                                        man["CuisseG"].geoms[0].IsEnabled = true;
                                        man["CuisseD"].geoms[0].IsEnabled = true;
                                        man["TibiaG"].geoms[0].IsEnabled = true;
                                        man["TalonD"].geoms[0].IsEnabled = true;
                                        man["TalonG"].geoms[0].IsEnabled = true;
                                        man["TibiaD"].geoms[0].IsEnabled = true;
                                        man["PiedG"].geoms[0].IsEnabled = true;
                                        man["PiedD"].geoms[0].IsEnabled = true;
                                        man.ForAllFrames(frameTestCrash, null);
                                        if (state != BikeState.Controlled) break;
                                    }
                                    if (correct)
                                    {
                                        // Example with the defaults: target 0.4, roll 0.1, no
                                        // angular velocity or slip and speed 2000 give (1000×0.3 +
                                        // 50×0.1)/2000 = 0.1525, within the ±0.5 clamp.
                                        angle2 =
                                            ((float)ControlCs * (rollTarget - roll) +
                                            (float)ControlCn * roll +
                                            (float)ControlCv * angVel.Y +
                                            (float)ControlCy * angle) /
                                            System.Math.Max(LinearVelocity10.Length(), 1000);
                                        angle2 = OdeMath.Clamp(-.5f, angle2, .5f);
                                    }
                                    // heightDrag is 0 on the ground or without gravity. Otherwise
                                    // it is the height above the terrain, less 60 and less 100 ×
                                    // the horizontal part of the normal, divided by 60. Example:
                                    // on flat ground, 90 up gives 0.5, and 150 up is clamped to 1.
                                    if (IsInContactWithGround ||
                                        !tf.gravity)
                                    {
                                        heightDrag = 0;
                                    }
                                    else
                                    {
                                        mapNormal.Z = 0;
                                        heightDrag = (mainFramePosition.Z - 60 - ps.terrain.GetHeight(mainFramePosition.X, mainFramePosition.Y) - 100 * mapNormal.Length()) / 60;
                                        heightDrag = OdeMath.Clamp(0, heightDrag, 1);
                                    }
                                    Vector3 forcePos;
                                    // Throttle pushes along the body's local Y, scaled by
                                    // Traction. Braking pushes against the local velocity, since
                                    // accelerate is 0 or negative here.
                                    if (accelerate > 0)
                                    {
                                        forcePos = new Vector3(0, accelerate * (float)AccelerateForce * Traction, 0);
                                    }
                                    else
                                    {
                                        forcePos = localLinearVelocity10;
                                        forcePos.Normalize();
                                        forcePos *= accelerate * (float)BrakeForce * Traction;
                                    }
                                    Vector2 horizontalVelocity = new Vector2(LinearVelocity10.X, LinearVelocity10.Y);
                                    // Forces are applied at an offset r, adding the torque r × F.
                                    // The throttle's Z offset blends from AcceleratePosLow to
                                    // AcceleratePosHigh as ground pitch goes from 0 to 1. Braking
                                    // needs horizontal speed above 1 so the velocity can be
                                    // normalized.
                                    if (accelerate > 0)
                                    {
                                        Vector3 localTorque = new Vector3(0, 0,
                                            ((float)AcceleratePosLow + TF.Clamp(0, pitch, 1) * ((float)AcceleratePosHigh - (float)AcceleratePosLow)) * Traction +
                                            (float)AcceleratePosLow * (1 - Traction));
                                        Vector3 worldTorque = Vector3.TransformNormal(localTorque, (Matrix)MainFrame.body.Transform);
                                        Vector3 worldForce = Vector3.TransformNormal(forcePos, (Matrix)MainFrame.body.Transform);
                                        MainFrame.body.AddForce((dVector3)worldForce);
                                        MainFrame.body.AddTorque((dVector3)Vector3.Cross(worldTorque, worldForce));
                                    }
                                    else if (horizontalVelocity.Length() > 1)
                                    {
                                        Vector3 localTorque = new Vector3(0, (float)BrakeFront, (float)BrakePos);
                                        Vector3 worldTorque = Vector3.TransformNormal(localTorque, (Matrix)MainFrame.body.Transform);
                                        Vector3 worldForce = Vector3.TransformNormal(forcePos, (Matrix)MainFrame.body.Transform);
                                        MainFrame.body.AddForce((dVector3)worldForce);
                                        MainFrame.body.AddTorque((dVector3)Vector3.Cross(worldTorque, worldForce));
                                    }
                                    // Drag acts against the velocity with magnitude v² ×
                                    // DragVelocitySquared + DragConstant. Example: v = 2000 gives
                                    // 20000 + 10000 = 30000.
                                    if (horizontalVelocity.Length() > 1)
                                    {
                                        Vector3 localTorque = new Vector3(0, 0, (float)DragPos);
                                        Vector3 worldTorque = Vector3.TransformNormal(localTorque, (Matrix)MainFrame.body.Transform);
                                        Vector3 worldForce = -LinearVelocity10;
                                        worldForce.Normalize();
                                        worldForce *= LinearVelocity10.Length() * LinearVelocity10.Length() * (float)DragVelocitySquared + (float)DragConstant;
                                        MainFrame.body.AddForce((dVector3)worldForce);
                                        MainFrame.body.AddTorque((dVector3)Vector3.Cross(worldTorque, worldForce));
                                    }
                                    // The handlebar is turned by angle2 on its bind pose; the same
                                    // angle becomes the front Hinge2 stop below.
                                    bike["GuidonFourche"].LocalTransform = Matrix.CreateRotationZ(angle2) * bike.modelInfo.bindPose[bike["GuidonFourche"].frameIndex];
                                    saveBodies();
                                    bike.UpdateAnimation(System.TimeSpan.Zero, false, false, true, true, false);
                                    // The rider's animation advances by the frame time in whole
                                    // milliseconds, and the return value reports a finished trick.
                                    bool trickFinished = man.UpdateAnimation(
                                        new System.TimeSpan(0, 0, 0, 0, (int)(deltaTime * 1000)),
                                        true, true, true, true, false);
                                    // A trick that plays to its end counts once.
                                    if (trickFinished && countTricks)
                                    {
                                        NumTricks++;
                                        countTricks = false;
                                    }
                                    setJoints(jgMusclesLowerBody);
                                    frontwheel.SetStop(angle2, angle2);
                                    // Riding uses posture constraints and hand grips. Tricks
                                    // switch the arms to muscles and keep the grips only when the
                                    // animation turns the handlebar.
                                    if (!DoingTrick)
                                    {
                                        jgMusclesUpperBody.Enable(false);
                                        jgConstraintsUpperBody.Enable(true);
                                        jgConstraintsHands.Enable(true);
                                    }
                                    else
                                    {
                                        jgMusclesUpperBody.Enable(true);
                                        jgConstraintsUpperBody.Enable(false);
                                        jgConstraintsHands.Enable(man.currentAnimation.turnHandleBar);
                                        setJoints(jgMusclesUpperBody);
                                    }
                                    restoreBodies();
                                    // The map heading follows the long average velocity when it is
                                    // faster than 100.
                                    mapForward = LinearVelocity100.Length() > 100 ? LinearVelocity100 : Forward;
                                }
                            }
                        }
                        break;
                    case BikeState.Crashed:
                        {
                            // AMotor angles are refreshed even though its group is disabled while
                            // crashed.
                            aMotor.UpdateAxesAndAngles();
                            // While the bike or rider still moves faster than 50, impacts leave
                            // marks and dust. Once settled, a throttle of exactly 1 respawns the
                            // bike; bots set that value whenever they are not Controlled.
                            if (GetCameraTargetA().body.AverageLinearVelocity10.Length() > 50 ||
                                GetCameraTargetB().body.AverageLinearVelocity10.Length() > 50)
                            {
                                AddIsolatedMark(0, bike, deltaTime);
                                AddIsolatedMark(1, man, deltaTime);
                            }
                            else
                            {
                                if (transitionTime <= 0 &&
                                    current.accelerate == 1)
                                {
                                    Respawn();
                                }
                            }
                            break;
                        }
                }
                // These timers run in every state.
                hackTimeStraight -= deltaTime;
                UpdateEngine(deltaTime);
                UpdateGateTimes(deltaTime);
                updateStringTime += deltaTime;
                transitionTime -= deltaTime;
            }
        }

        private void AddIsolatedMark(int skidMark, SkinnedModel.Mesh mesh, float deltaTime)
        {
            // Every frame of the mesh that touched static scenery leaves a mark along its
            // velocity; dust uses generator 0, with only its translation set.
            for (int i = 0; i < mesh.frames.Length; i++)
            {
                if (mesh[i].JustCollidedWithStaticEnvironment)
                {
                    skidMarks[skidMark].AddIsolatedMark(
                        mesh[i].collisionPosition,
                        (Vector3)mesh[i].body.LinearVel,
                        deltaTime);
                    if (bike.IsRenderEnabled)
                    {
                        float particles = (float)DustVelocity * mesh[i].body.LinearVel.Length();
                        tf.DirtBike.DustGenerators[0].transform.Translation =
                            mesh[i].collisionPosition; // the contact location
                        tf.DirtBike.DustGenerators[0].linearSpeed =
                            (Vector3)(mesh[i].body.LinearVel * deltaTime / particles);
                        tf.DirtBike.DustGenerators[0].GenerateParticles(particles);
                    }
                }
            }
        }

        internal void SetState(BikeState newState)
        {
            // Requests for the current state do nothing, so counts and sounds fire once per
            // change.
            if (state == newState) return;

            switch (newState)
            {
                case BikeState.Crashed:
                    // Each crash is counted and, for the player, a random cry plays at the torso.
                    NumCrashes++;
                    if (IsPlayer)
                    {
                        SoundEffectInstance manSound = manSounds[TF.autoRand.Next(8)];
                        manEmitter.Position = (Vector3)man["Torse"].body.Position;
                        manEmitter.Velocity = (Vector3)man["Torse"].body.LinearVel;
                        manSound.Apply3D(tf.Camera.Listeners, manEmitter);
                        manSound.Volume = .2f;
                        manSound.Play();
                    }
                    break;
                case BikeState.Stopped:
                    // Entering Stopped restarts the start countdown through TimeBeforeRestart.
                    TimeBeforeRestart = 0;
                    break;
            }
            // Leaving Crashed or None builds an upright transform at the main frame's position
            // with its heading flattened, puts the rider fully into the RightStop pose, and places
            // the bike with the Transform setter.
            if (state == BikeState.Crashed ||
                state == BikeState.None)
            {
                Matrix mf = MainFrame.PhysicsTransform;
                Vector3 Y = new Vector3(-mf.M21, -mf.M22, 0);
                Y.Normalize();
                Vector3 Z = Vector3.UnitZ;
                Vector3 X = Vector3.Cross(Y, Z);
                Vector3 T = mf.Translation;
                mf = new Matrix(
                    X.X, X.Y, X.Z, 0,
                    Y.X, Y.Y, Y.Z, 0,
                    Z.X, Z.Y, Z.Z, 0,
                    T.X, T.Y, T.Z, 1);
                StartAnimation(BikeAnimation.RightStop, false);
                // A 60-second step plays RightStop to its end, so the rider is in that pose before
                // placement.
                man.UpdateAnimation(TimeSpan.FromSeconds(60), false, true, false, false, false);
                Transform = mf;
            }
            if (newState == BikeState.Stopped)
            {
                // Collision flags are cleared so testCrash does not fire again on impacts from
                // before the stop.
                bike["Poign_eG"].JustCollidedWithStaticEnvironment = false;
                bike["Poign_eD"].JustCollidedWithStaticEnvironment = false;
                man["Tete"].JustCollidedWithStaticEnvironment = false;
                bike["Rear"].JustCollidedWithStaticEnvironment = false;
                bike["RoueAv"].JustCollidedWithDynamicEnvironment = false;
                bike["RoueAr"].JustCollidedWithDynamicEnvironment = false;
                // Stopped: brakes locked, arms on muscles, AMotor holding, rider collision off,
                // and the stop pose chosen by the sign of the roll.
                jgBikeBrakes.Enable(true);
                jgConstraintsUpperBody.Enable(false);
                jgRagDoll.Enable(false);
                jgConstraintsHands.Enable(false);
                jgMusclesUpperBody.Enable(true);
                jgMusclesLowerBody.Enable(true);
                jgAMotor.Enable(true);
                // The brake locks capture the wheels' current orientation.
                rearbrake.Set();
                frontbrake.Set();
                bike["Corps_moto"].geoms[0].IsEnabled = true;
                bike["Corps_moto"].geoms[0].IsCollisionWithStaticEnvironmentEnabled = true;
                man.EnableCollision(false);
                man.ForAllFrames(enableCollisionWithDynamicObjects, false);
                AMotorStop();
                if (aMotor.GetAngle().Y >= 0)
                    StartAnimation(BikeAnimation.RightStop, true);
                else
                    StartAnimation(BikeAnimation.LeftStop, true);
                frontwheel.SetStop(0, 0);
            }
            else if (newState == BikeState.Controlled)
            {
                // Controlled: brakes released, and the main body no longer collides with static
                // scenery, while the rider collides only at the head. It also sets one second of
                // transition time and the pitch baseline for flip counting.
                jgBikeBrakes.Enable(false);
                jgConstraintsUpperBody.Enable(true);
                jgRagDoll.Enable(false);
                jgConstraintsHands.Enable(true);
                jgMusclesUpperBody.Enable(true);
                jgMusclesLowerBody.Enable(true);
                jgAMotor.Enable(true);
                StartAnimation(BikeAnimation.Pose0, true);
                bike["Corps_moto"].geoms[0].IsEnabled = true;
                bike["Corps_moto"].geoms[0].IsCollisionWithStaticEnvironmentEnabled = false;
                man.EnableCollision(false);
                man["Tete"].geoms[0].IsEnabled = true;
                man.ForAllFrames(enableCollisionWithDynamicObjects, false);
                transitionTime = 1;
                previousPitch = aMotor.GetAngle().X + (float)Math.PI;
            }
            else if (newState == BikeState.Crashed)
            {
                // Crashed: the ragdoll set is the only joint group enabled, and the rider fully
                // collides. The crash event adds its reward, and two seconds must pass before
                // respawning or stopping is allowed.
                jgBikeBrakes.Enable(false);
                jgConstraintsUpperBody.Enable(false);
                jgRagDoll.Enable(true);
                jgConstraintsHands.Enable(false);
                jgMusclesUpperBody.Enable(false);
                jgMusclesLowerBody.Enable(false);
                jgAMotor.Enable(false);
                bike["Corps_moto"].geoms[0].IsEnabled = true;
                bike["Corps_moto"].geoms[0].IsCollisionWithStaticEnvironmentEnabled = true;
                man.EnableCollision(true);
                man.ForAllFrames(enableCollisionWithDynamicObjects, true);
                NewEvent(Bike.EventType.Crashed, 0);
                transitionTime = 2;
            }
            state = newState;
        }

        #region Trick Setting

        internal bool DoingTrick
        {
            get
            {
                // Trick ids start at firstTrick; a Left or Right lean that is blending into a
                // trick also counts.
                SkinnedModel.Animation animation = man.GetCurrentAnimation();
                SkinnedModel.Animation nextAnimation = man.GetNextAnimation();
                if (animation.nId < (int)BikeAnimation.firstTrick)
                {
                    if (animation.nId == (int)BikeAnimation.Left || animation.nId == (int)BikeAnimation.Right)
                    {
                        if (nextAnimation != null)
                        {
                            return nextAnimation.nId >= (int)BikeAnimation.firstTrick;
                        }
                    }
                    return false;
                }
                return true;
            }
        }

        internal bool DoingAirTrick
        {
            get
            {
                // Same test, against firstAirTrick.
                SkinnedModel.Animation currentAnimation = man.GetCurrentAnimation();
                SkinnedModel.Animation nextAnimation = man.GetNextAnimation();
                if (currentAnimation.nId < (int)BikeAnimation.firstAirTrick)
                {
                    if (currentAnimation.nId == (int)BikeAnimation.Left || currentAnimation.nId == (int)BikeAnimation.Right)
                    {
                        if (nextAnimation != null)
                        {
                            return nextAnimation.nId >= (int)BikeAnimation.firstAirTrick;
                        }
                    }
                    return false;
                }
                return true;
            }
        }

        internal float Accelerate
        {
            get
            {
                // Throttle reads 0 during tricks, as does Turn.
                return DoingTrick ? 0f : current.accelerate;
            }
        }

        internal Vector2 TurnCamera
        {
            get
            {
                // Right stick for the camera, zero without focus.
                GamePadState2 gamePadState = GamePadState2.Empty;
                if (tf.HasFocus)
                {
                    gamePadState = tf.GamePad2.GetState();
                }
                return (new Vector2(gamePadState.ThumbSticks.Right.X, gamePadState.ThumbSticks.Right.Y));
            }
        }

        internal float Turn
        {
            get
            {
                return DoingTrick ? 0 : current.turn;
            }
        }

        #endregion

        internal void Init(int bikeId, int numBikes)
        {
            // A chrono line among the first five waypoints sets isClockwise to false, which flips
            // the grid's Y offset from +500 to -500 in the start line frame.
            bool isClockwise = true;
            for (int i = 0; i < 5; i++)
            {
                if (tf.dirtBike.GetWayPoint(i).chronoLine)
                {
                    isClockwise = false;
                    break;
                }
            }

            this.bikeId = bikeId;
            this.numBikes = numBikes;
            // SetState may move the bike when leaving Crashed or None, so it runs before the grid
            // placement.
            SetState(BikeState.Stopped);
            Matrix mx = tf.dirtBike.StartLineTransform;
            // Grid slots are 200 apart across the start line, centred using integer numBikes/2.
            // Example: 4 bikes get -400, -200, 0 and 200.
            mx.Translation = Vector3.Transform(new Vector3((bikeId - numBikes / 2) * 200, isClockwise ? 500 : -500, 0), tf.dirtBike.StartLineTransform);
            Transform = mx;
            // Lap and waypoint state restart; a zero prevObjectPos makes UpdateWayPoints skip its
            // first frame.
            current.wayPointId = 0;
            prevObjectPos = new Vector3();
            gateTimes.Clear();
            UpdateName();
        }

        internal void Respawn()
        {
            Matrix mx = this.DirtBike.GetWayPointTransform(current.wayPointId, 0);
            // The lateral slot offset bikeId % 4 × 100 - 150 gives -150, -50, 50 or 150.
            mx.Translation = Vector3.Transform(new Vector3(bikeId % 4 * 100 - 150, 0, 0), mx);
            Transform = mx;
            // The waypoint index advances directly, with no reward and no lap start; only reaching
            // an open track's end triggers Finish.
            current.wayPointId++;
            if (current.wayPointId == current.dirtBike.NumWayPoints)
            {
                if (current.dirtBike.TrackIsClosed)
                {
                    current.wayPointId = current.dirtBike.ChronoLineWaypointId;
                }
                else
                {
                    NewEvent(EventType.Finish, 0);
                }
            }

            // Leaving Crashed, SetState re-levels the bike at the new spot; the Respawned event
            // then adds its reward.
            SetState(BikeState.Stopped);
            NewEvent(EventType.Respawned, 0);
        }

        internal void UpdateControls(bool hasFocus, float deltaTime)
        {
            // Profiled under "AI" for this physics scene.
            Profiler.Start(ps.physicsSceneId, "    AI");
            switch (controlType)
            {
                case ControlType.Player:     // human
                    baseUpdateControls(hasFocus, deltaTime);
                    switch (tf.userChoice.selectedActivity)
                    {
                        // Recording writes tag 0 and the sample on every frame except while
                        // crashed.
                        case Activity.SaveTrainingSet:
                            if (State != BikeState.Crashed)
                            {
                                bw.Write(0);
                                current.Write(bw);
                            }
                            break;
                        case Activity.ViewInputs:
                            GetInputs(inputs, current, true);
                            break;
                    }
                    break;
                case ControlType.Bot_ReplayTrainingSet: // Replay training set
                    // Replay takes the next stored sample but keeps the bike's own waypoint index,
                    // wrapping after the last sample.
                    current.dirtBike = tf.DirtBike;
                    int wp = current.wayPointId;
                    current = tf.samples[currentSampleId];
                    current.wayPointId = wp;
                    currentSampleId++;
                    currentSampleId %= tf.samples.Count;
                    break;
                default:
                    // Only the first bike reads the A key toggle and runs tf.UpdateAI, which is
                    // skipped for Bot_UseBest.
                    if (this == tf.bikes[0])
                    {
                        GamePadState2 gamePadState = GamePadState2.Empty;
                        KeyboardState2 keyboardState = KeyboardState2.Empty;
                        if (hasFocus)
                        {
                            gamePadState = tf.GamePad2.GetState();
                            keyboardState = tf.Keyboard2.GetState();
                        }
                        {
                            if (keyboardState.IsKeyJustPressed(Keys.A)) tf.renderEvo = !tf.renderEvo;
                            if (controlType != ControlType.Bot_UseBest) UpdateAI(deltaTime);
                        }
                    }
                    if (state == BikeState.Controlled)
                    {
                        current.dirtBike = tf.DirtBike;
                        current.Update(MainFrame.body);
                        // When the point 2000 ahead is in front of the bike, the network drives,
                        // with throttle forced to 1 below speed 100. Otherwise the bot turns fully
                        // toward the point by the sign of the cross product and sets throttle to
                        // (1000 - speed)/1000, e.g. speed 400 gives 0.6 and 1500 gives -0.5.
                        Vector3 target = current.dirtBike.GetWayPointPosition(current.wayPointId, 2000) - current.pos;
                        target.Normalize();
                        Vector3 targetRight = Vector3.Cross(target, current.front);
                        float speed = current.vel.Length();
                        if (Vector3.Dot(target, current.front) > 0)
                        {
                            GetInputs(inputs, current, tf.renderEvo && this == tf.renderEvoBike);
                            neuralNet.NormalizeInputs(inputs, AIParams.inputMultiplier);
                            float[] outputs = neuralNet.Update(inputs);
                            GetDecisionFromOutputs(outputs, ref this.current);
                            if (speed < 100)
                            {
                                current.accelerate = 1;
                            }
                        }
                        else
                        {
                            if (targetRight.Z > 0)
                            {
                                current.turn = 1.0f;
                            }
                            else
                            {
                                current.turn = -1.0f;
                            }
                            current.accelerate = (1000 - speed) / 1000;
                            current.balance = .0f;
                        }
                        // Steering is halved until hackTimeStraight runs out.
                        if (hackTimeStraight > 0)
                        {
                            current.turn /= 2;
                        }
                    }
                    else
                    {
                        // Outside Controlled: full throttle with no steering, which starts a
                        // Stopped bot and respawns a settled Crashed one.
                        current.turn = 0;
                        current.accelerate = 1;
                        current.balance = 0;
                    }
                    break;
            }
            Profiler.Stop(ps.physicsSceneId, "    AI");
        }

        internal bool ForceRespawn()
        {
            // Players are never force-respawned; false lets Update continue normally.
            if (IsPlayer)
            {
                return false;
            }
            else 
            {
                Respawn();
                return true;
            }
        }

        internal void Destroy()
        {
            // Closes the training-set writer if one was opened.
            if (bw != null)
            {
                bw.Close();
                bw = null;
            }
        }

        internal PhysicsScene PS
        {
            get { return ps; }
        }

        internal bool IsRenderEnabled
        {
            get
            {
                return bike.IsRenderEnabled;
            }
            set
            {
                // Applies to both meshes and both skid mark strips.
                bike.IsRenderEnabled = value;
                man.IsRenderEnabled = value;
                skidMarks[0].IsRenderEnabled = value;
                skidMarks[1].IsRenderEnabled = value;
            }
        }

        internal void CreateTransSceneGeoms()
        {
            // Skipped when TF.NoTransSceneGeoms is set.
            if (!TF.NoTransSceneGeoms)
            {
                transSceneBike = ps.rc.CreateTransSceneGeoms(ps, new Vector3(40, 150, 100));
                transSceneMan = ps.rc.CreateTransSceneGeoms(ps, new Vector3(40, 40, 100));
            }
        }

        internal void UpdateTransSceneGeoms()
        {
            if (!TF.NoTransSceneGeoms && transSceneBike != null)
            {
                // Uses transSceneBike's count for both lists, so they must be the same length;
                // each geom follows the main frame or the torso.
                for (int i = 0; i < transSceneBike.Count; i++)
                {
                    transSceneBike[i].Transform = (dMatrix)bike["Corps_moto"].PhysicsTransform;
                    transSceneMan[i].Transform = (dMatrix)man["Torse"].PhysicsTransform;
                }
            }
        }
    }
}
