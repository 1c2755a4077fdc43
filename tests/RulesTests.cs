/*
 * Unit tests for parts that run without the window: the USB packets built by USBCommand, parsing
 * of System.txt text by SystemData, version strings read by Firmware.String2Double, and the attach
 * and detach events of the static DeviceNode tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BRADEDEX.M1;
using BRADEDEX.WinUSB;
using Xunit;

namespace BRADEDEX.Tests
{
    public class RulesTests
    {
        [Fact]
        public void USBCommand_builds_the_setup_packet_and_the_command()
        {
            string source = Path.Combine(ProgramFixture.TempDirectory(), "image.pkg");
            // A 70000-byte zeroed file; only its size enters the command.
            File.WriteAllBytes(source, new byte[70000]);
            uint size = 0;
            byte[] buffer = null, setupPacket = null;

            Assert.True(new USBCommand(false, true).Write_File(ref size, ref buffer, ref setupPacket, "image.pkg", source));
            // The length is 6 header bytes plus the 9 characters of "image.pkg", giving 15, and
            // the same 15 sits in byte 6 of the setup packet.
            Assert.Equal(15u, size);
            Assert.Equal(new byte[] { 0x02, 0x70, 0x11, 0x01, 0x00, 9 }.Concat(Encoding.ASCII.GetBytes("image.pkg")), buffer);
            Assert.Equal(new byte[] { 0x21, 0, 0, 0, 0, 0, 15, 0 }, setupPacket);

            new USBCommand(false, true).Delete_File(ref size, ref buffer, ref setupPacket, "a.txt");
            // Commands that take a name put the name's length, here 5, right after the command
            // byte.
            Assert.Equal(new byte[] { 0x06, 5 }.Concat(Encoding.ASCII.GetBytes("a.txt")), buffer);
            new USBCommand(false, true).Get_Directory(ref size, ref buffer, ref setupPacket);
            Assert.Equal(new byte[] { 0x04, 0 }, buffer);
            // Get_Directory has no name, so its buffer is 2 bytes and byte 6 of the setup packet
            // holds 2.
            Assert.Equal(2, setupPacket[6]);

            // a read command gets a zeroed buffer of the command's length
            new USBCommand(true, true).Get_File_Info(ref size, ref buffer, ref setupPacket, "a.txt");
            // 7 is 2 plus the 5 characters of "a.txt", the same length Delete_File builds for that
            // name.
            Assert.Equal(new byte[7], buffer);
        }

        [Fact]
        public void SystemData_reads_the_padded_keys_of_CRLF_lines()
        {
            SystemData data = new SystemData();

            // The input mixes padded keys, a value with spaces, an empty line, an unpadded key, a
            // value holding a colon, and a line ending in a bare LF.
            Assert.True(data.LoadFromString("Type     : BRADEDEX M1 \r\nHardware :0102\r\nSoftware :0410\r\nTestvers.: \r\n\r\nCountry:DE\r\nRCT-Calib:12:30\r\nSerialnr.:A\nBootvers.:0105\r\n"));

            // Values lose their outer spaces, yet a test version of a lone space stays " ".
            Assert.Equal("BRADEDEX M1", data.Type);
            // Four-digit versions gain a dot after the second digit.
            Assert.Equal("01.02", data.Hardwareversion);
            Assert.Equal("04.10", data.Softwareversion);
            Assert.Equal(" ", data.Testversion);
            // "Country:DE" lacks the padded key, so Country is never set.
            Assert.Null(data.Country);
            // Only the part between the first and second colon is kept, so 12:30 gives 12.
            Assert.Equal("12", data.RCTCCalib);
            // Lines are split only on CRLF, so the bare LF line runs into the next one, and
            // Bootversion stays null.
            Assert.Equal("A\nBootvers.", data.Serialnumber);
            Assert.Null(data.Bootversion);
            // A hardware value too short for the dotted form throws instead of being read.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SystemData().LoadFromString("Hardware :1\r\n"));
        }

        [Fact]
        public void String2Double_reads_major_and_up_to_two_decimal_places()
        {
            Assert.Equal(4.2, Firmware.String2Double("4.2"));
            Assert.Equal(4.1, Firmware.String2Double("04.10"));
            // Places past the second decimal are cut off, not rounded: 12.345 gives 12.34. A
            // version without a dot, or null, gives 0.
            Assert.Equal(12.34, Firmware.String2Double("12.345"));
            Assert.Equal(0, Firmware.String2Double("4"));
            Assert.Equal(0, Firmware.String2Double(null));
        }

        [Fact]
        public void DeviceNodes_attach_parents_first_and_a_parent_goes_with_its_last_child()
        {
            // CreateDeviceNode keeps one node per instance ID. Asking again for TEST\HUB returns
            // the same node and updates its friendly name.
            DeviceNode hub = DeviceNode.CreateDeviceNode(@"TEST\HUB", "Hub");
            DeviceNode first = DeviceNode.CreateDeviceNode(@"TEST\FIRST", "First");
            DeviceNode second = DeviceNode.CreateDeviceNode(@"TEST\SECOND", "Second");
            List<string> attached = new List<string>();
            DeviceNode.DeviceNodeChangedHandler record = (node, e) => attached.Add(node.InstanceID);
            // The event is static, so the handler is removed in finally to stop it recording in
            // other tests.
            DeviceNode.DeviceNodeAttached += record;
            try
            {
                first.AttachToParent(hub);
                second.AttachToParent(hub);
                first.AttachDeviceNode();
                second.AttachDeviceNode();
                // Attaching the first child attaches its parent before it. The second child fires
                // only for itself, since the hub is already attached.
                Assert.Equal(new[] { @"TEST\HUB", @"TEST\FIRST", @"TEST\SECOND" }, attached);
                Assert.Same(hub, DeviceNode.CreateDeviceNode(@"TEST\HUB", "Renamed"));
                Assert.Equal("Renamed", hub.FriendlyName);

                first.DetachDeviceNode();
                // The hub stays attached while any child is, and detaches together with the last
                // one.
                Assert.True(hub.Attached);
                second.DetachDeviceNode();
                Assert.False(hub.Attached);
            }
            finally
            {
                DeviceNode.DeviceNodeAttached -= record;
            }
        }
    }
}
