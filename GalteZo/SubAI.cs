/*
 * SubAI holds one candidate's weight vector and run statistics; CompareTo orders candidates by
 * ascending fitness, so a sort puts the fittest last.
 */
using System;

namespace GalteZo
{
    internal class SubAI : IComparable<SubAI>
    {
        internal float[] weights;
        internal float fitness;
        internal int id;
        internal int iteration;
        internal int used;
        internal float lapTime;
        internal int numLaps;

        internal SubAI()
        {
            id = 0;
            Init();
        }

        internal SubAI(int numWeights)
        {
            id = 0;
            Init();
            weights = new float[numWeights];
        }

        /// <summary>
        /// Resets the statistics only; weights and id are left unchanged.
        /// </summary>
        internal void Init()
        {
            fitness = 0.0f;
            iteration = 0;
            used = 0;
            lapTime = 0.0f;
            numLaps = 0;
        }

        public int CompareTo(SubAI other)
        {
            if (fitness > other.fitness) {
                return 1;
            } else if (fitness < other.fitness) {
                return -1;
            } else {
                return 0;
            }
        }
    }    
}
