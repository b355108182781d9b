/*
 * Runs one particle emitter over a fixed pool of particle slots. GenerateParticles turns elapsed
 * time into whole emission periods, and each period revives one dead slot. OnUpdate moves the
 * parameter speeds into the emitter's frame, then advances the live particles. OnFrameRender
 * appends the live particles to a vertex array shared through a ref index.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
    class ParticleGenerator
    {
        internal ParticleGeneratorParameters parameters;
        internal Matrix transform;
        internal Vector3 particlesLinearSpeed;	
        internal Vector3 particlesLinearSpeedRand;	
        internal Vector3 particlesLinearSpeedRand2;	
        internal Texture2D texture;
        internal Particle[] particles;
        /// <summary>
        /// Both stay -1 until the first OnFrameRender, which records the vertex range this emitter
        /// filled.
        /// </summary>
        internal int minIndex;
        internal int numVertices;
        /// <summary>
        /// Holds the time left over between calls, so emission keeps its rate across uneven frames.
        /// </summary>
        internal float time = 0;	
        internal Vector3 linearSpeed = new Vector3();	
        internal bool IsRenderEnabled = true;
        internal GalteZo tf;


        internal Vector3 GetEmissionPosition()
        {
            // Picks a random point in the emission volume, then maps it through the emitter
            // transform.
            Vector3 v = TF.Rand(parameters.emissionVolume);
            return Vector3.Transform(v, transform);
        }

        internal ParticleGenerator(GalteZo tf, ParticleGeneratorParameters parameters, Matrix transform)
        {
            this.tf = tf;
            this.parameters = parameters;
            this.transform = transform;
            this.texture = tf.SafeLoad<Texture2D>(parameters.strTextureName);
            this.minIndex = -1;
            this.numVertices = -1;
            this.time = 0;
            this.particles = new Particle[parameters.numParticles];
        }

        internal void GenerateParticle()
        {
            if (IsRenderEnabled)
            {
                for (int i = 0; i < this.particles.Length; i++)
                {
                    // When every slot is alive, the call emits nothing.
                    if (!this.particles[i].IsAlive())
                    {
                        this.particles[i].SetAlive(this);
                        break;
                    }
                }
            }
        }

        internal void GenerateParticles(float elapsedTime)
        {
            if (parameters.isRenderEnabled)
            {
                this.time = this.time + elapsedTime;
                // For example, with a period of 0.1, a carry of 0.05 and an elapsed time of 0.27,
                // the total is 0.32, so three particles are emitted and 0.02 carries over.
                while (this.time > parameters.emissionPeriod)
                {
                    this.GenerateParticle();
                    this.time = this.time - parameters.emissionPeriod;
                    // Each emission moves the emitter, so later particles in one batch start
                    // further along linearSpeed.
                    this.transform.Translation = this.transform.Translation + (this.linearSpeed * parameters.emissionPeriod);
                }
            }
        }

        internal void OnUpdate(float elapsedTime)
        {
            // TransformNormal ignores translation, so these speeds only pick up the transform's
            // rotation and scale.
            this.particlesLinearSpeed = Vector3.TransformNormal(parameters.particlesLinearSpeed, this.transform);
            this.particlesLinearSpeedRand = Vector3.TransformNormal(parameters.particlesLinearSpeedRand, this.transform);
            this.particlesLinearSpeedRand2 = Vector3.TransformNormal(parameters.particlesLinearSpeedRand2, this.transform);

            for (int i = 0; i < this.particles.Length; i++)
            {
                if (this.particles[i].IsAlive())
                {
                    this.particles[i].OnUpdate(this, elapsedTime);
                }
            }
        }

        internal void OnFrameRender(ParticleVertex[] particleVertices, ref int index)
        {
            this.minIndex = index;
            this.numVertices = 0;
            // If the shared array fills, the remaining live particles are skipped this frame;
            // index then points past this emitter's vertices for the next caller.
            for (int i = 0; (i < this.particles.Length) && (index < particleVertices.Length); i++)
            {
                if (this.particles[i].IsAlive())
                {
                    this.particles[i].OnFrameRender(particleVertices, index);
                    this.numVertices = this.numVertices + 1;
                    index = index + 1;
                }
            }
        }
    }
}
