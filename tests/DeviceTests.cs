using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BRADEDEX.M1;
using BRADEDEX.Utils.FileHasher;
using BRADEDEX.WinUSB;
using Xunit;

namespace BRADEDEX.Tests
{
    [Collection("Program")]
    public class DeviceTests
    {
        private ProgramFixture program;

        public DeviceTests(ProgramFixture program)
        {
            this.program = program;
        }

        private string OnDevice(string serial, string file)
        {
            return Path.Combine(program.Devices, serial, file);
        }

        [Fact]
        public void The_program_lists_the_plugged_in_M1()
        {
            program.PlugSample();

            ListViewItem row = program.Items("lv_devices").Single(i => i.Text == "BRADEDEX M1" && i.SubItems[1].Text == "M1DE-0001402");
            Assert.Equal(new[] { "BRADEDEX M1", "M1DE-0001402", "04.10", "01.02", "DE" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        }

        [Fact]
        public void Choosing_the_M1_lists_its_firmware_and_Update_writes_the_chosen_one()
        {
            BRADEDEX_M1 m1 = program.PlugSample();
            Directory.CreateDirectory(Path.Combine(BRADEDEX_M1_Download.frm_main.APPFILEDIRECTORY, "firmware"));
            File.Copy(Path.Combine(ProgramFixture.Repository, "stubs", "release-server", "BRADEDEX M1 Download", "1.0", "M1_Firmware.zip"),
                Path.Combine(BRADEDEX_M1_Download.frm_main.APPFILEDIRECTORY, "firmware", "M1_Firmware.zip"), true);

            program.OnUi(() => program.Control<ListView>("lv_devices").Items.Cast<ListViewItem>().First(i => i.Tag == m1).Selected = true);
            Assert.Equal(new[] { "M1_0420_de.bin", "M1_0420_en.bin" }, program.Items("lv_firmware").Select(i => i.Text));

            string status = program.OnUi(() =>
            {
                program.Control<ListView>("lv_firmware").Items[1].Selected = true;
                program.Control<Button>("btn_update").PerformClick();
                return program.Control<Label>("lbl_status").Text;
            });
            Assert.Equal("Firmware written to M1DE-0001402", status);
            Assert.Equal("6ff5f128ca951ef895a52def031c2cee", FileHasher.GetMD5Hash(OnDevice("M1DE-0001402", "image_big.pkg")));
            Assert.Empty(program.Items("lv_firmware"));
        }

        [Fact]
        public void A_found_M1_has_its_system_data_and_its_parents()
        {
            BRADEDEX_M1 m1 = program.Plug("M1DE-0001403", software: "0350", testVersion: "a", type: "BRADEDEX M1 BACKUP", hardware: "0203");

            Assert.Equal(new[] { "BRADEDEX M1 BACKUP", "M1DE-0001403", "03.50", "a", "02.03", "DE" },
                new[] { m1.Type, m1.Serialnumber, m1.FirmwareVersion, m1.TestVersion, m1.Hardwareversion, m1.Country });
            Assert.True(m1.Attached);
            Assert.Contains("M1DE-0001403", m1.DevicePathName);
            Assert.StartsWith(@"USB\ROOT_HUB", m1.Parent.InstanceID);
            Assert.Contains(m1, m1.Parent.Children);
            Assert.StartsWith(@"PCI\", m1.Parent.Parent.InstanceID);
            Assert.Null(m1.Parent.Parent.Parent);
        }

        [Fact]
        public void An_unplugged_M1_leaves_the_list_and_is_found_again_when_plugged_in()
        {
            BRADEDEX_M1 m1 = program.Plug("M1DE-0001404");
            string unplugged = Path.Combine(ProgramFixture.TempDirectory(), "M1");

            Directory.Move(Path.Combine(program.Devices, "M1DE-0001404"), unplugged);
            ProgramFixture.WaitFor(() => program.Listed("M1DE-0001404") == null);
            Assert.False(m1.Attached);
            Assert.Null(m1.Parent);

            Directory.Move(unplugged, Path.Combine(program.Devices, "M1DE-0001404"));
            ProgramFixture.WaitFor(() => program.Listed("M1DE-0001404") != null);
            Assert.Same(m1, program.Listed("M1DE-0001404"));
            Assert.True(m1.Attached);
        }

        [Fact]
        public void USBCommander_writes_lists_reads_and_deletes_files_on_the_M1()
        {
            BRADEDEX_M1 m1 = program.Plug("M1DE-0001405");
            USBCommander commander = USBCommander.CreateUSBCommander(m1.DevicePathName);
            byte[] data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            string local = Path.Combine(ProgramFixture.TempDirectory(), "data.bin");
            File.WriteAllBytes(local, data);

            Assert.True(commander.Set_Transfer_Length(512));
            Assert.True(commander.Write_File(local, "data.bin"));
            Assert.Equal(data, File.ReadAllBytes(OnDevice("M1DE-0001405", "data.bin")));
            Assert.Equal(new[] { "System.txt", "data.bin" }, commander.Read_Directory().OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(1000, commander.Get_File_Info("data.bin"));
            Assert.Equal(data, commander.Read_File_Binary("data.bin"));
            Assert.True(commander.Read_File("System.txt", local));
            Assert.Equal(File.ReadAllText(OnDevice("M1DE-0001405", "System.txt")), File.ReadAllText(local));
            Assert.True(commander.Delete_File("data.bin"));
            Assert.False(File.Exists(OnDevice("M1DE-0001405", "data.bin")));

            // a file that is not there
            Assert.Equal(0, commander.Get_File_Info("data.bin"));
            Assert.Equal("", commander.Read_File_String("data.bin"));
            Assert.False(commander.Read_File("data.bin", local));
            Assert.False(commander.Delete_File("data.bin"));
            // a device with no files, whose directory data never comes
            File.Delete(OnDevice("M1DE-0001405", "System.txt"));
            Task<string[]> listing = Task.Run(() => commander.Read_Directory());
            Assert.True(listing.Wait(30000));
            Assert.Null(listing.Result);
            // a device that is not there
            Assert.Null(USBCommander.CreateUSBCommander(m1.DevicePathName.Replace("M1DE-0001405", "M1DE-0009999")));
        }

        [Fact]
        public void UpdateDevice_writes_the_image_that_fits_the_firmware_version()
        {
            string image = Path.Combine(ProgramFixture.TempDirectory(), "firmware.bin");
            File.WriteAllText(image, "firmware");
            BRADEDEX_M1 before42 = program.Plug("M1DE-0001406", software: "0350");
            BRADEDEX_M1 from42 = program.Plug("M1DE-0001407", software: "0420");
            BRADEDEX_M1 markedFrom42 = program.Plug("M1DE-0001411", software: "0420", testVersion: ".");

            Assert.True(before42.UpdateDevice(image));
            Assert.True(from42.UpdateDevice(image));
            Assert.True(markedFrom42.UpdateDevice(image));
            Assert.True(before42.UpdateDevice(image, true));

            Assert.Equal("firmware", File.ReadAllText(OnDevice("M1DE-0001406", "image.pkg")));
            Assert.Equal("firmware", File.ReadAllText(OnDevice("M1DE-0001407", "image_big.pkg")));
            Assert.Equal("firmware", File.ReadAllText(OnDevice("M1DE-0001411", "image_big.pkg")));
            Assert.Equal("firmware", File.ReadAllText(OnDevice("M1DE-0001406", "image_small.pkg")));
            Assert.False(File.Exists(OnDevice("M1DE-0001406", "image_big.pkg")));
            Assert.False(File.Exists(OnDevice("M1DE-0001407", "image.pkg")));
        }
    }
}
