using System;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function
{
	/// <summary>
	/// A function on [0, 1] given by equally spaced samples, linear between them.
	/// </summary>
	public class SampledFunction
	{
		private readonly float[] samples;

		/// <summary>
		/// The function through the samples: the first at 0, the last at 1.
		/// </summary>
		public SampledFunction(float[] theSamples)
		{
			samples = theSamples;
		}

		/// <summary>
		/// The value at x; outside [0, 1] the value at the nearer end.
		/// </summary>
		public float Evaluate(float x)
		{
			int last = samples.Length - 1;
			if (last == 0)
				return samples[0];
			float position = Math.Max(0f, Math.Min(1f, x)) * last;
			int index = Math.Min((int)position, last - 1);
			return samples[index] + (samples[index + 1] - samples[index]) * (position - index);
		}

		/// <summary>
		/// Fills count elements of the target: element i takes the value at start + offset.X + i * xStep, times
		/// yScale plus offset.Y, rounded down and held within [minValue, maxValue].
		/// </summary>
		public void Resample(Array target, int count, int minValue, int maxValue, float start, float xStep, float yScale, PointF offset)
		{
			Type elementType = target.GetType().GetElementType();
			for (int i = 0; i < count; i++)
			{
				double y = Math.Floor(Evaluate(start + offset.X + i * xStep) * (double)yScale + offset.Y);
				int value = (int)Math.Max(minValue, Math.Min(maxValue, y));
				if (elementType == typeof(short))
					target.SetValue(unchecked((short)value), i);
				else
					target.SetValue(Convert.ChangeType(value, elementType), i);
			}
		}
	}
}
