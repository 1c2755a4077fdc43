using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace BRADEDEX.UpdateInfo
{
	/// <summary>
	/// Contents of a firmware package, read from its index.xml.
	/// </summary>
	public class UpdateInfo
	{
		public int Fileversion;
		public DateTime Releasedate;
		public List<Country> Country = new List<Country>();

		public static UpdateInfo DeSerialize(string path)
		{
			XmlSerializer xs = new XmlSerializer(typeof(UpdateInfo));
			using (TextReader tr = new StreamReader(path))
			{
				return (UpdateInfo)xs.Deserialize(tr);
			}
		}
	}

	public class Country
	{
		public string Name;
		public List<string> SpecificSerials = new List<string>();
		public bool DowngradeAllowed;
		public List<Software> Software = new List<Software>();
	}

	public class Software
	{
		public string Version;
		public string Hardwareversion;
		public string Testversion;
		public FactoryReset FactoryReset = new FactoryReset();
		public List<Firmware> Firmware = new List<Firmware>();
	}

	public class FactoryReset
	{
		public bool DoReset;
		public string MinimumRequiredVersion;
		public string MaximumRequiredVersion;
	}

	public class Firmware
	{
		public string Name;
		public string Language;
		public string MD5;
		public string Comment;
		public string MinimumRequiredVersion;
		public bool WithCost;
	}
}
