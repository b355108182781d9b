/*
 * Holds the parts of a layered neural network: NeuronLayer creates numNeurons neurons that share
 * one input count, and each Neuron keeps one weight more than its inputs, seeded by TF.Rand, with
 * output and error starting at -1. Normalizer scales values between a recorded min and max onto
 * the range from -multiplier to +multiplier and back.
 */
using System;

namespace GalteZo
{
	class Neuron
	{
		internal int numInputs;
		internal float[] weights;
		internal float output;
		internal float error;
		
		internal Neuron(int numInputs)
		{
			this.numInputs = numInputs;

			weights = new float[numInputs+1];
			for (int i=0; i < numInputs+1; i++)
				weights[i] = TF.Rand(1);

			output = -1;
			error = -1;
		}
	}

	class Normalizer
	{
		internal float min, max;

		internal Normalizer()
		{
			this.min = +1e10f;
			this.max = -1e10f;
		}

		internal Normalizer(float min, float max)
		{
			this.min = min;
			this.max = max;
		}

		internal void ModifyMinMax(float value)
		{
			min = Math.Min(value, min);
			max =	Math.Max(value, max);
		}

		/// <summary>
		/// Example: with min 0, max 10 and multiplier 1, 5 maps to 0 and 10 maps to 1; DeNormalize
		/// maps 0 back to 5. When max is not above min, Normalize gives multiplier and DeNormalize
		/// gives min.
		/// </summary>
		internal float Normalize(float value, float multiplier)
		{
			if (max > min)
				value = 2*multiplier*(value-min)/(max-min) - multiplier;
			else
				value = multiplier;
			return value;
		}

		internal float DeNormalize(float value, float multiplier)
		{
			if (max > min)
				value = (value+multiplier)*(max-min)/(2*multiplier) + min;
			else
				value = min;
			return value;
		}

		internal void Dump()
		{
		}
	}

	class NeuronLayer
	{
		internal int numNeurons;
		internal Neuron[] neurons;
		
		internal NeuronLayer(int numNeurons, int numInputsPerNeuron)
		{
			this.numNeurons = numNeurons;

			neurons = new Neuron[numNeurons];
			for (int i=0; i < numNeurons; i++)
				neurons[i] = new Neuron(numInputsPerNeuron);
		}
	}
}
