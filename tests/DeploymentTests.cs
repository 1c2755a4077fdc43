using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using BRADEDEX.Deployment;
using BRADEDEX.Utils.FileHasher;
using Xunit;

namespace BRADEDEX.Tests
{
    public class DeploymentTests : IDisposable
    {
        private const string Product = "BRADEDEX M1 Download";

        private ReleaseServer server = new ReleaseServer();
        // the program's folder, with the folder of its downloaded files below it
        private string program = ProgramFixture.TempDirectory();
        private string files;

        public DeploymentTests()
        {
            files = Directory.CreateDirectory(Path.Combine(program, "files")).FullName;
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private DeploymentClient Client(string releaseServer)
        {
            return new DeploymentClient(Product, releaseServer, files, files);
        }

        private RequiredFiles Release(string name, string location, string content, bool restart = false)
        {
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(server.Root, Product, "1.0")).FullName, name);
            File.WriteAllText(file, content);
            return new RequiredFiles(name) { s_location = location, s_version = "1.0", s_restart = restart.ToString(), s_size = content.Length.ToString(), s_md5 = FileHasher.GetMD5Hash(file).ToUpper() };
        }

        private void Publish(string productName, params RequiredFiles[] requiredFiles)
        {
            DeploymentInfo info = new DeploymentInfo { s_fileversion = "0.1", s_productname = productName, s_downloadlink = "http://localhost/setup.exe", requiredfiles = requiredFiles };
            Directory.CreateDirectory(Path.Combine(server.Root, Product));
            using (StreamWriter writer = new StreamWriter(Path.Combine(server.Root, Product, "deployment.xml")))
                new XmlSerializer(typeof(DeploymentInfo)).Serialize(writer, info);
        }

        [Fact]
        public void UpdateAsync_downloads_what_Check_Updates_finds_missing()
        {
            Publish(Product, Release("M1_Firmware.zip", "\\firmware\\", "package"));
            DeploymentClient client = Client(server.Url);
            List<string> events = new List<string>();
            ManualResetEvent complete = new ManualResetEvent(false);
            client.StartUpdate += (s, e) => events.Add("update " + String.Join(",", e.Files));
            client.StartDownloadFile += (s, e) => events.Add("download " + e.FileName);
            client.DownloadStateChanged += (s, e) => events.Add(e.PercentDone + "%");
            client.UpdateComplete += (s, e) => complete.Set();

            Assert.Equal(DeploymentClient.returnvalues.UPDATE_AVAILABLE, client.Check_Updates());
            Assert.Equal("http://localhost/setup.exe", client.GetDownloadLink());
            Assert.False(client.restart_application);

            client.UpdateAsync(false);
            Assert.True(complete.WaitOne(30000));
            Assert.Equal(new[] { "update M1_Firmware.zip", "download M1_Firmware.zip", "100%" }, events);
            Assert.Equal("package", File.ReadAllText(Path.Combine(files, "firmware", "M1_Firmware.zip")));
            Assert.Equal(DeploymentClient.returnvalues.NO_UPDATE_AVAILABLE, client.Check_Updates());
        }

        [Fact]
        public void UpdateAsync_raises_ConnectionError_when_the_deployment_file_cannot_be_downloaded()
        {
            DeploymentClient client = Client(server.Url);
            ManualResetEvent error = new ManualResetEvent(false);
            client.ConnectionError += (s, e) => error.Set();

            client.UpdateAsync(false);
            Assert.True(error.WaitOne(30000));
        }

        [Fact]
        public void Check_Updates_tells_a_missing_deployment_file_an_unknown_server_and_another_product()
        {
            Assert.Equal(DeploymentClient.returnvalues.FILE_NOT_FOUND, Client(server.Url).Check_Updates());
            Assert.Equal(DeploymentClient.returnvalues.CONNECTION_ERROR, Client("http://m1-release.invalid").Check_Updates());

            Publish("Another Product", Release("M1_Firmware.zip", "\\firmware\\", "package"));
            Assert.Equal(DeploymentClient.returnvalues.NO_UPDATE_AVAILABLE, Client(server.Url).Check_Updates());
        }

        [Fact]
        public void A_self_update_keeps_the_old_file_adds_a_new_one_restarts_and_skips_a_location_outside_the_root()
        {
            string outside = Path.GetRandomFileName();
            File.WriteAllText(Path.Combine(program, "BRADEDEX M1 Download.exe"), "old");
            Publish(Product, Release("BRADEDEX M1 Download.exe", "\\..\\", "new", true), Release("notes.txt", "\\..\\", "notes"), Release(outside, "\\..\\..\\", "outside"));
            DeploymentClient client = Client(server.Url);

            Assert.Equal(DeploymentClient.returnvalues.UPDATE_AVAILABLE, client.Check_Updates());
            Assert.True(client.restart_application);
            client.Update(true);

            Assert.Equal("new", File.ReadAllText(Path.Combine(program, "BRADEDEX M1 Download.exe")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(program, "BRADEDEX M1 Download.exe_")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(program, "notes.txt")));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(program), outside)));
        }
    }
}
