/*
 * Checks which firmware files an M1 is offered from a release package. One test uses the sample
 * device and the stub package; the others build zip packages on the fly with Package, Country and
 * Software, and plug M1s with a chosen serial, test version and type through the shared
 * ProgramFixture. Each built firmware entry's MD5 is the hash of its own name, and Package writes
 * that name as the file's content. So a file passes the hash check unless it is corrupt.bin or
 * missing.bin.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using BRADEDEX.M1;
using BRADEDEX.UpdateInfo;
using BRADEDEX.Utils.FileHasher;
using Xunit;

namespace BRADEDEX.Tests
{
    /// <summary>
    /// Shares the one program window of the "Program" collection with the other tests of that
    /// collection.
    /// </summary>
    [Collection("Program")]
    public class FirmwareTests
    {
        private ProgramFixture program;

        public FirmwareTests(ProgramFixture program)
        {
            this.program = program;
        }

        private static string[] Names(BRADEDEX.M1.Firmware[] firmware)
        {
            return firmware.Select(f => Path.GetFileName(f.Name)).ToArray();
        }

        [Fact]
        public void GetDownloadableFiles_extracts_the_firmware_of_the_release_package_that_fits_the_sample_M1()
        {
            BRADEDEX_M1 m1 = program.PlugSample();

            BRADEDEX.M1.Firmware[] firmware = m1.GetDownloadableFiles(Path.Combine(ProgramFixture.Repository, "stubs", "release-server", "BRADEDEX M1 Download", "1.0", "M1_Firmware.zip"));

            // Order matters: the German file comes before the English one.
            Assert.Equal(new[] { "M1_0420_de.bin", "M1_0420_en.bin" }, Names(firmware));
            Assert.Equal(new[] { "German", "English" }, firmware.Select(f => f.Language));
            Assert.All(firmware, f => Assert.Equal(f.MD5, FileHasher.GetMD5Hash(f.Name)));
            Assert.All(firmware, f => Assert.Equal(4.1, f.FactoryResetMaximumVersion));

            // DeleteTemporaryFiles returns true and removes every extracted copy, so no path in
            // the result exists afterwards.
            Assert.True(m1.DeleteTemporaryFiles());
            Assert.All(firmware, f => Assert.False(File.Exists(f.Name)));
        }

        [Fact]
        public void GetDownloadableFiles_leaves_out_firmware_for_other_countries_serials_or_hardware_and_corrupt_or_missing_files()
        {
            // Plugged with the defaults of Plug: software 0410, hardware 0102, country DE.
            BRADEDEX_M1 m1 = program.Plug("M1DE-0001408");
            // Only the last country lists this M1's serial. The others fail on country FR, on a
            // serial list naming another M1, and on hardware 01.03 against the device's 01.02.
            // Within the last one, corrupt.bin holds text whose MD5 differs from the expected one,
            // and missing.bin has no entry in the zip.
            string package = Package(
                Country("FR", false, Software("04.20", "01.02", "fr.bin")),
                Country("DE", false, Software("04.20", "01.02", "other_serial.bin"), "M1DE-0000001"),
                Country("DE", false, Software("04.20", "01.03", "newer_hardware.bin")),
                Country("DE", false, Software("04.20", "01.02", "fits.bin", "corrupt.bin", "missing.bin"), "M1DE-0001408"));

            Assert.Equal(new[] { "fits.bin" }, Names(m1.GetDownloadableFiles(package)));
        }

        [Fact]
        public void GetDownloadableFiles_gives_test_versions_what_their_minimum_version_downgrade_and_hardware_rules_allow()
        {
            // A backup M1 with a test version gets newer software that its version is high enough
            // for, and older software only where the country allows downgrades.
            BRADEDEX_M1 backup = program.Plug("M1DE-0001409", testVersion: "a", type: "BRADEDEX M1 BACKUP");
            // The device has software 04.10. newer.bin (04.20) passes, and older.bin (04.00) is
            // dropped because its country forbids downgrades. needs_4.20.bin needs a minimum of
            // 04.20, above 04.10, and downgrade.bin (03.00) passes because its country allows
            // downgrades.
            string package = Package(
                Country("DE", false, Software("04.20", "01.02", "newer.bin"), Software("04.00", "01.02", "older.bin"), Software("04.30", "01.02", "needs_4.20.bin")),
                Country("DE", true, Software("03.00", "01.02", "downgrade.bin")));
            Assert.Equal(new[] { "newer.bin", "downgrade.bin" }, Names(backup.GetDownloadableFiles(package)));

            // An M1 with a test version gets only software for a newer hardware revision.
            BRADEDEX_M1 test = program.Plug("M1DE-0001410", testVersion: "a");
            package = Package(Country("DE", false, Software("04.20", "01.02", "same_hardware.bin"), Software("04.20", "01.03", "newer_revision.bin")));
            // same_hardware.bin matches the device's own 01.02 and is left out; only the 01.03
            // file is offered.
            Assert.Equal(new[] { "newer_revision.bin" }, Names(test.GetDownloadableFiles(package)));
        }

        /// <summary>
        /// Sorts the mixed arguments by type: Software objects become the country's software, and
        /// strings become its list of specific serials.
        /// </summary>
        private static Country Country(string name, bool downgradeAllowed, params object[] content)
        {
            Country country = new Country { Name = name, DowngradeAllowed = downgradeAllowed };
            country.Software.AddRange(content.OfType<Software>());
            country.SpecificSerials.AddRange(content.OfType<string>());
            return country;
        }

        /// <summary>
        /// Every file gets Language "English" and a Testversion of a single space. Its minimum
        /// version is 00.00, except for needs_4.20.bin, which needs 04.20.
        /// </summary>
        private static Software Software(string version, string hardwareversion, params string[] files)
        {
            Software software = new Software { Version = version, Hardwareversion = hardwareversion, Testversion = " " };
            software.Firmware.AddRange(files.Select(f => new BRADEDEX.UpdateInfo.Firmware { Name = f, Language = "English", MD5 = Md5(f), MinimumRequiredVersion = f == "needs_4.20.bin" ? "04.20" : "00.00" }));
            return software;
        }

        private static string Md5(string text)
        {
            // Lowercase hex of the MD5 of the name's ASCII bytes, the same bytes Package writes
            // into an intact file.
            return String.Concat(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// A firmware package whose files hold their own names, but for corrupt.bin, which holds
        /// something else, and missing.bin, which it lacks.
        /// </summary>
        private static string Package(params Country[] countries)
        {
            UpdateInfo.UpdateInfo info = new UpdateInfo.UpdateInfo { Fileversion = 1, Releasedate = DateTime.Today };
            info.Country.AddRange(countries);

            // Each call writes to a new random temporary folder, so two packages built in one test
            // never overwrite each other.
            string package = Path.Combine(ProgramFixture.TempDirectory(), "package.zip");
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                // index.xml carries the XML-serialized UpdateInfo with all the countries; the
                // firmware files are separate entries named after each firmware.
                using (Stream index = zip.CreateEntry("index.xml").Open())
                    new XmlSerializer(typeof(UpdateInfo.UpdateInfo)).Serialize(index, info);

                // Names are gathered from the software of every country, so each firmware listed
                // anywhere gets an entry, except missing.bin.
                foreach (string file in countries.SelectMany(c => c.Software).SelectMany(s => s.Firmware).Select(f => f.Name).Where(f => f != "missing.bin"))
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(file).Open()))
                        writer.Write(file == "corrupt.bin" ? "something else" : file);
            }
            return package;
        }
    }
}
