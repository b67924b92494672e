// Stand-in for the analysis library's regions (Ellalin.Metrology.Analysis.Interop.Regions):
// polygon shapes named by ROIs, and a spec that marks a shape's outline in a mask.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Ellalin.Metrology.Analysis.Interop.Regions
{
	/// <summary>
	/// A closed polygon in image coordinates, belonging to the ROIs named in ROIs.
	/// </summary>
	public class Shape
	{
		private List<string> rois = new List<string>();
		private Point[] vertices;

		public Shape(params Point[] vertices)
		{
			this.vertices = vertices;
		}

		public List<string> ROIs
		{
			get
			{
				return this.rois;
			}
		}

		public Point[] Vertices
		{
			get
			{
				return this.vertices;
			}
		}
	}

	/// <summary>
	/// Shapes and the ROIs they make up; an ROI's region id is its index in ROIs.
	/// </summary>
	public class RegionSpec : IDisposable
	{
		private List<Shape> shapes = new List<Shape>();
		private List<string> rois = new List<string>();

		public List<Shape> Shapes
		{
			get
			{
				return this.shapes;
			}
		}

		public List<string> ROIs
		{
			get
			{
				return this.rois;
			}
		}

		/// <summary>
		/// Marks with the ROI's region id every mask pixel on the outline of the ROI's shapes.
		/// </summary>
		public unsafe void MakeMaskOutline(string roiName, RegionIdMatrix2D mask)
		{
			int regionId = this.rois.IndexOf(roiName);
			Core.Window2D* window = (Core.Window2D*)mask.GetInternalWindow2D();

			foreach (Shape shape in this.shapes)
			{
				if (!shape.ROIs.Contains(roiName))
				{
					continue;
				}

				Point[] v = shape.Vertices;

				for (int i = 0; i < v.Length; i++)
				{
					Point a = v[i];
					Point b = v[(i + 1) % v.Length];
					int steps = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));

					for (int s = 0; s <= steps; s++)
					{
						int x = a.X + (steps == 0 ? 0 : (int)Math.Round((b.X - a.X) * (double)s / steps)) - window->X;
						int y = a.Y + (steps == 0 ? 0 : (int)Math.Round((b.Y - a.Y) * (double)s / steps)) - window->Y;

						if (x >= 0 && y >= 0 && x < mask.Width && y < mask.Height)
						{
							mask[y, x] = regionId;
						}
					}
				}
			}
		}

		public void Dispose()
		{
		}
	}
}
