using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace Bralador.Model.Astro.Tracking
{
	// Maintains a map of fixed pattern elements - star-like features that are fixed relative to the frame, but are
	// not stars. The map persists between frames, and accumulates over a video. Fixed pattern elements shall not be
	// reported as stars.
	//
	// It is populated in two ways:
	// - a candidate scan over the first frame, which decides some candidates at once by their shape (a single
	//   bright pixel, a rectangular block, a profile too sharp for a star, or a group of identical shapes);
	// - observing each following frame: a fixed pattern element stays at the same position in the frame, while a
	//   star follows the field as it moves. Candidates that stay put while the field moves, or that do not
	//   scintillate while the stars do, are taken to be fixed pattern, and so are pixels that stay bright over a
	//   whole run of frames.
	//
	// Decisions made by shape are provisional and are retracted when the spot does not hold over the frames
	// that follow.
	public class FixedPatternMap
	{
		public class Entry
		{
			public double X;
			public double Y;
			public double Fwhm;
			public Reason Reason;
			public int FrameNo;
		}

		public enum Reason
		{
			SinglePixel,
			RectangularBlock,
			IdenticalShapes,
			SharpProfile,
			NoMovement,
			NoScintillation,
			AlwaysBright,
			External
		}

		// A feature found by the scan of the first frame.
		private class Candidate
		{
			public int X0;
			public int Y0;
			public uint FirstValue;
			public double Snr;
			public double Fwhm = double.NaN;
			// The size of the block of bright pixels, and the widths of the profile along the two axes.
			public int Block;
			// The 3 by 3 group of pixels of the first frame, as signal above the background, normalised to the peak.
			// Two fixed pattern elements that look the same have the same group whatever the level of the signal.
			public double[] Shape;
			public double WidthX;
			public double WidthY;
			// How many frames have been observed at this spot.
			public int Observed;
			// How many of those frames have the peak that the frame provides in the pixel that should be there.
			public int SameSpot;
			// Decided already, so the frames left to check move on.
			public bool Decided;
			// Decided as fixed pattern element, but not yet confirmed by the frames that follow.
			public bool Provisional;
			// The values at this spot on the frames observed by now.
			public System.Collections.Generic.List<double> Values = new System.Collections.Generic.List<double>();
		}

		// It must move by this much across the run of frames to be called a fixed pattern element by movement,
		// and repeat at the same spot in the frame for at least this share of the frames checked so far.
		public double MinFieldMove = 2.5;
		public double MinSameSpotShare = 0.95;
		public int MinObservations = 6;

		// Candidates per frame are limited - the scan is a cost that is paid on every frame until the first
		// decisions are made.
		public int CandidateLimit = 24;

		// Peaks found at all - the limit of the detector.
		public int MaxScannedPeaks = 200;

		// Rules that decide a candidate by its shape in the first frame, without waiting for further frames.
		public bool ShapeRules = true;
		// FWHM narrower than anything the optics that the video was taken with can make.
		public double SinglePixelFwhm = 1.3;

		// A rectangle of pixels that are clearly brighter than the image around.
		// The fraction of the peak counted as being within the group, and the level always taken to be the boundary.
		public double BlockFillFraction = 0.4;
		public double BlockEdgeFraction = 0.4;
		// The brightness above the fill level that is allowed on the ring around the group, before it is called star.
		public double BlockRingFraction = 0.35;
		public int MaxBlockSize = 4;

		// At least this many bright spots whose normalised 3 by 3 groups have the same shape, within the tolerance,
		// are all taken to be fixed pattern elements.
		public int IdenticalGroupSize = 6;
		public double IdenticalTolerance = 0.12;

		// A profile narrower than this share of the field FWHM, kept between the two limits, is too sharp for a star.
		public double SharpWidthOfFwhm = 0.5;
		public double MinSharpWidth = 1.6;
		public double MaxSharpWidth = 2.5;

		// The shape rules only decide candidates whose peak has at least this signal to noise ratio.
		public double ShapeMinSnr = 8;

		// A decision by shape is not confirmed until this many frames have been checked, and is retracted when
		// the spot held for less than this share of them.
		public int ConfirmObservations = 6;
		public double ConfirmShare = 0.67;

		// The star scintillation the field must show before a lack of scintillation decides a candidate.
		public double MinStarScintillation = 0.1;

		// Pixel-level detection: the minimum and maximum of every pixel are gathered over a run of this many frames,
		// and the run is scanned for pixels whose minimum stays well above the background, when the field has moved
		// by at least the given amount during the run.
		public int PixelWindowFrames = 50;
		public double PixelTestMinFieldMove = 1;

		// The share of its maximum a pixel's minimum must reach over the run, at least, and the margin above the
		// share a star would keep for the field movement of the run.
		public double PixelMinOfMax = 0.6;
		public double PixelStarMargin = 0.15;

		// The height above the background, in noise sigmas, the minimum of a pixel must reach over the run.
		public double PixelMinHeightSigma = 8;

		// The largest extent, in pixels, of a group of always bright pixels that is still taken as one feature.
		public int MaxAlwaysBrightSize = 16;

		private readonly List<Entry> m_Entries = new List<Entry>();
		// Spots that must not be taken for fixed pattern elements - an object covering them (a planet, the Moon,
		// an aircraft) is not a fixed pattern element.
		private readonly List<double[]> m_Protected = new List<double[]>();
		// Areas of the frame where no always bright pixels are entered.
		private readonly List<Rectangle> m_ExcludedAreas = new List<Rectangle>();
		private readonly List<Candidate> m_Candidates = new List<Candidate>();
		public double FieldFwhm = double.NaN;
		public int Retracted { get; private set; }
		public IList<Entry> Entries
		{
			get { return m_Entries; }
		}

		// The candidates that were found and not yet decided - for diagnosis only.
		public int CandidateCount
		{
			get { return m_Candidates.Count; }
		}

		// The largest amount by which the sensor pattern as a whole has moved across the frame, observed so far.
		public double MaxFieldMove
		{
			get { return m_MaxFieldMove; }
		}

		private double m_MaxFieldMove;
		/// <summary>
		/// Sets the 3 by 3 spot, the 5 by 5 search window and the matching radius of 2.
		/// </summary>
		private const int SPOT_RADIUS = 1;

		// The extremes of the pixel scan, over a run of frames.
		private uint[] m_PixelMin;
		private uint[] m_PixelMax;
		private int m_PixelFrames;
		private double m_PixelFieldMoveMin;
		private double m_PixelFieldMoveMax;
		private double m_PixelBackground;
		private double m_PixelNoise;
		// The faintest of the candidates that were picked from the first frame, above the background.
		private double m_BrightnessFloor;
		// The background of the first frame.
		private double m_Background;
		private int m_Width;
		private int m_Height;

		// Marks a spot around which no entry is to be added.
		public void Protect(double x, double y, double radius)
		{
			m_Protected.Add(new double[] { x, y, radius });
		}

		private bool IsProtected(double x, double y)
		{
			foreach (var p in m_Protected)
			{
				// The protection radius is inclusive.
				if ((p[0] - x)*(p[0] - x) + (p[1] - y)*(p[1] - y) <= p[2]*p[2])
					return true;
			}
			return false;
		}

		// Is there anything known within the radius of the centre of the feature?
		public bool Contains(double x, double y, double radius)
		{
			var r2 = radius*radius;
			foreach (var e in m_Entries)
			{
				if ((e.X - x)*(e.X - x) + (e.Y - y)*(e.Y - y) <= r2)
					return true;
			}

			return false;
		}

		// Removes the detected features that are known already. Returns how many were removed.
		public int RemoveKnown(List<DetectedStar> stars, double radius)
		{
			return stars.RemoveAll(s => Contains(s.X, s.Y, radius));
		}

		// Excludes an area: removes the entries in it and marks the candidates in it as decided. Returns the number
		// of entries removed.
		public int ExcludeArea(Rectangle area)
		{
			m_ExcludedAreas.Add(area);
			// Rectangle.Contains excludes the right and bottom edges. The area is kept so later
			// always-bright pixels in it are skipped as well.
			int removed = m_Entries.RemoveAll(e => area.Contains((int)Math.Round(e.X), (int)Math.Round(e.Y)));
			foreach (var c in m_Candidates)
			{
				if (area.Contains(c.X0, c.Y0))
					c.Decided = true;
			}

			return removed;
		}

		// Adds an entry unless the spot is known already or protected, and marks the candidates near it as decided.
		public void Add(double x, double y, double fwhm, Reason reason, int frameNo)
		{
			// Radius 2 around an existing entry, inclusive. When the spot is refused, nearby
			// candidates are left as they are.
			if (Contains(x, y, SPOT_RADIUS + 1) || IsProtected(x, y))
				return;

			m_Entries.Add(new Entry { X = x, Y = y, Fwhm = fwhm, Reason = reason, FrameNo = frameNo });

			foreach (var c in m_Candidates)
			{
				// A square box, while Contains tests a circle.
				if (Math.Abs(c.X0 - x) <= SPOT_RADIUS + 1 && Math.Abs(c.Y0 - y) <= SPOT_RADIUS + 1)
					c.Decided = true;
			}
		}

		// Scans a frame for candidates and applies the shape rules to them.
		public void Begin(uint[] pixels, int width, int height, uint maxSignalValue, FieldStarDetector detector, int frameNo)
		{
			m_Width = width;
			m_Height = height;
			m_Candidates.Clear();
			// Entries survive a new Begin, and peaks already covered by one are not scanned again.
			m_MaxFieldMove = 0;

			var scanner = new FieldStarDetector
			{
				DetectionSigma = detector.DetectionSigma,
				EdgeMargin = Math.Max(3, detector.EdgeMargin/2),
				MaxPeaks = MaxScannedPeaks,
				ExcludeArea = detector.ExcludeArea,
				RequireBrightNeighbours = false,
				MinFwhm = 0.5,
				MaxFwhm = detector.MaxFwhm
			};

			var peaks = scanner.FindPeaks(pixels, width, height, true);
			var background = scanner.Background;
			var noise = scanner.Sigma;

			m_Background = background;
			m_BrightnessFloor = 0;
			foreach (var peak in peaks)
			{
				if (Contains(peak.X, peak.Y, SPOT_RADIUS + 1))
					continue;

				var candidate = new Candidate
				{
					X0 = peak.X, Y0 = peak.Y, FirstValue = peak.Value, Snr = (peak.Value - background)/Math.Max(noise, 1e-6)
				};

				var star = scanner.FitStarAt(pixels, width, height, maxSignalValue, peak.X, peak.Y, 9, 2.5);
				if (star != null)
					candidate.Fwhm = star.Fwhm;

				candidate.Block = BlockShape(pixels, width, height, peak.X, peak.Y, background);
				candidate.Shape = NormalisedShape(pixels, width, peak.X, peak.Y, background);
				candidate.WidthX = AxisHalfWidth(pixels, width, height, peak.X, peak.Y, background, true);
				candidate.WidthY = AxisHalfWidth(pixels, width, height, peak.X, peak.Y, background, false);

				m_Candidates.Add(candidate);
			}

			ApplyShapeRules(frameNo);
		}

		// The picked candidates are decided the moment they have one of the patterns above.
		public void ApplyShapeRules(int frameNo)
		{
			if (!ShapeRules)
				return;

			foreach (var c in m_Candidates)
			{
				if (c.Decided || c.Snr < ShapeMinSnr)
					continue;

				// Square blocks larger than one pixel come back as 0, so Block > 1 is always a
				// non-square rectangle.
				if (c.Block == 1 || (!double.IsNaN(c.Fwhm) && c.Fwhm < SinglePixelFwhm))
					Enter(c, Reason.SinglePixel, frameNo);
				else if (c.Block > 1)
					Enter(c, Reason.RectangularBlock, frameNo);
			}

			if (!double.IsNaN(FieldFwhm) && FieldFwhm > 0)
			{
				// FieldFwhm 4 gives a limit of 2. FieldFwhm 6 gives 3, clipped to 2.5. FieldFwhm 2
				// gives 1, raised to 1.6.
				var limit = Math.Min(MaxSharpWidth, Math.Max(MinSharpWidth, SharpWidthOfFwhm*FieldFwhm));
				foreach (var c in m_Candidates)
				{
					if (c.Decided || c.Snr < ShapeMinSnr)
						continue;

					// A profile sharp along one axis is enough. A NaN width fails the comparison
					// and decides nothing.
					if (Math.Min(c.WidthX, c.WidthY) <= limit)
						Enter(c, Reason.SharpProfile, frameNo);
				}
			}

			var shaped = m_Candidates.Where(c => !c.Decided && c.Snr >= ShapeMinSnr && c.Shape != null).ToList();
			var taken = new bool[shaped.Count];
			// Grouping is greedy and every member is compared with shape i only. The members of a
			// group that is too small stay free to join a later group.
			for (int i = 0; i < shaped.Count; i++)
			{
				if (taken[i])
					continue;

				var group = new List<int> { i };
				for (int j = i + 1; j < shaped.Count; j++)
				{
					if (!taken[j] && SameShape(shaped[i].Shape, shaped[j].Shape))
						group.Add(j);
				}

				if (group.Count >= IdenticalGroupSize)
				{
					foreach (var index in group)
					{
						taken[index] = true;
						Enter(shaped[index], Reason.IdenticalShapes, frameNo);
					}
				}
			}

			int kept = 0;
			var limited = new List<Candidate>();
			// Decided candidates are always kept. Only the brightest CandidateLimit undecided ones
			// survive.
			foreach (var c in m_Candidates.OrderByDescending(c => c.FirstValue))
			{
				if (c.Decided)
				{
					limited.Add(c);
					continue;
				}

				if (kept >= CandidateLimit)
					continue;

				limited.Add(c);
				kept++;
				// Because of the descending order, this ends as the faintest kept undecided
				// candidate's height above the background. It stays 0 when none is kept.
				m_BrightnessFloor = c.FirstValue - m_Background;
			}

			m_Candidates.Clear();
			// The candidates cut here are gone for good. Only the frames that follow see the list,
			// and they never add to it.
			m_Candidates.AddRange(limited);
		}

		// The width of the profile along the given axis at half the peak level above the background, interpolated
		// linearly between the pixels either side of the half way level, out to the largest block size on each side.
		public double AxisHalfWidth(uint[] pixels, int width, int height, int x0, int y0, double background, bool alongX)
		{
			Func<int, double> at = k =>
			{
				int x = alongX ? x0 + k : x0;
				int y = alongX ? y0 : y0 + k;
				// Positions outside the image count as background.
				return x >= 0 && x < width && y >= 0 && y < height ? pixels[y*width + x] : background;
			};

			var peak = pixels[y0*width + x0] - background;
			if (peak <= 0)
				return double.NaN;

			var half = background + 0.5*peak;
			var profile = new double[2];
			for (int side = 0; side < 2; side++)
			{
				var sign = side == 0 ? -1 : 1;
				// When the profile never falls below half within MaxBlockSize pixels, the side is
				// set to MaxBlockSize + 0.5.
				profile[side] = sign*(MaxBlockSize + 0.5);
				for (int k = 0; k < MaxBlockSize; k++)
				{
					var v0 = at(sign*k);
					var v1 = at(sign*(k + 1));
					if (v1 < half)
					{
						// Linear crossing between k and k + 1. With v0 = 100, v1 = 20 and half =
						// 50 it is 0.625. A lone hot pixel over flat background gives 0.5 per
						// side, a width of 1.0.
						profile[side] = sign*(k + (v0 - half)/Math.Max(1e-9, v0 - v1));
						break;
					}
				}
			}

			return profile[1] - profile[0];
		}

		public string Describe(double x, double y, double radius = SPOT_RADIUS + 2)
		{
			var nearby = m_Candidates
				.Where(k => Math.Abs(k.X0 - x) <= radius && Math.Abs(k.Y0 - y) <= radius)
				.OrderBy(k => Math.Abs(k.X0 - x) + Math.Abs(k.Y0 - y))
				.FirstOrDefault();

			if (nearby == null)
				return " [no candidate within " + radius + " px of the first frame's " + m_Candidates.Count + "]";

			return string.Format(" [candidate ({0},{1}) snr {2:0.0} fwhm {3:0.00} block {4} width x {5:0.00} y {6:0.00} decided {7}]",
				nearby.X0, nearby.Y0, nearby.Snr, nearby.Fwhm, nearby.Block, nearby.WidthX, nearby.WidthY, nearby.Decided);
		}

		// The pixels of a 3 by 3 group around the peak, as signal above the background - returns null if the
		// peak has no signal on its own.
		private static double[] NormalisedShape(uint[] pixels, int width, int x0, int y0, double background)
		{
			var peak = pixels[y0*width + x0] - background;
			if (peak <= 0)
				return null;

			var shape = new double[9];
			int index = 0;
			for (int y = -1; y <= 1; y++)
			{
				for (int x = -1; x <= 1; x++)
					shape[index++] = (pixels[(y0 + y)*width + x0 + x] - background)/peak;
			}

			return shape;
		}

		private bool SameShape(double[] a, double[] b)
		{
			for (int i = 0; i < 9; i++)
			{
				if (Math.Abs(a[i] - b[i]) > IdenticalTolerance)
					return false;
			}

			return true;
		}

		// The size of the block of bright pixels that makes up the feature, when its edges are sharp against the
		// background - 0 if it is not such a block.
		public int BlockShape(uint[] pixels, int width, int height, int x0, int y0, double background)
		{
			var peak = pixels[y0*width + x0] - background;
			if (peak <= 0)
				return 0;

			var fillLevel = background + BlockFillFraction*peak;
			var edgeLevel = background + BlockEdgeFraction*peak;

			// The block is grown only along the row and column through the peak. The loop below
			// checks the whole rectangle.
			int left = x0, right = x0, top = y0, bottom = y0;
			while (left > 0 && x0 - left < MaxBlockSize && pixels[y0*width + left - 1] >= fillLevel) left--;
			while (right < width - 1 && right - x0 < MaxBlockSize && pixels[y0*width + right + 1] >= fillLevel) right++;
			while (top > 0 && y0 - top < MaxBlockSize && pixels[(top - 1)*width + x0] >= fillLevel) top--;
			while (bottom < height - 1 && bottom - y0 < MaxBlockSize && pixels[(bottom + 1)*width + x0] >= fillLevel) bottom++;

			var w = right - left + 1;
			var h = bottom - top + 1;
			// Growth can reach MaxBlockSize pixels on each side, up to 9 wide at the default, so
			// the size is tested again here.
			if (w > MaxBlockSize || h > MaxBlockSize)
				return 0;

			// A square block larger than one pixel is not taken as a block.
			if (w == h && w > 1)
				return 0;

			// A feature that reaches the edge of the image is clipped where it has been read out.
			if (left == 0 || top == 0 || right == width - 1 || bottom == height - 1)
				return 0;

			// Everything inside the block must be above the fill level, and everything on the ring around it below
			// the edge level.
			double inside = 0;
			double ring = 0;
			for (int y = top; y <= bottom; y++)
			{
				for (int x = left; x <= right; x++)
				{
					if (pixels[y*width + x] < fillLevel)
						return 0;

					inside += pixels[y*width + x] - background;
				}
			}

			for (int y = top - 1; y <= bottom + 1; y++)
			{
				for (int x = left - 1; x <= right + 1; x++)
				{
					if (y >= top && y <= bottom && x >= left && x <= right)
						continue;

					if (pixels[y*width + x] >= edgeLevel)
						return 0;

					ring += pixels[y*width + x] - background;
				}
			}

			// The area around the group is nearly all background, which is not how a star's light dies away.
			if (ring > BlockRingFraction*inside)
				return 0;

			// Returns the area, e.g. 3 for a 1 by 3 block and 1 for a lone pixel.
			return w*h;
		}

		// The block, measured around the strongest pixel of the 5 by 5 area about the given position.
		public int BlockShapeNear(uint[] pixels, int width, int height, double x, double y, double background, double noise)
		{
			var x0 = (int)Math.Round(x);
			var y0 = (int)Math.Round(y);
			// Keeps the 5 by 5 window inside the image.
			if (x0 < SPOT_RADIUS + 2 || y0 < SPOT_RADIUS + 2 || x0 >= width - SPOT_RADIUS - 2 || y0 >= height - SPOT_RADIUS - 2)
				return 0;

			int px = x0, py = y0;
			uint max = 0;
			for (int y2 = y0 - SPOT_RADIUS - 1; y2 <= y0 + SPOT_RADIUS + 1; y2++)
			{
				for (int x2 = x0 - SPOT_RADIUS - 1; x2 <= x0 + SPOT_RADIUS + 1; x2++)
				{
					var v = pixels[y2*width + x2];
					if (v > max)
					{
						max = v;
						px = x2;
						py = y2;
					}
				}
			}

			if ((max - background)/Math.Max(noise, 1e-6) < ShapeMinSnr)
				return 0;

			return BlockShape(pixels, width, height, px, py, background);
		}

		// Observes a frame at the positions of the candidates, which gather evidence as long as the fixed pattern
		// element stays put and the star moves.
		public void Observe(uint[] pixels, int width, int height, double background, double noise,
			double fieldMove, double starScintillation, int frameNo)
		{
			// Frames of another size are skipped entirely, including the pixel scan.
			if (width != m_Width || height != m_Height)
				return;

			if (!double.IsNaN(fieldMove))
				m_MaxFieldMove = Math.Max(m_MaxFieldMove, fieldMove);

			ObservePixels(pixels, background, noise, fieldMove, frameNo);

			foreach (var c in m_Candidates)
			{
				// Provisional candidates go on being observed until Decide confirms or retracts
				// them.
				if (c.Decided && !c.Provisional)
					continue;

				// Clamping keeps the 5 by 5 window inside the image. The value read further down
				// still uses the unclamped position.
				int x0 = Math.Max(SPOT_RADIUS + 1, Math.Min(width - SPOT_RADIUS - 2, c.X0));
				int y0 = Math.Max(SPOT_RADIUS + 1, Math.Min(height - SPOT_RADIUS - 2, c.Y0));
				uint max = 0;
				int mx = x0, my = y0;
				for (int y = y0 - SPOT_RADIUS - 1; y <= y0 + SPOT_RADIUS + 1; y++)
				{
					for (int x = x0 - SPOT_RADIUS - 1; x <= x0 + SPOT_RADIUS + 1; x++)
					{
						var v = pixels[y*width + x];
						if (v > max)
						{
							max = v;
							mx = x;
							my = y;
						}
					}
				}

				c.Observed++;
				// Counts only when the window's peak lies within one pixel of the first-frame spot
				// and is over 3 sigma.
				if (Math.Abs(mx - c.X0) <= SPOT_RADIUS && Math.Abs(my - c.Y0) <= SPOT_RADIUS &&
					max > background + 3*noise)
				{
					c.SameSpot++;
				}

				c.Values.Add(pixels[c.Y0*width + c.X0] - background);
				if (c.Values.Count > 50)
					c.Values.RemoveAt(0);
			}

			Decide(background, noise, starScintillation, frameNo);
		}

		// Gathers the pixels and, once a run of frames is complete and the field has moved enough, scans the whole
		// image for the pixels that stay above the background.
		private void ObservePixels(uint[] pixels, double background, double noise, double fieldMove, int frameNo)
		{
			if (PixelWindowFrames <= 0)
				return;

			// The extremes are reallocated and the run restarted whenever the frame size changes.
			if (m_PixelMin == null || m_PixelMin.Length != pixels.Length)
			{
				m_PixelMin = new uint[pixels.Length];
				m_PixelMax = new uint[pixels.Length];
				m_PixelFrames = 0;
			}

			if (m_PixelFrames == 0)
			{
				for (int i = 0; i < pixels.Length; i++)
				{
					m_PixelMin[i] = uint.MaxValue;
					m_PixelMax[i] = 0;
				}

				m_PixelFieldMoveMin = double.MaxValue;
				m_PixelFieldMoveMax = double.MinValue;
				m_PixelBackground = 0;
				m_PixelNoise = 0;
			}

			for (int i = 0; i < pixels.Length; i++)
			{
				var v = pixels[i];
				if (v < m_PixelMin[i])
					m_PixelMin[i] = v;
				if (v > m_PixelMax[i])
					m_PixelMax[i] = v;
			}

			m_PixelFrames++;
			m_PixelBackground += background;
			m_PixelNoise += noise;
			if (!double.IsNaN(fieldMove))
			{
				m_PixelFieldMoveMin = Math.Min(m_PixelFieldMoveMin, fieldMove);
				m_PixelFieldMoveMax = Math.Max(m_PixelFieldMoveMax, fieldMove);
			}

			if (m_PixelFrames < PixelWindowFrames)
				return;

			var fieldMoveRange = m_PixelFieldMoveMax - m_PixelFieldMoveMin;
			var fwhm = double.IsNaN(FieldFwhm) ? 3.5 : FieldFwhm;
			// Fraction of its peak a Gaussian star of this FWHM keeps when it is shifted by the
			// field move range. With fwhm 3.5 and a range of 1.5 this is exp(-2.77*2.25/12.25) =
			// 0.60. The Math.Max keeps the divisor at 1 or more.
			var scintillation = Math.Exp(-4*Math.Log(2)*fieldMoveRange*fieldMoveRange/Math.Max(1, fwhm*fwhm));

			// The run is only scanned when the field has moved enough that a star cannot keep its pixels bright
			// over the whole run.
			if (fieldMoveRange >= PixelTestMinFieldMove && scintillation + PixelStarMargin < 0.9)
				DecidePixels(frameNo, Math.Max(PixelMinOfMax, scintillation + PixelStarMargin));

			// The run restarts whether or not it was scanned. The next call reinitialises the
			// extremes because the frame count is 0.
			m_PixelFrames = 0;
		}

		private void DecidePixels(int frameNo, double minOfMax)
		{
			var background = m_PixelBackground/PixelWindowFrames;
			var noise = m_PixelNoise/PixelWindowFrames;
			// Required height of a pixel's minimum above the background. With noise 2 and a
			// brightness floor of 100 it is max(16, 80) = 80. A floor of 0 leaves only the sigma
			// rule.
			var ceiling = Math.Max(PixelMinHeightSigma*Math.Max(noise, 0.5), 0.8*m_BrightnessFloor);
			var climb = 2.5*noise;

			var candidate = new bool[m_PixelMin.Length];
			// Border pixels are never candidates. Because of this, the 4-neighbours checked in the
			// first fill cannot wrap across rows.
			for (int y = 1; y < m_Height - 1; y++)
			{
				int row = y*m_Width;
				for (int x = 1; x < m_Width - 1; x++)
				{
					int i = row + x;

					// Whatever stays well above the background for the whole run, and keeps a large share of its
					// maximum, is a candidate.
					var floor = m_PixelMin[i] - background + climb;
					if (floor < ceiling)
						continue;

					var top = m_PixelMax[i] - background;
					if (floor >= minOfMax*top)
						candidate[i] = true;
				}
			}

			for (int y = 1; y < m_Height - 1; y++)
			{
				for (int x = 1; x < m_Width - 1; x++)
				{
					int i0 = y*m_Width + x;
					if (!candidate[i0])
						continue;

					int bx = x, by = y;
					// Starting at -1 makes the first pixel the brightest. top holds the raw
					// minimum, not the height above the background, and the half-way level below
					// relies on that.
					double top = -1;
					int left = x, right = x, bottom = y, topEdge = y;
					var cluster = new HashSet<int>();
					var queue = new Stack<int>();
					queue.Push(i0);
					// Each pixel is cleared before it is pushed, so it enters the stack at most
					// once.
					candidate[i0] = false;
					while (queue.Count > 0)
					{
						var i = queue.Pop();
						cluster.Add(i);
						var px = i%m_Width;
						var py = i/m_Width;
						var level = m_PixelMin[i];
						if (level > top)
						{
							top = level;
							bx = px;
							by = py;
						}
						
						if (px < left)
							left = px;
						if (px > right)
							right = px;
						// bottom holds the smallest row index and topEdge the largest.
						if (py < bottom)
							bottom = py;
						if (py > topEdge)
							topEdge = py;

						foreach (var n in new[] { i - 1, i + 1, i - m_Width, i + m_Width })
						{
							if (n >= 0 && n < candidate.Length && candidate[n])
							{
								candidate[n] = false;
								queue.Push(n);
							}
						}
					}

					// A group of candidate pixels larger than a feature is left out.
					if (right - left + 1 > MaxAlwaysBrightSize || topEdge - bottom + 1 > MaxAlwaysBrightSize)
						continue;

					// The group is grown to the neighbouring pixels whose minimum is at least half way between the
					// background and the brightest minimum of the group; a group that grows beyond the size limit
					// is left out.
					var level2 = background + 0.5*(top - background);
					var full = new HashSet<int>(cluster);
					var grow = new Stack<int>(cluster);
					var scattered = false;
					while (grow.Count > 0 && !scattered)
					{
						var i = grow.Pop();
						var px = i%m_Width;
						foreach (var n in new[] { i - 1, i + 1, i - m_Width, i + m_Width })
						{
							if (n < 0 || n >= m_PixelMin.Length || full.Contains(n) || m_PixelMin[n] < level2)
								continue;

							// Stops i - 1 and i + 1 from wrapping to the other end of the
							// neighbouring row. Grown pixels can lie on the border, unlike the
							// candidates.
							if (Math.Abs(n%m_Width - px) > 1)
								continue;

							full.Add(n);
							grow.Push(n);
							if (n%m_Width < left)
								left = n%m_Width;
							if (n%m_Width > right)
								right = n%m_Width;
							if (n/m_Width < bottom)
								bottom = n/m_Width;
							if (n/m_Width > topEdge)
								topEdge = n/m_Width;

							if (right - left + 1 > MaxAlwaysBrightSize || topEdge - bottom + 1 > MaxAlwaysBrightSize)
							{
								scattered = true;
								break;
							}
						}
					}

					if (scattered)
						continue;

					// Only the brightest pixel of the group is tested against the excluded areas.
					if (m_ExcludedAreas.Any(a => a.Contains(bx, by)))
						continue;

					// Add can still refuse the spot when it is near an entry or protected.
					Add(bx, by, double.NaN, Reason.AlwaysBright, frameNo);
				}
			}
		}

		private void Decide(double background, double noise, double starScintillation, int frameNo)
		{
			foreach (var c in m_Candidates)
			{
				if (c.Provisional && c.Observed >= ConfirmObservations)
				{
					c.Provisional = false;
					// Entries made by Enter have integer coordinates, so exact equality finds
					// them. A retracted candidate stays decided, so later frames never enter it
					// again.
					if (c.SameSpot < ConfirmShare*c.Observed)
						Retracted += m_Entries.RemoveAll(e => e.X == c.X0 && e.Y == c.Y0);
				}
			}

			foreach (var c in m_Candidates)
			{
				if (c.Decided || c.Observed < MinObservations)
					continue;

				var share = c.SameSpot*1.0/c.Observed;

				// When the field has moved enough, a candidate that stays at the same spot is fixed pattern.
				if (m_MaxFieldMove >= MinFieldMove && share >= MinSameSpotShare)
				{
					Enter(c, Reason.NoMovement, frameNo);
					continue;
				}

				// In a scintillating field that is not moving enough to tell otherwise, a fixed pattern element
				// does not scintillate, while a star at this spot would.
				if (!double.IsNaN(starScintillation) && starScintillation >= MinStarScintillation && share >= MinSameSpotShare &&
					c.Values.Count >= 2*MinObservations)
				{
					var mean = c.Values.Average();
					if (mean > 8*noise)
					{
						var deviation = Math.Sqrt(c.Values.Sum(v => (v - mean)*(v - mean))/(c.Values.Count - 1));
						// With starScintillation 0.2, mean 1000 and noise 5, the deviation must
						// stay below 50 (a quarter of the star level) and at most max(10, 60).
						if (deviation/mean < 0.25*starScintillation && deviation <= Math.Max(2*noise, 0.06*mean))
						{
							Enter(c, Reason.NoScintillation, frameNo);
							continue;
						}
					}
				}

				// A candidate that mostly does not stay at its spot after many observations is taken to be a star.
				if (c.Observed >= 4*MinObservations && share < 0.5)
					c.Decided = true;
			}
		}

		private void Enter(Candidate c, Reason reason, int frameNo)
		{
			// The candidate is decided even when the entry is refused, so it is not checked again.
			c.Decided = true;
			if (Contains(c.X0, c.Y0, SPOT_RADIUS + 1) || IsProtected(c.X0, c.Y0))
				return;

			m_Entries.Add(new Entry { X = c.X0, Y = c.Y0, Fwhm = c.Fwhm, Reason = reason, FrameNo = frameNo });

			// Decisions by shape still have to be checked as the video runs, and are retracted if the spot does
			// not hold over the frames that follow.
			c.Provisional = reason == Reason.SinglePixel || reason == Reason.RectangularBlock || reason == Reason.IdenticalShapes ||
				 reason == Reason.SharpProfile;
		}

		public override string ToString()
		{
			// The format indices do not follow the argument order. {9} is the sharp-profile count
			// and {10} is Retracted.
			return string.Format("{0} entries ({1} single pixels, {2} rectangular blocks, {3} identical shapes, {9} sharp profiles, {4} no movement, {5} no scintillation, {6} always bright, {7} other) from {8} candidates, {10} retracted",
				m_Entries.Count, m_Entries.Count(e => e.Reason == Reason.SinglePixel), m_Entries.Count(e => e.Reason == Reason.RectangularBlock),
				m_Entries.Count(e => e.Reason == Reason.IdenticalShapes),
				m_Entries.Count(e => e.Reason == Reason.NoMovement), m_Entries.Count(e => e.Reason == Reason.NoScintillation),
				m_Entries.Count(e => e.Reason == Reason.AlwaysBright), m_Entries.Count(e => e.Reason == Reason.External),
				m_Candidates.Count, m_Entries.Count(e => e.Reason == Reason.SharpProfile), Retracted);
		}
	}
}
