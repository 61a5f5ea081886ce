using System;
using System.Collections.Generic;
using System.IO;

namespace Bralador.Addins.OccultationFitting.LocalOccult
{
	// The checks run in front of a local prediction: the data files Occult's search needs must be there
	// and complete.
	static internal class OccultPreflight
	{
		/// <summary>
		/// Returns the data files that are missing or too small for a search ending at <paramref name="endJd"/>:
		/// the Gaia catalogue and its index, the planets' positions (one file per ten thousand Julian days),
		/// and the asteroids' diameters, shape models and magnitudes.
		/// </summary>
		public static List<string> Check(string occultPath, string gaiaCatalogue, double endJd, Action<string> log)
		{
			var missing = new List<string>();
			// Despite its name, this is the Resource Files folder, not a folder of libraries.
			string dlls = Path.Combine(occultPath, "Resource Files");

			Action<string, long, string> check = (path, minLength, why) =>
			{
				if (!File.Exists(path)) { missing.Add(string.Format("{0} ({1})", path, why)); return; }
				// A file that exists but is below its minimum size is reported too, so a partial
				// download is caught.
				if (new FileInfo(path).Length < minLength) missing.Add(string.Format("{0} is too small - under {1} bytes ({2})", path, minLength, why));
			};

			// The catalogue and its index.
			check(Path.Combine(dlls, "Gaia", gaiaCatalogue + ".bin"), 1, "the star catalogue");
			check(Path.Combine(dlls, "Gaia", gaiaCatalogue + ".inx"), 1, "the star catalogue's index");

			// The planet files run from 245 up to floor(endJd / 10000). For example, endJd
			// 2460500.5 needs 2450000_XYZ.bin and 2460000_XYZ.bin, each exactly 1200000 bytes.
			for (int file = 245; file <= Math.Floor(endJd / 10000.0); file++)
			{
				string path = Path.Combine(dlls, string.Format("{0}0000_XYZ.bin", file));
				if (!File.Exists(path) || new FileInfo(path).Length != 1200000L)
					missing.Add(string.Format("{0} (the planets' positions for the orbit's integration)", path));
			}

			// The asteroids' files.
			check(Path.Combine(dlls, "AsteroidDias_Indiv.bin"), 1, "the asteroids' diameters");
			check(Path.Combine(dlls, "AsteroidDiameters.bin"), 1, "the asteroids' diameters");
			check(Path.Combine(occultPath, "ShapeModels", "DamitModels.csv"), 300000, "the DAMIT shape models");
			check(Path.Combine(occultPath, "ShapeModels", "ISAM_AvailableAsteroids.csv"), 1, "the ISAM shape models");
			check(Path.Combine(dlls, "HGsHG1G2_Magnitudes.csv"), 7500000, "the asteroids' magnitudes");

			// These are only logged: Occult does without them.
			foreach (string extra in new[] { "BinaryAsteroids.csv", "AsteroidRings.csv", "AsteroidClasses.csv" })
			{
				string path = Path.Combine(dlls, extra);
				// Absence is logged only when a log is given, and it never adds to the missing
				// list.
				if (!File.Exists(path) && log != null) log(string.Format("Not there (Occult does without it): {0}", path));
			}

			return missing;
		}

		/// <summary>
		/// Whether Occult's WDS and interferometric double-star catalogues have been downloaded.
		/// </summary>
		public static bool CanSearchDoubleStarCatalogues(string occultPath)
		{
			string downloaded = Path.Combine(occultPath, "DownLoaded Files");
			// Both catalogues must be present; one alone doesn't enable the double-star search.
			return File.Exists(Path.Combine(downloaded, "wds.dat"))
				&& File.Exists(Path.Combine(downloaded, "InterferometricCat.dat"));
		}
	}
}
