/*
 * Implements a fully connected feed-forward network with a scaled tanh activation, trained by
 * single-sample backpropagation. CreateNet builds the layers, one reusable output buffer per layer
 * and one Normalizer per input, and Init randomises the weights. Update runs the forward pass and
 * records each neuron's output, which Learn then reads, so Learn must follow an Update on the same
 * inputs. GetWeights and PutWeights flatten and restore every weight plus the normalizer ranges in
 * one fixed order, and Serialize stores or loads that block in a binary file.
 */
using System;
using System.Linq;
using System.IO;

namespace GalteZo
{
    class NeuralNet
    {
        int generation;

        /// <summary>
        /// Handles only as many values as the shorter of the two arrays, so extra inputs or extra
        /// normalizers are skipped.
        /// </summary>
        internal void ModifyMinMax(float[] inputs)
        {
            for (int i = 0; i < Math.Min(inputs.Length, normalizers.Length); i++)
            {
                normalizers[i].ModifyMinMax(inputs[i]);
            }
        }

        /// <summary>
        /// Overwrites inputs in place and uses the same shorter-length rule, so any inputs beyond
        /// the normalizer count stay unscaled.
        /// </summary>
        internal void NormalizeInputs(float[] inputs, float inputMultiplier)
        {

            for (int i = 0; i < Math.Min(inputs.Length, normalizers.Length); i++)
            {
                inputs[i] = normalizers[i].Normalize(inputs[i], inputMultiplier);
            }

        }

        float[] inputs;
        /// <summary>
        /// One per network input; their min and max are also carried in the weight block and in
        /// files.
        /// </summary>
        Normalizer[] normalizers;

        internal void DumpNormalizer()
        {
        }

        int numInputs;
        int numOutputs;
        int numHiddenLayers;
        int numNeuronsPerHiddenLayer;
        float activationMultiplier;
        float activationResponse;

        NeuronLayer[] layers;

        /// <summary>
        /// One buffer per layer, sized to that layer's neuron count, allocated once and reused by
        /// every Update call.
        /// </summary>
        float[][] outputsTable;

        char[] FILETYPE = { 'N', 'N', ' ', ' ' };

        internal NeuralNet(int numInputs, int numOutputs, int numHiddenLayers, int numNeuronsPerHiddenLayer,
            float activationMultiplier, float activationResponse)
        {

            this.numInputs = numInputs;
            this.numOutputs = numOutputs;
            this.numHiddenLayers = numHiddenLayers;
            this.numNeuronsPerHiddenLayer = numNeuronsPerHiddenLayer;
            this.activationMultiplier = activationMultiplier;
            this.activationResponse = activationResponse;

            generation = 0;

            // CreateNet reads the fields assigned above, so they must be set first.
            CreateNet();

        }

        void CreateNet()
        {
            normalizers = new Normalizer[numInputs];
            for (int i = 0; i < normalizers.Length; i++)
            {
                normalizers[i] = new Normalizer();
            }

            // With zero hidden layers a single layer maps inputs straight to outputs; otherwise
            // the output layer takes the width of the last hidden layer.
            layers = new NeuronLayer[numHiddenLayers+1];

            if (numHiddenLayers > 0)
            {
                layers[0] = new NeuronLayer(numNeuronsPerHiddenLayer, numInputs);

                for (int i = 1; i < numHiddenLayers; ++i)
                {
                    layers[i] = new NeuronLayer(numNeuronsPerHiddenLayer, numNeuronsPerHiddenLayer);
                }
                layers[numHiddenLayers] = new NeuronLayer(numOutputs, numNeuronsPerHiddenLayer);
            }
            else
            {
                layers[0] = new NeuronLayer(numOutputs, numInputs);
            }

            outputsTable = new float[numHiddenLayers + 1][];

            for (int i = 0; i < numHiddenLayers + 1; i++)
            {
                outputsTable[i] = new float[layers[i].numNeurons];
            }

        }

        /// <summary>
        /// Order: layer by layer, neuron by neuron, numInputs weights then the bias at index
        /// numInputs, followed by a min and max pair per normalizer.
        /// </summary>
        internal float[] GetWeights(bool neurons, bool normalizers)
        {
            float[] weights = new float[GetNumberOfWeights(neurons, normalizers)];

            int cWeight = 0;

            if (neurons)
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    for (int j = 0; j < layers[i].numNeurons; j++)
                    {
                        for (int k = 0; k < layers[i].neurons[j].numInputs + 1; k++)
                        {
                            weights[cWeight++] = layers[i].neurons[j].weights[k];
                        }
                    }
                }
            }

