/*
 * Shows how the pixels of a 16x16 box at the centre of the video frame vary over the first N
 * frames of the video, where the two arrow buttons step N between 2 and 70. Each click runs
 * Process. Process clears seven parallel lists of 256 AverageCalculator objects, one calculator
 * per pixel. It feeds each frame's pixel values into every list whose window covers that frame,
 * computes the lists, and passes each one with its picture box and labels to Plot. Plot draws each
 * pixel's average as a black line with a red ± sigma bar and shows the median sigma.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Astro.Calibration;

using Bralador.Astrometry.Util;

using Bralador.Calibration;
using Bralador.Model.Context;
using Bralador.Model.Numerical;
using Bralador.PInvoke;
using Bralador.Stars;

namespace Bralador.Video
{
	public partial class frmIntegrationDetectionTest : Form
	{
		/// <summary>
		/// Supplies the frame player whose Video gives the first frame number, the frame size and
		/// the frame bitmaps.
		/// </summary>
		private IImageHostCallbacks m_Host;

		/// <summary>
		/// Number of frames, counted from FirstFrame, that Process reads; the two button handlers
		/// keep it within 2..70.
		/// </summary>
		private int m_FramesToProcess = 2;

		/// <summary>
		/// Bundles one window's calculators with the picture box, labels and title text, so a
		/// single Plot method serves all seven windows.
		/// </summary>
		internal class IntegrationIntervalTestContext
		{
			public List<AverageCalculator> List;
			public PictureBox GraphControl;
			public Label TitleLabel;
			public Label SigmaLabel;
			public string TitleFormatStr;
		}

		/// <summary>
		/// One calculator per pixel, indexed y*16+x. This list takes every frame in the range,
		/// while the numbered lists below take only the newest 2, 4, ... 64 frames of it.
		/// </summary>
		private List<AverageCalculator> m_AllAverages = new List<AverageCalculator>();
		private List<AverageCalculator> m_Averages2 = new List<AverageCalculator>();
		private List<AverageCalculator> m_Averages4 = new List<AverageCalculator>();
		private List<AverageCalculator> m_Averages8 = new List<AverageCalculator>();
		private List<AverageCalculator> m_Averages16 = new List<AverageCalculator>();
		private List<AverageCalculator> m_Averages32 = new List<AverageCalculator>();
		private List<AverageCalculator> m_Averages64 = new List<AverageCalculator>();
		private List<double> medians = new List<double>();

		public frmIntegrationDetectionTest(IImageHostCallbacks host)
		{
			InitializeComponent();
			m_Host = host;

			// Plot draws into these bitmaps through Graphics.FromImage, so each box needs an Image
			// before the first click.
			pictureBox.Image = new Bitmap(pictureBox.Width, pictureBox.Height);
			pbox2.Image = new Bitmap(pbox2.Width, pbox2.Height);
			pbox4.Image = new Bitmap(pbox4.Width, pbox4.Height);
			pbox8.Image = new Bitmap(pbox8.Width, pbox8.Height);
			pbox16.Image = new Bitmap(pbox16.Width, pbox16.Height);
			pbox32.Image = new Bitmap(pbox32.Width, pbox32.Height);
			pbox64.Image = new Bitmap(pbox64.Width, pbox64.Height);

			// 256 = 16x16, the pixel count of the box Process reads.
			for (int i = 0; i < 256; i++)
			{
				medians.Add(0);
				m_AllAverages.Add(new AverageCalculator());
				m_Averages2.Add(new AverageCalculator());
				m_Averages4.Add(new AverageCalculator());
				m_Averages8.Add(new AverageCalculator());
				m_Averages16.Add(new AverageCalculator());
				m_Averages32.Add(new AverageCalculator());
				m_Averages64.Add(new AverageCalculator());
			}
		}

		private void button2_Click(object sender, EventArgs e)
		{
			m_FramesToProcess--;
			if (m_FramesToProcess < 2) m_FramesToProcess = 2;
			Process();
		}

		private void button1_Click(object sender, EventArgs e)
		{
			m_FramesToProcess++;
			if (m_FramesToProcess > 70) m_FramesToProcess = 70;
			Process();
		}

		private void Process()
		{
			// Centred 16x16 box; for a 640x480 video it starts at (312, 232).
			Rectangle star = new Rectangle(
				m_Host.FramePlayer.Video.Width / 2 - 8,
				m_Host.FramePlayer.Video.Height / 2 - 8, 16, 16);

			// The calculators are reused across clicks, so points from the previous run must be
			// cleared first.
			m_AllAverages.ForEach(c => c.ClearDataPoints());
			m_Averages2.ForEach(c => c.ClearDataPoints());
			m_Averages4.ForEach(c => c.ClearDataPoints());
			m_Averages8.ForEach(c => c.ClearDataPoints());
			m_Averages16.ForEach(c => c.ClearDataPoints());
			m_Averages32.ForEach(c => c.ClearDataPoints());
			m_Averages64.ForEach(c => c.ClearDataPoints());

			int pass = 0;

			// Walks from the newest frame in the range down to FirstFrame, so pass 0 is the newest
			// frame. A window of size k therefore takes passes 0..k-1, the last k frames. For
			// example, N=5 with FirstFrame 0 reads frames 4, 3, 2, 1, 0.
			for (int i = m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 1; i >= m_Host.FramePlayer.Video.FirstFrame; i--)
			{
				using (Bitmap b = m_Host.FramePlayer.Video.GetBitmap(i))
				{
					int[,] pixels = Astro.Images.BitmapFilter.GetPixelArray(b, star);

					List<List<AverageCalculator>> lists = new List<List<AverageCalculator>>();
					lists.Add(m_AllAverages);
					// The window of 2 stops taking frames after passes 0 and 1; the larger windows
					// follow the same pattern.
					if (pass < 2) lists.Add(m_Averages2);
					if (pass < 4) lists.Add(m_Averages4);
					if (pass < 8) lists.Add(m_Averages8);
					if (pass < 16) lists.Add(m_Averages16);
					if (pass < 32) lists.Add(m_Averages32);
					if (pass < 64) lists.Add(m_Averages64);

					for (int x = 0; x < 16; x++)
						for (int y = 0; y < 16; y++)
						{
							int val = pixels[x, y];
							// The same pixel value goes into the matching calculator of every
							// window selected for this frame.
							foreach (List<AverageCalculator> l in lists)
								l[y * 16 + x].AddDataPoint(val);
						}

				}
				pass++;
			}

			// Shows the newest frame of the range, the same frame read on pass 0.
			pbFrame.Image = m_Host.FramePlayer.Video.GetBitmap(m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 1);
			pbFrame.Refresh();

			// Compute runs once all points are added and before Plot reads Average and Sigma.
			m_AllAverages.ForEach(r => r.Compute());
			m_Averages2.ForEach(r => r.Compute());
			m_Averages4.ForEach(r => r.Compute());
			m_Averages8.ForEach(r => r.Compute());
			m_Averages16.ForEach(r => r.Compute());
			m_Averages32.ForEach(r => r.Compute());
			m_Averages64.ForEach(r => r.Compute());

			IntegrationIntervalTestContext ctxAll = new IntegrationIntervalTestContext
			{
				GraphControl = pictureBox,
				List = m_AllAverages,
				TitleLabel = lblTitleAll,
				SigmaLabel = lblVarianceAll,
				TitleFormatStr = string.Format("All Frames ({0} - {1})", m_Host.FramePlayer.Video.FirstFrame, m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 1)
			};

			IntegrationIntervalTestContext ctx2 = new IntegrationIntervalTestContext
			{
				GraphControl = pbox2,
				List = m_Averages2,
				TitleLabel = lblTitle2,
				SigmaLabel = lblVariance2,
				TitleFormatStr = string.Format("Last 2 Frames ({0} - {1})", m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 2, m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 1)
			};

			IntegrationIntervalTestContext ctx4 = new IntegrationIntervalTestContext
			{
				GraphControl = pbox4,
				List = m_Averages4,
				TitleLabel = lblTitle4,
				SigmaLabel = lblVariance4,
				TitleFormatStr = string.Format("Last 4 Frames ({0} - {1})", m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 4, m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 1)
			};

			IntegrationIntervalTestContext ctx8 = new IntegrationIntervalTestContext
			{
				GraphControl = pbox8,
				List = m_Averages8,
				TitleLabel = lblTitle8,
				SigmaLabel = lblVariance8,
				TitleFormatStr = string.Format("Last 8 Frames ({0} - {1})", m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 8, m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 1)
			};

			IntegrationIntervalTestContext ctx16 = new IntegrationIntervalTestContext
			{
				GraphControl = pbox16,
				List = m_Averages16,
				TitleLabel = lblTitle16,
				SigmaLabel = lblVariance16,
				TitleFormatStr = string.Format("Last 16 Frames ({0} - {1})", m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 16, m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 1)
			};

			IntegrationIntervalTestContext ctx32 = new IntegrationIntervalTestContext
			{
				GraphControl = pbox32,
				List = m_Averages32,
				TitleLabel = lblTitle32,
				SigmaLabel = lblVariance32,
				TitleFormatStr = string.Format("Last 32 Frames ({0} - {1})", m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 32, m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 1)
			};

			IntegrationIntervalTestContext ctx64 = new IntegrationIntervalTestContext
			{
				GraphControl = pbox64,
				List = m_Averages64,
				TitleLabel = lblTitle64,
				SigmaLabel = lblVariance64,
				TitleFormatStr = string.Format("Last 64 Frames ({0} - {1})", m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 64, m_Host.FramePlayer.Video.FirstFrame + m_FramesToProcess - 1)
			};

			lblFrames.Text = m_FramesToProcess.ToString();

			Plot(ctxAll);
			// Here pass equals m_FramesToProcess. A window is drawn only when the range holds more
			// frames than the window; with exactly k frames the k window would match All. For
			// example, N=5 draws All, 2 and 4, while the other boxes keep their earlier image and
			// labels.
			if (pass > 2) Plot(ctx2);
			if (pass > 4) Plot(ctx4);
			if (pass > 8) Plot(ctx8);
			if (pass > 16) Plot(ctx16);
			if (pass > 32) Plot(ctx32);
			if (pass > 64) Plot(ctx64);


		}

		private void Plot(IntegrationIntervalTestContext ctx)
		{
			List<double> sigmas = new List<double>();

			// The lowest and highest edges of all the ± sigma bars set the vertical range of the
			// plot.
			double minVal = ctx.List.Min(a => a.Average - a.Sigma);
			double maxVal = ctx.List.Max(a => a.Average + a.Sigma);

			// Maps that range onto the box height less a 5 px margin at the top and bottom. Every
			// box is 56 px high, giving 46 px of usable height. This uses pictureBox's height for
			// every window.
			double coef = (pictureBox.Height - 10) / (maxVal - minVal);

			using (Graphics g = Graphics.FromImage(ctx.GraphControl.Image))
			{
				g.Clear(Color.WhiteSmoke);
				// Each step joins pixel i to pixel i+1, so the loop stops one short of the end. x
				// runs from 5 to 259, inside the 266 px width, and sigmas collects 255 values.
				for (int i = 0; i < ctx.List.Count - 1; i++)
				{
					float x1 = (float)i + 5 ;
					float y1 = (float)+5 + (float)(coef * ( ctx.List[i].Average - minVal));
					float x2 = (float)i + 1 + 5;
					float y2 = (float)+5 + (float)(coef * ( ctx.List[i + 1].Average - minVal));


					float min1 = (float)+5 + (float)(coef * ( ctx.List[i].Average - ctx.List[i].Sigma - minVal));
					float max1 = (float)+5 + (float)(coef * ( ctx.List[i].Average + ctx.List[i].Sigma - minVal));

					g.DrawLine(Pens.Red, x1, min1, x1, max1);

					g.DrawLine(Pens.Black, x1, y1, x2, y2);
					sigmas.Add(ctx.List[i].Sigma);
				}
				g.Save();
			}
			ctx.GraphControl.Refresh();
			sigmas.Sort();

			// With 255 sorted sigmas, index 255/2 = 127 is the middle one, the median.
			ctx.SigmaLabel.Text = sigmas[sigmas.Count / 2].ToString("0.00");
			ctx.TitleLabel.Text = ctx.TitleFormatStr;
			
		}
	}
}
