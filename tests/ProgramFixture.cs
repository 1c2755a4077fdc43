/*
 * Starts the program's main window once on its own UI thread, pointing it at a temporary device
 * folder and app file folder, and lets tests reach into it. Plug and PlugSample write a System.txt
 * for a serial, then poll the window's lv_devices list until that M1 appears. OnUi, Items and
 * Listed read controls on the UI thread. WaitFor is the polling loop shared by all of these.
 * ReleaseServer runs python's http.server on a free loopback port for tests that need a release
 * server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using BRADEDEX.M1;
using BRADEDEX_M1_Download;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRADEDEX.Tests
{
    /// <summary>
    /// The program's window, shown once under Xvfb with the USB host stand-in. Each test plugs its
    /// own M1s into the device folder and finds them in the window's device list.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Found once per test run by walking up from the test output folder.
        /// </summary>
        public static readonly string Repository = FindRepository();
        public readonly string Devices = TempDirectory();
        public frm_main Form;
        private Thread uiThread;

        public ProgramFixture()
        {
            // Set before the UI thread creates the form.
            Environment.SetEnvironmentVariable("M1_DEVICES", Devices);
            frm_main.APPFILEDIRECTORY = TempDirectory();

            // The constructor blocks on this until the form's Shown event fires, and fails the
            // fixture if that takes over 60 seconds.
            ManualResetEvent shown = new ManualResetEvent(false);
            uiThread = new Thread(() =>
            {
                Form = new frm_main();
                Form.Shown += delegate { shown.Set(); };
                // Application.Run keeps this thread's message loop going, so every other access to
                // the controls has to be marshalled back here through Form.Invoke.
                Application.Run(Form);
            });
            uiThread.Start();
            Assert.True(shown.WaitOne(60000));
        }

        public void Dispose()
        {
            // Close has to run on the UI thread. Closing ends Application.Run, so the thread can
            // then be joined, waiting up to 10 seconds.
            Form.Invoke(new MethodInvoker(Form.Close));
            uiThread.Join(10000);
        }

        public T OnUi<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        public T Control<T>(string name) where T : Control
        {
            // Searches child controls recursively and takes the first match; a missing name throws
            // rather than returning null.
            return (T)Form.Controls.Find(name, true)[0];
        }

        public ListViewItem[] Items(string listName)
        {
            return OnUi(() => Control<ListView>(listName).Items.Cast<ListViewItem>().ToArray());
        }

        public BRADEDEX_M1 Listed(string serial)
        {
            // Each device row carries its BRADEDEX_M1 in Tag. Returns null while the serial is not
            // yet listed.
            return Items("lv_devices").Select(i => (BRADEDEX_M1)i.Tag).FirstOrDefault(m1 => m1.Serialnumber == serial);
        }

        /// <summary>
        /// Plugs in an M1 with this System.txt and waits until the program lists it.
        /// </summary>
        public BRADEDEX_M1 Plug(string serial, string software = "0410", string testVersion = " ", string type = "BRADEDEX M1", string hardware = "0102")
        {
            Directory.CreateDirectory(Path.Combine(Devices, serial));
            // Writes CRLF lines with keys padded up to the colon, the layout SystemData reads. The
            // default software 0410 and hardware 0102 come out as 04.10 and 01.02.
            File.WriteAllText(Path.Combine(Devices, serial, "System.txt"), String.Format(
                "Type     :{0}\r\nSerialnr.:{1}\r\nHardware :{2}\r\nBootvers.:0105\r\nSoftware :{3}\r\nTestvers.:{4}\r\nCountry  :DE\r\n",
                type, serial, hardware, software, testVersion));
            WaitFor(() => Listed(serial) != null);
            return Listed(serial);
        }

        /// <summary>
        /// Plugs in the sample M1 of stubs/devices.
        /// </summary>
        public BRADEDEX_M1 PlugSample()
        {
            Directory.CreateDirectory(Path.Combine(Devices, "M1DE-0001402"));
            // The copy overwrites any System.txt that an earlier test left in this shared folder.
            File.Copy(Path.Combine(Repository, "stubs", "devices", "M1DE-0001402", "System.txt"), Path.Combine(Devices, "M1DE-0001402", "System.txt"), true);
            WaitFor(() => Listed("M1DE-0001402") != null);
            return Listed("M1DE-0001402");
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds, then asserts once more, so a
            // condition that never holds fails the test.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public static string TempDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        private static string FindRepository()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd drops a trailing slash, so GetDirectoryName goes up one folder instead of
            // only removing the slash.
            while (!Directory.Exists(Path.Combine(directory, "stubs")))
                directory = Path.GetDirectoryName(directory.TrimEnd('/'));
            return directory;
        }
    }

    /// <summary>
    /// Makes every test class in the "Program" collection share one ProgramFixture, so a single
    /// window serves all of them.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    /// <summary>
    /// A release server: python's http.server on a free port of this machine, serving a new folder.
    /// </summary>
    public class ReleaseServer : IDisposable
    {
        public readonly string Root = ProgramFixture.TempDirectory();
        public readonly string Url;
        private Process process;

        public ReleaseServer()
        {
            // Port 0 lets the system pick a free port. The listener is stopped right away so that
            // python can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Url = "http://localhost:" + port;
            ProcessStartInfo start = new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + Root);
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            // Reading both redirected streams asynchronously keeps their buffers from filling up
            // and stalling the server.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();

            // Done once a TCP connect to the port succeeds, meaning the server accepts
            // connections.
            ProgramFixture.WaitFor(() =>
            {
                try { new TcpClient("127.0.0.1", port).Close(); return true; }
                catch (SocketException) { return false; }
            });
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}