            if (normalizers)
            {

                for (int i = 0; i < this.normalizers.Length; i++)
                {
                    weights[cWeight++] = this.normalizers[i].min;
                    weights[cWeight++] = this.normalizers[i].max;
                }
            }
            return weights;
        }

        /// <summary>
        /// Sets every weight, bias included, from TF.Rand(1f); normalizer ranges are left
        /// unchanged.
        /// </summary>
        internal void Init()
        {

            for (int i = 0; i < this.layers.Length; i++)
            {
                for (int j = 0; j < layers[i].numNeurons; j++)
                {
                    for (int k = 0; k < layers[i].neurons[j].numInputs + 1; k++)
                    {
                        layers[i].neurons[j].weights[k] = TF.Rand(1f);
                    }
                }
            }

        }

        /// <summary>
        /// Reads in exactly the order GetWeights writes, starting at cWeight, and leaves cWeight
        /// past the consumed values so the caller can keep reading the same array.
        /// </summary>
        internal void PutWeights(float[] weights, ref int cWeight, bool neurons, bool normalizers)
        {
            if (neurons)
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    for (int j = 0; j < layers[i].numNeurons; j++)
                    {
                        for (int k = 0; k < layers[i].neurons[j].numInputs + 1; k++)
                        {
                            layers[i].neurons[j].weights[k] = weights[cWeight++];
                        }
                    }
                }
            }

            if (normalizers)
            {

                for (int i = 0; i < this.normalizers.Length; i++)
                {
                    this.normalizers[i].min = weights[cWeight++];
                    this.normalizers[i].max = weights[cWeight++];
                }
            }

        }

        /// <summary>
        /// Counts each layer as neuron count times (first neuron's inputs + 1). Example: 2 inputs,
        /// one hidden layer of 3 and 1 output give 3 × 3 + 1 × 4 = 13, plus 2 × 2 = 4 normalizer
        /// values, for 17.
        /// </summary>
        internal int GetNumberOfWeights(bool neurons, bool normalizers)
        {
            int result = 0;

            if (neurons)
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    {
                        result += layers[i].numNeurons * (layers[i].neurons[0].numInputs + 1);
                    }
                }
            }

            if (normalizers)
            {
                result += this.normalizers.Length * 2;
            }

            return result;
        }

        /// <summary>
        /// The array returned is the output layer's buffer in outputsTable, so the next Update
        /// overwrites it. The inputs must hold at least as many values as the first layer's input
        /// count.
        /// </summary>
        internal float[] Update(float[] inputs)
        {
            this.inputs = inputs;

            float[] outputs = null;

            for (int i = 0; i < numHiddenLayers + 1; ++i)
            {
                if (i > 0)
                    inputs = outputs;

                outputs = outputsTable[i];

                int cOutput = 0;

                int cInput = 0;

                int numInputs = layers[i].neurons[0].numInputs;

                for (int j = 0; j < layers[i].numNeurons; j++)
                {

                    float netInput = 0;

                    var neuron = layers[i].neurons[j];
                    var neuronWeights = neuron.weights;

                    for (int k = 0; k < numInputs; k++)
                    {
                        netInput += neuronWeights[k] * inputs[cInput++];
                    }

                    //add in the bias
                    netInput += neuronWeights[numInputs];

                    netInput = Sigmoid(netInput, activationMultiplier, activationResponse);

                    neuron.output = netInput; //save for backprop
                    
                    outputs[cOutput++] = netInput;

                    // Every neuron in a layer reads the same inputs from the beginning.
                    cInput = 0;

                }

            }

            return outputs;

        }

        /// <summary>
        /// All errors are computed before any weight changes, because each hidden error uses the
        /// next layer's current weights. First-layer deltas use the inputs passed here, so they
        /// should match the preceding Update.
        /// </summary>
        internal void Learn(float[] targetOutputs, float[] inputs, float learningRate)
        {
            int n = numHiddenLayers;

            //calculate error
            for (; n >= 0; n--)
            {
                for (int i = 0; i < layers[n].numNeurons; i++)
                {

                    var neuron = layers[n].neurons[i];

                    // Output error is (target − output) times the activation slope; targetOutputs
                    // needs one value per output neuron.
                    if (n == this.numHiddenLayers)   //output neuron
                    {

                        neuron.error = (targetOutputs[i] - neuron.output) * SigmoidDerivative(neuron.output, this.activationMultiplier,
                            this.activationResponse);

                    }
                    else
                    {
                        neuron.error = 0;

                        // Sums each next-layer neuron's error times the weight it gives this
                        // neuron, which is stored at index i.
                        for (int j = 0; j < layers[n + 1].numNeurons; j++)
                        {
                            neuron.error += layers[n + 1].neurons[j].error * layers[n + 1].neurons[j].weights[i];
                        }

                        neuron.error *= SigmoidDerivative(neuron.output, this.activationMultiplier,
                            this.activationResponse);

                    }

                }

            }

            //modify weights
            n = 0;

            for (; n <= numHiddenLayers; n++)
            {

                for (int i = 0; i < layers[n].numNeurons; i++)
                {

                    var neuron = layers[n].neurons[i];

                    float delta = 0f;

                    if (n == 0) //first layer?
                    {
                        for (int j = 0; j < neuron.numInputs; j++)
                        {
                            delta = learningRate * neuron.error
                                * inputs[j];

                            neuron.weights[j] += delta;
                        }

                        // The bias behaves as an input fixed at 1, so its delta is just
                        // learningRate × error.
                        delta = learningRate * neuron.error;

                        neuron.weights[neuron.numInputs] += delta;

                    }
                    else
                    {
                        for (int j = 0; j < neuron.numInputs; j++)
                        {
                            delta = learningRate * neuron.error
                                * layers[n - 1].neurons[j].output;

                            neuron.weights[j] += delta;
                        }

                        delta = learningRate * neuron.error;

                        neuron.weights[neuron.numInputs] += delta;

                    }
                }

            }

        }

        /// <summary>
        /// Output lies between −multiplier and +multiplier, and a larger response flattens the
        /// curve. Example: netinput 1, multiplier 2, response 1 gives about 1.52.
        /// </summary>
        private float Sigmoid(float netinput, float multiplier, float response)
        {
            return multiplier * (float)Math.Tanh(netinput / (response));
        }

        /// <summary>
        /// Slope of Sigmoid written in terms of its output y. Example: multiplier 1, response 1, y
        /// 0.5 gives 0.75.
        /// </summary>
        private float SigmoidDerivative(float netSigmoid, float multiplier, float response)
        {
            return (1 / response) * (multiplier - (netSigmoid * netSigmoid / multiplier));
        }

        /// <summary>
        /// The stored layout is the header, the int 1, the weight count, the GetWeights block, the
        /// generation, then each input's min and max again. A load returns false after a message if
        /// the file is missing or the weight count differs from this network's, so the file must
        /// come from a net of the same shape.
        /// </summary>
        internal bool Serialize(String fileName, bool isStoring)
        {

            Stream s = null;

            if (isStoring)
            {

                s = new FileStream(fileName, FileMode.Create, FileAccess.Write);

                var bw = new BinaryWriter(s);

                bw.Write(FILETYPE);

                bw.Write(1); //fileversion

                var nw = GetNumberOfWeights(true, true);

                bw.Write(nw);

                var weights = GetWeights(true, true);

                for (int i = 0; i < nw; i++)
                {
                    bw.Write(weights[i]);
                }

                bw.Write(generation);

                for (int i = 0; i < numInputs; ++i)
                {
                    bw.Write(normalizers[i].min);
                    bw.Write(normalizers[i].max);
                }

                bw.Close();

            }
            else
            {

                if (!File.Exists(fileName))
                {
                    TF.MessageBox(String.Format("NN File not found.\n\n{0}", fileName));
                    return false;
                }

                s = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                using BinaryReader br = new BinaryReader(s);

                br.ReadChars(4);

                var versionDWORD = br.ReadInt32();

                var numWeights = br.ReadInt32();

                if (numWeights != GetNumberOfWeights(true, true))
                {
                    br.Close();
                    TF.MessageBox(String.Format("Wrong number of weights.\n\n{0}", fileName));
                    return false;
                }

                // All weights are read into a temporary array before PutWeights, so a file that
                // ends inside this block throws before the network changes.
                var weights = new float[numWeights];

                for (int i = 0; i < numWeights; ++i)
                {
                    weights[i] = br.ReadSingle();
                }

                int cWeight = 0;

                PutWeights(weights, ref cWeight, true, true);

                var generationDWORD = br.ReadInt32();

                // These pairs overwrite the normalizer ranges that PutWeights has just set.
                for (int i = 0; i < numInputs; ++i)
                {
                    normalizers[i].min = br.ReadSingle();
                    normalizers[i].max = br.ReadSingle();
                }

                br.Close();

            }
            return true;
        }

        /// <summary>
        /// Later Update and Learn calls use these values; the weights are left unchanged.
        /// </summary>
        internal void SetParameters(float activationMultiplier, float activationResponse)
        {
            this.activationResponse = activationResponse;
            this.activationMultiplier = activationMultiplier;

        }
    }

}
