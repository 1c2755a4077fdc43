using System;
using System.IO;
using System.IO.Compression;

namespace BRADEDEX.Compression
{
	/// <summary>
	/// Extracts single entries of a zip package into a target directory.
	/// </summary>
	public class Zipper
	{
		private string _s_packagefile;
		private string _s_targetdirectory;

		public Zipper(string packageFile, string targetDirectory)
		{
			_s_packagefile = packageFile;
			_s_targetdirectory = targetDirectory;
		}

		/// <summary>
		/// Extracts the entry into the target directory; false if the package has no such entry.
		/// </summary>
		public bool UnCompressFile(string entryName)
		{
			using (ZipArchive archive = ZipFile.OpenRead(_s_packagefile))
			{
				ZipArchiveEntry entry = archive.GetEntry(entryName);
				if (entry == null)
					return false;

				Directory.CreateDirectory(_s_targetdirectory);
				entry.ExtractToFile(_s_targetdirectory + "\\" + entryName, true);
				return true;
			}
		}
	}
}
