/*
 * Filters firmware images from an update package for one USB device, then writes the chosen image
 * to that device. CreateDeviceNode builds or reuses a BRADEDEX_M1 node and fills its properties by
 * reading System.txt through the USBCommander. GetDownloadableFiles uses those properties to pick
 * entries from the package's index.xml, extracts each candidate into the temporary directory and
 * keeps only files whose MD5 matches. The chosen files stay in _ao_firmware until
 * DeleteTemporaryFiles removes them, so that call depends on the last GetDownloadableFiles run.
 * UpdateDevice picks a target package name from the parsed Version and passes the file to the
 * commander.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Security.AccessControl;
using BRADEDEX.WinUSB;
using BRADEDEX.Compression;
using BRADEDEX.Utils.FileHasher;
using BRADEDEX.UpdateInfo;

namespace BRADEDEX.M1
{
	/// <summary>
	/// Firmware entry extended with factory reset data; its bounds come from String2Double.
	/// </summary>
	public class Firmware : BRADEDEX.UpdateInfo.Firmware
	{
		public bool FactoryReset { get; set; }
		public double FactoryResetMinimumVersion { get; set; }
		public double FactoryResetMaximumVersion { get; set; }

		/// <summary>
		/// Converts "major.minor" text to a double, using the minor digit count as the divisor:
		/// "4.2" gives 4 + 2/10 = 4.2, "04.15" gives 4 + 15/100 = 4.15, "4.05" gives 4 + 5/100 =
		/// 4.05. Null, empty or non-matching input returns 0.
		/// </summary>
		public static double String2Double(String Version)
		{
			if (String.IsNullOrEmpty(Version) == true)
				return 0;

			try
			{
				int DecimalPlaces = 0;

				// The pattern is unanchored, so the first "d.d" to "dd.dd" part anywhere in the
				// string is used; the third group is captured but not used in the result.
				System.Text.RegularExpressions.Match m = (new System.Text.RegularExpressions.Regex(@"(\d{1,2})\.(\d{1,2})(.?)")).Match(Version);

				if (m.Success == true)
				{
					int Major = int.Parse(m.Groups[1].Value);
					DecimalPlaces = int.Parse(m.Groups[2].Value);
					return Major + DecimalPlaces / Math.Pow(10, m.Groups[2].Value.Length);

				}
				else
					throw new ArgumentException("Argument is not in the right format.", "version");
			}
			catch
			{
				return 0;
			}
		}
	}

	public class BRADEDEX_M1 : DeviceNode
	{
		public const string CLASS_GUID = "{fe231700-2406-4a12-a263-6a7b8000ce98}";

		#region Public Functions

		/// <summary>
		/// Rebuilds _ao_firmware from scratch on each call, so earlier results are lost. Any
		/// exception from parsing or extraction reaches the caller, and index.xml is still deleted
		/// in the finally block.
		/// </summary>
		public Firmware[] GetDownloadableFiles(string FirmwareFile)
		{
			_ao_firmware = new Firmware[0];

			Zipper z = new Zipper(FirmwareFile, _s_tmpdir);
            try
            {
                if (z.UnCompressFile("index.xml"))
                {
                    UpdateInfo.UpdateInfo ui = BRADEDEX.UpdateInfo.UpdateInfo.DeSerialize(_s_tmpdir + "\\index.xml");
                    Console.WriteLine(String.Format("\nFileversion: {0:d}\t Relesedate: {1:d}", ui.Fileversion, ui.Releasedate));
                    Console.WriteLine("Enthaltene Vesrionen:\n");

                    foreach (Country country in ui.Country)
                    {
                        //Check the right country
                        if ((country.Name == Country) || (Type == "BRADEDEX HW TEST"))
                        {
                            // A missing or empty serial list means the entry applies to all
                            // devices; otherwise this device's serial must be in it.
                            if ((country.SpecificSerials == null) || (country.SpecificSerials.Count == 0) || (country.SpecificSerials.Contains(Serialnumber) == true))
                            {
                                // Test versions " ", "." and ",", as well as the test and backup
                                // device types, take this branch. Every other case, including a
                                // null or empty TestVersion, takes the else branch below.
                                if ((TestVersion == " ") || (TestVersion == ".") || (TestVersion == ",") || (Type == "BRADEDEX HW TEST") || (Type == "BRADEDEX M1 BACKUP"))
                                {
                                    //Check the Software
                                    double ActualFirmwareVersion = 0.0;
                                    try
                                    {
                                        // Versions are read at fixed positions as "NN.NN": "04.02"
                                        // gives 4 + 2/100 = 4.02. If parsing fails, the firmware
                                        // version stays 0.0 and the hardware version stays 1.0.
                                        ActualFirmwareVersion = System.Convert.ToDouble(this.FirmwareVersion.Substring(0, 2))
                                            + System.Convert.ToDouble(this.FirmwareVersion.Substring(3, 2)) / 100;
                                    }
                                    catch { };
                                    //Check the Hardware
                                    double ActualHardwareVersion = 1.0;
                                    try
                                    {
                                        ActualHardwareVersion = System.Convert.ToDouble(this.Hardwareversion.Substring(0, 2))
                                            + System.Convert.ToDouble(this.Hardwareversion.Substring(3, 2)) / 100;
                                    }
                                    catch { }

                                    for (int i = 0; i < country.Software.Count; i++)
                                    {
                                        // These two parses are not guarded, so a malformed entry
                                        // aborts the whole method.
                                        double ActualUpdateVersion = System.Convert.ToDouble(country.Software[i].Version.Substring(0, 2))
                                            + System.Convert.ToDouble(country.Software[i].Version.Substring(3, 2)) / 100;
                                        double ActualUpdateHardwareVersion = System.Convert.ToDouble(country.Software[i].Hardwareversion.Substring(0, 2))
                                            + System.Convert.ToDouble(country.Software[i].Hardwareversion.Substring(3, 2)) / 100;
                                        double MinimumFirmwareVersion = 0;
                                        try
                                        {
                                            // Only the first firmware entry supplies the minimum
                                            // version; if it is missing or malformed, the minimum
                                            // is 0.
                                            MinimumFirmwareVersion = System.Convert.ToDouble(country.Software[i].Firmware[0].MinimumRequiredVersion.Substring(0, 2))
                                                + System.Convert.ToDouble(country.Software[i].Firmware[0].MinimumRequiredVersion.Substring(3, 2)) / 100;
                                        }
                                        catch { };
                                        if (ActualUpdateHardwareVersion > ActualHardwareVersion)
                                            Console.WriteLine("No update with this hardware possible!");
                                        else
                                        {
                                            // Entries are skipped only when all three parts hold:
                                            // the entry is not a valid upgrade, the test version
                                            // is empty or not one of " ", "." or ",", and
                                            // downgrades are not allowed. A device whose test
                                            // version is one of those three characters is
                                            // therefore offered every hardware-compatible entry,
                                            // older ones included: firmware 04.02 with test
                                            // version "." still gets 04.01.
                                            if (!((ActualFirmwareVersion >= MinimumFirmwareVersion) && (ActualUpdateVersion > ActualFirmwareVersion))
                                                && ((string.IsNullOrEmpty(TestVersion) == true) || ((TestVersion != " ") && (TestVersion != ".") && (TestVersion != ","))
                                                && (country == null || (country != null && country.DowngradeAllowed == false)))
                                            )
                                                continue;

                                            Console.WriteLine(country.Software[i].Testversion);

                                            // Each listed file is extracted into the temporary
                                            // directory by name. It is added to the result only
                                            // when its hash string equals the index entry exactly.
                                            for (int j = 0; j < country.Software[i].Firmware.Count; j++)
                                            {
                                                if (z.UnCompressFile(country.Software[i].Firmware[j].Name) == true)
                                                {
                                                    //Check MD5
                                                    if (BRADEDEX.Utils.FileHasher.FileHasher.GetMD5Hash(_s_tmpdir + "\\" + country.Software[i].Firmware[j].Name) == country.Software[i].Firmware[j].MD5)
                                                    {
                                                        Array.Resize<Firmware>(ref _ao_firmware, _ao_firmware.Length + 1);
                                                        _ao_firmware[_ao_firmware.Length - 1] = new Firmware();
                                                        Console.WriteLine("File: {0}", country.Software[i].Firmware[j].Name);
                                                        _ao_firmware[_ao_firmware.Length - 1].Name = _s_tmpdir + "\\" + country.Software[i].Firmware[j].Name;
                                                        _ao_firmware[_ao_firmware.Length - 1].Language = country.Software[i].Firmware[j].Language;
                                                        _ao_firmware[_ao_firmware.Length - 1].MD5 = country.Software[i].Firmware[j].MD5;
                                                        _ao_firmware[_ao_firmware.Length - 1].Comment = country.Software[i].Firmware[j].Comment;

                                                        _ao_firmware[_ao_firmware.Length - 1].FactoryReset = country.Software[i].FactoryReset.DoReset;
                                                        // A missing or malformed factory reset bound becomes
                                                        // 0 through String2Double.
                                                        _ao_firmware[_ao_firmware.Length - 1].FactoryResetMinimumVersion = Firmware.String2Double(country.Software[i].FactoryReset.MinimumRequiredVersion);
                                                        _ao_firmware[_ao_firmware.Length - 1].FactoryResetMaximumVersion = Firmware.String2Double(country.Software[i].FactoryReset.MaximumRequiredVersion);
                                                        _ao_firmware[_ao_firmware.Length - 1].MinimumRequiredVersion = country.Software[i].Firmware[j].MinimumRequiredVersion;
                                                        _ao_firmware[_ao_firmware.Length - 1].WithCost = country.Software[i].Firmware[j].WithCost;
                                                    }
                                                    else
                                                        Console.WriteLine("File is corrupt!");
                                                }
                                                else
                                                    Console.WriteLine("File not found!");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Here the device versions are parsed without a guard, so a
                                    // malformed FirmwareVersion or Hardwareversion throws out of
                                    // the method.
                                    double ActualFirmwareVersion = System.Convert.ToDouble(this.FirmwareVersion.Substring(0, 2));
                                    ActualFirmwareVersion += ((System.Convert.ToDouble(this.FirmwareVersion.Substring(3, 2)) / 100));
                                    double ActualHardwareVersion = System.Convert.ToDouble(this.Hardwareversion.Substring(0, 2))
                                        + System.Convert.ToDouble(this.Hardwareversion.Substring(3, 2)) / 100;
                                    for (int i = 0; i < country.Software.Count; i++)
                                    {
                                        // Only type "BRADEDEX M1" qualifies. The serial must start
                                        // with "APPR" or carry a number above 1301 in the seven
                                        // characters from index 5, and int.Parse throws if that
                                        // part is not numeric. The entry's hardware major must be
                                        // at least the device's and its minor strictly greater:
                                        // device "01.05" with entry "01.06" passes, but "02.05"
                                        // fails.
                                        if ((this.Hardwareversion != null) && (Type == "BRADEDEX M1") 
                                            && (Serialnumber.StartsWith("APPR") || (int.Parse(Serialnumber.Substring(5,7)) > 1301))
                                            && (Convert.ToDouble(country.Software[i].Hardwareversion.Substring(0, 2)) >= Convert.ToDouble(Hardwareversion.Substring(0, 2)))
                                            && (Convert.ToDouble(country.Software[i].Hardwareversion.Substring(3, 2)) > Convert.ToDouble(Hardwareversion.Substring(3, 2))))
                                        {
                                            
                                            double ActualUpdateVersion = Convert.ToDouble(country.Software[i].Version.Substring(0, 2));
                                            ActualUpdateVersion += (Convert.ToDouble(country.Software[i].Version.Substring(3, 2)) / 100);
                                            // This hardware value is built differently from the
                                            // device's: the first character plus the second
                                            // character divided by 10.
                                            double ActualUpdateHardwareVersion = System.Convert.ToDouble(country.Software[i].Hardwareversion.Substring(0, 1))
                                                + System.Convert.ToDouble(country.Software[i].Hardwareversion.Substring(1, 1)) / 10;

                                            double MinimumFirmwareVersion = Convert.ToDouble(country.Software[i].Firmware[0].MinimumRequiredVersion.Substring(0, 2));
                                            MinimumFirmwareVersion += (Convert.ToDouble(country.Software[i].Firmware[0].MinimumRequiredVersion.Substring(3, 2)) / 100);

                                            if (ActualUpdateHardwareVersion > ActualHardwareVersion)
                                                Console.WriteLine("No update with this hardware possible!");
                                            else
                                            {
                                                // In this branch no software version is compared
                                                // against the device firmware before files are
                                                // offered.
                                                Console.WriteLine(country.Software[i].Testversion);

                                                for (int j = 0; j < country.Software[i].Firmware.Count; j++)
                                                {
                                                    if (z.UnCompressFile(country.Software[i].Firmware[j].Name) == true)
                                                    {
                                                        //Check MD5
                                                        if (BRADEDEX.Utils.FileHasher.FileHasher.GetMD5Hash(_s_tmpdir + "\\" + country.Software[i].Firmware[j].Name) == country.Software[i].Firmware[j].MD5)
                                                        {
                                                            Array.Resize<Firmware>(ref _ao_firmware, _ao_firmware.Length + 1);
                                                            _ao_firmware[_ao_firmware.Length - 1] = new Firmware();
                                                            Console.WriteLine("File: {0}", country.Software[i].Firmware[j].Name);
                                                            _ao_firmware[_ao_firmware.Length - 1].Name = _s_tmpdir + "\\" + country.Software[i].Firmware[j].Name;
                                                            _ao_firmware[_ao_firmware.Length - 1].Language = country.Software[i].Firmware[j].Language;
                                                            _ao_firmware[_ao_firmware.Length - 1].MD5 = country.Software[i].Firmware[j].MD5;
                                                            _ao_firmware[_ao_firmware.Length - 1].Comment = country.Software[i].Firmware[j].Comment;

                                                            _ao_firmware[_ao_firmware.Length - 1].FactoryReset = country.Software[i].FactoryReset.DoReset;
                                                            _ao_firmware[_ao_firmware.Length - 1].FactoryResetMinimumVersion = Firmware.String2Double(country.Software[i].FactoryReset.MinimumRequiredVersion);
                                                            _ao_firmware[_ao_firmware.Length - 1].FactoryResetMaximumVersion = Firmware.String2Double(country.Software[i].FactoryReset.MaximumRequiredVersion);
                                                            _ao_firmware[_ao_firmware.Length - 1].MinimumRequiredVersion = country.Software[i].Firmware[j].MinimumRequiredVersion;

                                                            _ao_firmware[_ao_firmware.Length - 1].WithCost = country.Software[i].Firmware[j].WithCost;
                                                        }
                                                        else
                                                            Console.WriteLine("File is corrupt!");
                                                    }
                                                    else
                                                        Console.WriteLine("File not found!");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The same array stays in _ao_firmware so that DeleteTemporaryFiles can remove the
                // extracted files later.
                return _ao_firmware;
            }
            catch(Exception e)
            {
                throw e;
            }
            finally
            {
                File.Delete(_s_tmpdir + "\\index.xml");
            }
		}

        /// <summary>
        /// Deletes the files found by the last GetDownloadableFiles call, then index.xml. The first
        /// exception stops the loop and returns false, so later files may remain.
        /// </summary>
        public bool DeleteTemporaryFiles()
        {
            try
            {
                for (int i = 0; i < _ao_firmware.Length; i++)
                {
                    File.Delete(_ao_firmware[i].Name);
                }
                File.Delete(_s_tmpdir + "\\index.xml");
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Properties

        public string Serialnumber
		{
			get;
			private set;
		}
		public string Hardwareversion
		{
			get;
			private set;
		}
		public string Country
		{
			get;
			private set;
		}
		/// <summary>
		/// Storing the text also refreshes Version, which becomes null when the text is null or
		/// cannot be parsed as a System.Version, for example "04.02" gives Major 4, Minor 2.
		/// </summary>
		public string FirmwareVersion
		{
			get { return _FirmwareVersion; }
			private set
            {
                _FirmwareVersion = value;
                try
                {
                    if (value == null)
                        this.Version = new Version(this.FirmwareVersion);
                    else
                        try
                        {
                            this.Version = new Version(value);
                        }
                        catch
                        {
                            this.Version = new Version(this.FirmwareVersion);
                        }
                }
                catch
                {
                    this.Version = null;
                }
            }
		}
        /// <summary>
        /// Replaces the Version set by FirmwareVersion. Empty, "." or "," use the firmware text
        /// alone; any other value appends its first character, so firmware "04.02" with test
        /// version "5" parses "04.025" as Minor 25. ReadSystemData sets this after FirmwareVersion,
        /// so this result is the one kept.
        /// </summary>
        public string TestVersion
        {
            get { return _TestVersion; }
            private set
            {
                _TestVersion = value;
                try
                {
                    if (String.IsNullOrEmpty(value) || (value == ".") || (value == ","))
                        this.Version = new Version(this.FirmwareVersion);
                    else
                        this.Version = new Version(this.FirmwareVersion + value[0].ToString());
                }
                catch
                {
                    this.Version = null;
                }
            }
        }
        /// <summary>
        /// Read by UpdateDevice to choose the package name; null means the version text could not
        /// be parsed.
        /// </summary>
        public Version Version { get; private set; }

		public string Type
		{
			get;
			private set;
		}
       
        #endregion

        #region Fields

        String _FirmwareVersion;
        String _TestVersion;

        /// <summary>
        /// Shared temporary folder for index.xml and extracted firmware images.
        /// </summary>
        private string _s_tmpdir = BRADEDEX_M1_Download.frm_main.APPFILEDIRECTORY + "\\firmware\\tmp";
		private Firmware[] _ao_firmware = new Firmware[0];
        /// <summary>
        /// Static cache shared by all instances and keyed by InstanceID in CreateDeviceNode; a node
        /// is added only after its system data has been read successfully.
        /// </summary>
        protected static List<BRADEDEX_M1> AllM1DeviceNodes = new List<BRADEDEX_M1>();

		#endregion

		#region Constructor

		/// <summary>
		/// Private so that nodes are only created through CreateDeviceNode, which handles caching
		/// and placement in the tree.
		/// </summary>
		private BRADEDEX_M1(String InstanceID, String FriendlyName, USBCommander Commander)
			:
			base(InstanceID, FriendlyName)
		{
			//Create the device node
			this.Commander = Commander;
		}

		/// <summary>
		/// A cached node with the same InstanceID is reused: it gets the new commander and rereads
		/// its system data, throwing if that read fails. Otherwise a new node takes the place of
		/// the matching generic node in DeviceNode.allDeviceNodes.
		/// </summary>
		public static BRADEDEX_M1 CreateDeviceNode(String InstanceID, String FriendlyName, USBCommander Commander)
		{
			foreach (BRADEDEX_M1 Device in AllM1DeviceNodes)
			{
				if (InstanceID == Device.InstanceID)
				{
					Device.SetUSBCommander(Commander);
					return Device;
				}
			}

			//Create the device node
			BRADEDEX_M1 m1 = new BRADEDEX_M1(InstanceID, FriendlyName, Commander);

			//Detach the existing device node and reattach the new BRADEDEX_M1 device node in its place.
			foreach (DeviceNode pn in DeviceNode.allDeviceNodes)
			{
				if (pn.InstanceID == InstanceID)
				{
					// The new node goes under the old node's parent and adopts the old node's
					// children before the old node is detached, so the tree keeps its shape.
					m1.AttachToParent(pn.Parent);
					foreach (DeviceNode d in pn.Children)
					{
						d.AttachToParent(m1);
					}
					pn.DetachDeviceNode();
					DeviceNode.allDeviceNodes.Remove(pn);
					DeviceNode.allDeviceNodes.Add(m1);
					// The loop stops right after the collection it enumerates has been changed.
					break;
				}
			}

			// The node is cached only after this read succeeds, so a failed read means a later
			// call with the same ID builds a new node again.
			if (m1.ReadSystemData() == false)
				throw new Exception("Could not retrieve system data from device \"" + m1.InstanceID + "\" !");

            AllM1DeviceNodes.Add(m1);

			return m1;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Each new commander triggers a fresh read, so the properties always reflect the device
		/// behind the current connection.
		/// </summary>
		public override void SetUSBCommander(USBCommander commander)
		{
			this.Commander = commander;
			if (this.ReadSystemData() == false)
				throw new Exception("Could not retrieve system data from device \"" + this.InstanceID + "\" !");
		}

		/// <summary>
		/// Returns false without changing any property when there is no commander or when
		/// System.txt holds 10 characters or fewer.
		/// </summary>
		private bool ReadSystemData()
		{
			SystemData sd = new SystemData();

			if (this.Commander == null)
				return false;

			String sZipContent = this.Commander.Read_File_String("System.txt");

			if (sZipContent.Length > 10)
			{
				sd.LoadFromString(sZipContent);
				this.Country = sd.Country;
				this.Hardwareversion = sd.Hardwareversion;
				this.Serialnumber = sd.Serialnumber;
				// FirmwareVersion must be set before TestVersion, because the TestVersion setter
				// builds Version from the firmware text.
				this.FirmwareVersion = sd.Softwareversion;
				this.TestVersion = sd.Testversion;
				this.Type = sd.Type;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Recovery mode always writes "image_small.pkg". Otherwise Version 4.2 or higher, for
		/// example 4.2 or 5.0, writes "image_big.pkg", while 4.1 or a null Version writes
		/// "image.pkg". The commander's result is returned unchanged.
		/// </summary>
		public bool UpdateDevice(String UpdateFileNamePath, bool UpdateRecovery = false)
		{
			String UpdateFileName = "image.pkg";
			if (UpdateRecovery)
				UpdateFileName = "image_small.pkg";
			else if (Version != null)
            {
                if (Version.Major > 4 || Version.Major == 4 && Version.Minor >= 2)
                    UpdateFileName = "image_big.pkg";
            }
			return this.Commander.Write_File(UpdateFileNamePath, UpdateFileName);
		}

		#endregion

	}
}
