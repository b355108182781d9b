// The bots' AI: the EVO population file (a missing one is refused), the training set's sample size, and the GenerateAiFromTrainingSet chain (min/max, normalisation, back-propagation per SubAI).
using System;
using System.IO;
using System.Linq;
using GalteZo;
using Xunit;

namespace MXHD.Tests
{
    public class AITests
    {
        /// <summary>
        /// Round trip of the population file: Serialize with true writes and with false reads. The
        /// normalizers (66 values from -3 up in steps of 0.5) and the per-SubAI weights all differ
        /// by index, so a value or SubAI read back in the wrong order would fail the equality
        /// checks.
        /// </summary>
        [Fact]
        public void A_population_written_and_read_back_is_the_same()
        {
            GalteZo.GalteZo written = new GalteZo.GalteZo();
            written.iteration = 7;
            written.normalizers = Enumerable.Range(0, 2 * 33).Select(i => i * 0.5f - 3).ToArray();
            for (int i = 0; i < EvoParams.numSubAIs; i++)
                written.subAIs.Add(new SubAI { weights = Enumerable.Range(0, 373).Select(w => (w - i) / 100f).ToArray(), fitness = i * 10, id = i, iteration = i + 1, lapTime = 30 + i, numLaps = i % 3 });
            // GetTempFileName creates the file. The finally block deletes it even when an
            // assertion fails, which also sets up the final check below.
            string file = Path.GetTempFileName();
            try
            {
                written.Serialize(file, true);
                GalteZo.GalteZo read = new GalteZo.GalteZo();
                read.Serialize(file, false);

                Assert.Equal(written.iteration, read.iteration);
                Assert.Equal(written.normalizers, read.normalizers);
                Assert.Equal(written.subAIs.Count, read.subAIs.Count);
                for (int i = 0; i < written.subAIs.Count; i++)
                {
                    SubAI a = written.subAIs[i], b = read.subAIs[i];
                    Assert.Equal(a.weights, b.weights);
                    Assert.Equal((a.fitness, a.id, a.iteration, a.lapTime, a.numLaps), (b.fitness, b.id, b.iteration, b.lapTime, b.numLaps));
                }
            }
            finally
            {
                File.Delete(file);
            }
            // The file is gone by now, so this expects reading a missing population file to return
            // false rather than throw.
            Assert.False(new GalteZo.GalteZo().Serialize(file, false));
        }

        [Fact]
        public void A_recorded_sample_takes_the_size_that_training_sets_are_counted_in()
        {
            MemoryStream stream = new MemoryStream();
            new Sample().Write(new BinaryWriter(stream));
            // A default Sample, once written, must take exactly Sample.SizeInFile bytes, the
            // constant the training sets are counted in.
            Assert.Equal(Sample.SizeInFile, stream.Length);
        }

        // Controls recorded with inputs like Bike.GetInputs builds: the rider steers toward the track centre 10 m ahead (inputs 10, 11)
        // and throttles less as it comes in sideways.
        static Sample Recorded(Random random)
        {
            // Inputs are uniform in [-1000, 1000). Adding 1 to the absolute value keeps the atan2
            // denominator at 1 or more, so angle stays strictly inside (-π/2, π/2). For example,
            // inputs 10 and 11 giving angle 0.3 lead to turn 0.6 and accelerate 0.7.
            Sample sample = new Sample { inputs = new float[AIParams.numInputs] };
            for (int i = 0; i < sample.inputs.Length; i++)
                sample.inputs[i] = (float)(random.NextDouble() * 2 - 1) * 1000;
            float angle = (float)Math.Atan2(sample.inputs[10], Math.Abs(sample.inputs[11]) + 1);
            sample.turn = Math.Clamp(angle * 2, -1, 1);
            sample.accelerate = 1 - Math.Abs(angle);
            return sample;
        }

        /// <summary>
        /// Mean over samples of the squared error summed over outputs. Net outputs are clamped to
        /// [-1, 1] before they are compared with the targets from GetOutputsFromDecision.
        /// </summary>
        static float Error(NeuralNet net, GalteZo.GalteZo tf)
        {
            float error = 0;
            foreach (Sample sample in tf.samples)
            {
                float[] outputs = net.Update(sample.inputs);
                float[] expected = Bike.GetOutputsFromDecision(sample);
                for (int i = 0; i < expected.Length; i++)
                    error += (Math.Clamp(outputs[i], -1, 1) - expected[i]) * (Math.Clamp(outputs[i], -1, 1) - expected[i]);
            }
            return error / tf.samples.Count;
        }

        [Fact]
        public void A_net_trained_by_the_GenerateAi_chain_reproduces_the_recorded_controls_better()
        {
            // Init runs first because the sizes read from AIParams just below depend on it.
            AIParams.Init();
            GalteZo.GalteZo tf = new GalteZo.GalteZo();
            NeuralNet net = new NeuralNet(AIParams.numInputs, AIParams.numOutputs, AIParams.numHiddenLayers, AIParams.numNeuronsPerHiddenLayer, AIParams.activationMultiplier, AIParams.activationResponse);
            // A fixed seed makes the samples, and so the error figures, the same on every run.
            Random random = new Random(1);
            for (int i = 0; i < 400; i++)
            {
                Sample sample = Recorded(random);
                net.ModifyMinMax(sample.inputs);       // as Bike.ProcessFile does for every sample read
                tf.samples.Add(sample);
            }
            // Order matters here: min/max must already cover every sample before the normalizers
            // are copied from the net, and only then are the inputs normalized in place. Both
            // errors and the training therefore see normalized inputs.
            tf.normalizers = net.GetWeights(false, true);
            for (int i = 0; i < tf.samples.Count; i++)
                tf.NormalizeInputs(net, i, tf.samples.Count, null);
            // Baseline error of the net before any training.
            float before = Error(net, tf);

            // Every round keeps training the same net, and SaveWeightsToSubAI is expected to add
            // one SubAI per call. The last SubAI therefore holds the weights after all rounds, and
            // the count check below confirms there is one per call.
            for (int subAI = 0; subAI < EvoParams.numSubAIs; subAI++)
            {
                for (int i = 0; i < AIParams.numIterations; i++)
                    tf.BackPropagation(net, i, AIParams.numIterations, null);
                tf.SaveWeightsToSubAI(net, 0, 1, null);
            }

            NeuralNet trained = new NeuralNet(AIParams.numInputs, AIParams.numOutputs, AIParams.numHiddenLayers, AIParams.numNeuronsPerHiddenLayer, AIParams.activationMultiplier, AIParams.activationResponse);
            int index = 0;
            // The weights are loaded into a fresh net, so the error measured next comes only from
            // the saved SubAI. The index starts at 0 and is advanced by the call.
            trained.PutWeights(tf.subAIs[EvoParams.numSubAIs - 1].weights, ref index, true, false);
            float after = Error(trained, tf);
            Assert.Equal(EvoParams.numSubAIs, tf.subAIs.Count);
            // Training must cut the mean error to under a quarter of the untrained net's error.
            Assert.True(after < before / 4, string.Format("error {0} before training, {1} after", before, after));
        }
    }
}
