using System;
using System.Drawing;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities
{
	public static class GraphicSampler
	{
		/// <summary>
		/// Points on an ellipse, equally spaced in its parameter: the ellipse has the centre and its two axes
		/// end at edge1 and edge2. The first point lies in the direction of the angle point from the centre.
		/// </summary>
		public static PointF[] SampleEllipse(PointF center, PointF edge1, PointF edge2, PointF angle, int samples)
		{
			double ax = edge1.X - center.X, ay = edge1.Y - center.Y;
			double bx = edge2.X - center.X, by = edge2.Y - center.Y;
			double dx = angle.X - center.X, dy = angle.Y - center.Y;
			double start = Math.Atan2((dx * bx + dy * by) / (bx * bx + by * by), (dx * ax + dy * ay) / (ax * ax + ay * ay));
			PointF[] points = new PointF[samples];
			for (int i = 0; i < samples; i++)
			{
				double t = start + 2 * Math.PI * i / samples;
				points[i] = new PointF((float)(center.X + ax * Math.Cos(t) + bx * Math.Sin(t)), (float)(center.Y + ay * Math.Cos(t) + by * Math.Sin(t)));
			}
			return points;
		}
	}
}
