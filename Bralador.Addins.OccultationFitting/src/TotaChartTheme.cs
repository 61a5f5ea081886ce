/*
 * Defines the chart colour themes as a fixed array of shared instances and looks one up by name.
 * Named does an exact, case-sensitive match and falls back to Classic for a null or unknown name,
 * so a stale stored name still yields a theme. Fields a theme leaves unset keep their
 * initialisers: a model line width of 1, a halo, full label strength, a 2-pixel axis pen, and Star
 * A and Star B colours equal to those the double-star sketch uses.
 */
using System.Drawing;
using System.Linq;

namespace Bralador.Addins.OccultationFitting
{
	internal class TotaChartTheme
	{
		public const string CLASSIC = "Classic";

		public const string DEFAULT = CLASSIC;

		public string Name;
		public bool FromBraladorSettings;
		public Color Background;
		public Color Grid;
		public Color Labels;
		public Color Data;
		public Color Fit;
		public Color OtherFit;
		public Color Theoretical;
		public Color Selector;
		public Color Magnitude;
		public Color DroppedFrames;

		public float ModelLineWidth = 1f;
		public bool ModelHalo = true;
		public double LabelStrength = 1.0;
		public float AxisPenWidth = 2f;
		public Color StarA = Color.FromArgb(31, 94, 168);
		public Color StarB = Color.FromArgb(214, 112, 20);

		/// <summary>
		/// Named returns these instances themselves, so changing a field on a returned theme
		/// changes it for every later caller. Classic sets FromBraladorSettings and leaves
		/// Background, Grid, Labels, Data, Magnitude and DroppedFrames at Color.Empty.
		/// </summary>
		public static readonly TotaChartTheme[] ALL = new[]
		{
			new TotaChartTheme
			{
				Name = CLASSIC,
				FromBraladorSettings = true,
				Fit = Color.Red,
				ModelLineWidth = 3f,
				ModelHalo = false,
				OtherFit = Color.IndianRed,
				Theoretical = Color.Orange,
				Selector = Color.Yellow,
				LabelStrength = 0.65,
				AxisPenWidth = 1f,
				StarA = Color.FromArgb(110, 180, 255), // Classic: light blue and orange
				StarB = Color.FromArgb(255, 145, 40)
			},
			new TotaChartTheme
			{
				Name = "Black && White",
				Background = Color.White,
				Grid = Color.FromArgb(215, 215, 215),
				Labels = Color.Black,
				Data = Color.Black,
				Fit = Color.FromArgb(110, 110, 110),
				OtherFit = Color.FromArgb(175, 175, 175),
				Theoretical = Color.Black,
				Selector = Color.FromArgb(60, 60, 60),
				Magnitude = Color.FromArgb(120, 120, 120),
				DroppedFrames = Color.FromArgb(150, 150, 150),
				StarA = Color.Black,
				StarB = Color.FromArgb(115, 115, 115)
			},
			new TotaChartTheme
			{
				Name = "Light",
				Background = Color.FromArgb(222, 229, 241),
				Grid = Color.FromArgb(203, 212, 228),
				Labels = Color.FromArgb(50, 70, 110),
				Data = Color.FromArgb(184, 86, 26),
				Fit = Color.FromArgb(21, 92, 49),
				OtherFit = Color.FromArgb(116, 160, 130),
				Theoretical = Color.FromArgb(123, 31, 162),
				Selector = Color.FromArgb(194, 24, 91),
				Magnitude = Color.FromArgb(95, 111, 138),
				DroppedFrames = Color.FromArgb(180, 192, 214),
				StarA = Color.FromArgb(25, 95, 210),
				StarB = Color.FromArgb(200, 125, 0)
			},
			new TotaChartTheme
			{
				Name = "Dark",
				Background = Color.FromArgb(30, 30, 30),
				Grid = Color.FromArgb(62, 62, 62),
				Labels = Color.FromArgb(220, 220, 220),
				Data = Color.FromArgb(79, 195, 247),
				Fit = Color.FromArgb(255, 179, 0),
				OtherFit = Color.FromArgb(161, 136, 127),
				Theoretical = Color.Red,
				Selector = Color.White,
				Magnitude = Color.FromArgb(210, 160, 60),
				DroppedFrames = Color.FromArgb(150, 95, 60),
				StarA = Color.FromArgb(140, 165, 255),
				StarB = Color.FromArgb(214, 112, 20)
			}
		};

		public static TotaChartTheme Named(string name)
		{
			var theme = ALL.FirstOrDefault(t => t.Name == name);
			if (theme == null)
				theme = ALL.First(t => t.Name == CLASSIC);
			return theme;
		}

		/// <summary>
		/// Names double the ampersand because Windows Forms text shows "&amp;&amp;" as a literal
		/// &amp; while a single one marks a mnemonic; DisplayName undoes that for text shown as is.
		/// </summary>
		public string DisplayName => Name.Replace("&&", "&");
	}
}
