using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
    /// <summary>
    /// Description of our particle effect parameters at one moment of the spawning of one particle.
    /// </summary>
    public struct ParticleKeyFrame
    {
        internal Vector4 diffuse;
        internal float size;
        internal float time;
        /// <summary>
        /// The constructors always set pad0 to 0 and pad1 to 1; SetKeyFrame never copies either
        /// into the tables.
        /// </summary>
        internal float pad0;
        internal float pad1;

        /// <summary>
        /// Instantiate a new ParticleKeyFrame.
        /// </summary>
        /// <param name="rgb">The particle main color.</param>
        /// <param name="a">The particle opacity.</param>
        /// <param name="size">The particle size.</param>
        /// <param name="time">The moment, in seconds, when the description of the particle effect is valid.</param>
        public ParticleKeyFrame(Color rgb, float a, float size, float time)
        {
            diffuse = rgb.ToVector4();
            // The separate alpha argument replaces whatever alpha the color carried.
            diffuse.W = a;
            this.size = size;
            this.time = time;
            this.pad0 = 0;
            this.pad1 = 1;
        }

        /// <summary>
        /// Instantiate a new ParticleKeyFrame.
        /// </summary>
        /// <param name="diffuse">The particle main color and opacity.</param>
        /// <param name="size">The particle size.</param>
        /// <param name="time">The moment, in seconds, when the description of the particle effect is valid.</param>
        public ParticleKeyFrame(Vector4 diffuse, float size, float time)
        {
            this.diffuse = diffuse;
            this.size = size;
            this.time = time;
            this.pad0 = 0;
            this.pad1 = 1;
        }
    }

    /// <summary>
    /// Description of our particle effect parameters set.
    /// </summary>
    public class ParticleGeneratorParameters
    {
        internal float emissionPeriod;

        /// <summary>
        /// Random emission period.
        /// </summary>
        internal float emissionPeriodRand;

        /// <summary>
        /// Describes the bounding box of the random emission position.
        /// </summary>
        internal Vector3 emissionVolume;

        /// <summary>
        /// Is it set to true, the particle has its texture oriented like a gradient of velocity.
        /// </summary>
        internal bool particlesVelocityRotation;
        internal Vector3 particlesLinearSpeed;

        internal Vector3 particlesLinearSpeedRand;
        internal Vector3 particlesLinearSpeedRand2;
        internal Vector3 gravity;
        internal float friction;
        internal float particlesRotSpeed;
        internal float particlesRotSpeedRand;
        internal float particlesRotSpeedRand2;
        /// <summary>
        /// Is set to false, the particle won't be spawned and can't be seen.
        /// </summary>
        internal bool isRenderEnabled = true;
        internal int numParticles;

        /// <summary>
        /// Both tables hold only 10 entries, so AddKeyFrame throws IndexOutOfRangeException on the
        /// eleventh key.
        /// </summary>
        internal Vector4[] diffuseTable = new Vector4[10];
        internal Vector4[] sizeTimeTable = new Vector4[10];
        /// <summary>
        /// Particles treat the time of entry numKeys - 1 as their lifetime, so at least one key
        /// must exist and the last key must carry the longest time.
        /// </summary>
        internal int numKeys;

        internal string strTextureName;

        /// <summary>
        /// Index is not checked against numKeys; a slot never set yields zero color, size and time.
        /// </summary>
        internal ParticleKeyFrame GetKeyFrame(int index)
        {
            return new ParticleKeyFrame(diffuseTable[index], sizeTimeTable[index].X,
                sizeTimeTable[index].Y);
        }

        /// <summary>
        /// Only X (size) and Y (time) of sizeTimeTable are written; Z and W keep earlier values.
        /// </summary>
        internal void SetKeyFrame(int index, ParticleKeyFrame particleKeyFrame)
        {
            diffuseTable[index] = particleKeyFrame.diffuse;
            sizeTimeTable[index].X = particleKeyFrame.size;
            sizeTimeTable[index].Y = particleKeyFrame.time;
        }

        internal void AddKeyFrame(ParticleKeyFrame particleKeyFrame)
        {
            SetKeyFrame(numKeys, particleKeyFrame);
            numKeys++;
        }
    }

    internal struct Particle
    {
        Vector3 prevPosition;
        Vector3 position;

        /// <summary>
        /// The angle of the particle.
        /// </summary>
        float angle;

        float time;

        Vector3 particlesLinearSpeed;

        float particlesRotSpeed;

        internal void OnUpdate(ParticleGenerator generator, float elapsedTime)
        {
            // random accelerations
            particlesLinearSpeed += TF.Rand(generator.particlesLinearSpeedRand2);
            // These random kicks are added once per update, not scaled by elapsedTime.
            particlesRotSpeed += TF.Rand(generator.parameters.particlesRotSpeedRand2);

            // Drag grows with the square of speed, e.g. velocity (2,0,0) with friction 0.5 gives
            // drag (2,0,0), so acc = gravity - (2,0,0).
            Vector3 acc = generator.parameters.gravity - particlesLinearSpeed * particlesLinearSpeed.Length() * generator.parameters.friction;

            // kinematics: derivative of speed is acceleration
            particlesLinearSpeed += acc * elapsedTime;

            // kinematics: derivative of position is speed
            prevPosition = position;
            // Uses the speed already updated this step, so position integrates the new velocity.
            position += particlesLinearSpeed * elapsedTime;
            angle += particlesRotSpeed * elapsedTime;

            time += elapsedTime;
            // Past the last key's time the particle resets to time 0, which IsAlive reads as dead.
            if (time > generator.parameters.sizeTimeTable[generator.parameters.numKeys - 1].Y)
            {
                time = 0;
            }
        }

        internal void OnFrameRender(ParticleVertex[] particleVertices, int index)
        {
            particleVertices[index].position = position;
            particleVertices[index].prevPosition = prevPosition;
            particleVertices[index].time = time;
            particleVertices[index].angle = angle;
        }

        /// <summary>
        /// A zero-initialized particle has time 0 and so counts as dead until SetAlive.
        /// </summary>
        internal bool IsAlive()
        {
            return time > 0;
        }

        /// <summary>
        /// Overwrites every field, so a dead slot can be reused without clearing it first.
        /// </summary>
        internal void SetAlive(ParticleGenerator generator)
        {
            // the emission position is random for each particle inside a volume.
            position = generator.GetEmissionPosition();

            // Every particle starts at 45 degrees.
            angle = (float)(System.Math.PI / 4);

            // a positive time marks the particle as alive.
            time = 0.001f;

            // the initial linear speed of the particle depends on the direction of the emitter position,
            // and is disturbed with another random linear speed component.
            particlesLinearSpeed = generator.particlesLinearSpeed + TF.Rand(generator.particlesLinearSpeedRand);

            // the kinematics of the position is defined by its speed.
            prevPosition = position - particlesLinearSpeed;

            // the initial rotation speed of the particle.
            particlesRotSpeed = generator.parameters.particlesRotSpeed + TF.Rand(generator.parameters.particlesRotSpeedRand);
        }
    }
}
