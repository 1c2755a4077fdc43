using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BRADEDEX.Deployment;
using BRADEDEX.M1;

namespace BRADEDEX_M1_Download
{
	/// <summary>
	/// Keeps the program's files up to date, lists the connected M1s and writes the chosen firmware
	/// to one of them.
	/// </summary>
	public class frm_main : Form
	{
		/// <summary>
		/// Folder of the downloaded files. The locations in deployment.xml are relative to it, and
		/// "\..\" names the program's own folder.
		/// </summary>
		public static string APPFILEDIRECTORY = Application.StartupPath + "\\files";

		// the firmware package that the update keeps, below APPFILEDIRECTORY
		private const string FIRMWAREPACKAGE = "\\firmware\\M1_Firmware.zip";

		private DeploymentClient deploymentClient;
		private DeviceBay<BRADEDEX_M1> deviceBay;
		private string downloadFileName;

		private ListView lv_devices = new ListView();
		private ListView lv_firmware = new ListView();
		private CheckBox cb_recovery = new CheckBox();
		private Button btn_update = new Button();
		private Label lbl_status = new Label();

		public frm_main()
		{
			Text = "BRADEDEX M1 Download";
			ClientSize = new Size(640, 420);

			SetUpList(lv_devices, "lv_devices", DockStyle.Top);
			lv_devices.Height = 150;
			lv_devices.Columns.Add("Type", 160);
			lv_devices.Columns.Add("Serialnumber", 130);
			lv_devices.Columns.Add("Firmware", 100);
			lv_devices.Columns.Add("Hardware", 100);
			lv_devices.Columns.Add("Country", 100);
			lv_devices.SelectedIndexChanged += new EventHandler(lv_devices_SelectedIndexChanged);

			SetUpList(lv_firmware, "lv_firmware", DockStyle.Fill);
			lv_firmware.Columns.Add("Firmware", 200);
			lv_firmware.Columns.Add("Language", 100);
			lv_firmware.Columns.Add("Comment", 300);

			btn_update.Name = "btn_update";
			btn_update.Text = "Update";
			btn_update.Click += new EventHandler(btn_update_Click);
			cb_recovery.Name = "cb_recovery";
			cb_recovery.Text = "Recovery";

			FlowLayoutPanel pnl_update = new FlowLayoutPanel();
			pnl_update.Dock = DockStyle.Bottom;
			pnl_update.Height = 32;
			pnl_update.Controls.Add(btn_update);
			pnl_update.Controls.Add(cb_recovery);

			lbl_status.Name = "lbl_status";
			lbl_status.Dock = DockStyle.Bottom;
			lbl_status.BorderStyle = BorderStyle.Fixed3D;

			Controls.AddRange(new Control[] { lv_firmware, lv_devices, pnl_update, lbl_status });
		}

		private static void SetUpList(ListView list, string name, DockStyle dock)
		{
			list.Name = name;
			list.View = View.Details;
			list.FullRowSelect = true;
			list.MultiSelect = false;
			list.HideSelection = false;
			list.Dock = dock;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			deviceBay = new DeviceBay<BRADEDEX_M1>(BRADEDEX_M1.CLASS_GUID);
			deviceBay.DeviceNodeChanged += new DeviceBay<BRADEDEX_M1>.DeviceBayDeviceNodeChangedHandler(deviceBay_DeviceNodeChanged);
			deviceBay.RegisterForDeviceNotification(this);
			deviceBay.StartSearching();

			deploymentClient = new DeploymentClient(Application.ProductName, ConfigurationManager.AppSettings["ReleaseServer"], APPFILEDIRECTORY, APPFILEDIRECTORY);
			deploymentClient.StartUpdate += new DeploymentProgressHandler(deploymentClient_StartUpdate);
			deploymentClient.StartDownloadFile += new DeploymentProgressHandler(deploymentClient_StartDownloadFile);
			deploymentClient.DownloadStateChanged += new DeploymentProgressHandler(deploymentClient_DownloadStateChanged);
			deploymentClient.UpdateComplete += new EventHandler(deploymentClient_UpdateComplete);
			deploymentClient.ConnectionError += new EventHandler(deploymentClient_ConnectionError);

			DeploymentClient.returnvalues result = deploymentClient.Check_Updates();
			if (result == DeploymentClient.returnvalues.UPDATE_AVAILABLE)
				deploymentClient.UpdateAsync(deploymentClient.restart_application);
			else
				ShowStatus(result + "  " + deploymentClient.GetDownloadLink());
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			deviceBay.DeviceNodeChanged -= new DeviceBay<BRADEDEX_M1>.DeviceBayDeviceNodeChangedHandler(deviceBay_DeviceNodeChanged);
			deviceBay.StopSearching();
			deviceBay.UnregisterForDeviceNotification();
			base.OnFormClosing(e);
		}

		protected override void WndProc(ref Message m)
		{
			if (deviceBay != null)
				deviceBay.WndProc(ref m);
			base.WndProc(ref m);
		}

		#region Update

		// The deployment events come from the update's thread.
		private void ShowStatus(string text)
		{
			BeginInvoke(new MethodInvoker(delegate { lbl_status.Text = text; }));
		}

		private void deploymentClient_StartUpdate(object sender, DeploymentClientEventArgs e)
		{
			ShowStatus("Updating " + String.Join(", ", e.Files));
		}

		private void deploymentClient_StartDownloadFile(object sender, DeploymentClientEventArgs e)
		{
			downloadFileName = e.FileName;
			ShowStatus("Downloading " + downloadFileName);
		}

		private void deploymentClient_DownloadStateChanged(object sender, DeploymentClientEventArgs e)
		{
			ShowStatus("Downloading " + downloadFileName + " " + e.PercentDone + "%");
		}

		private void deploymentClient_UpdateComplete(object sender, EventArgs e)
		{
			ShowStatus("Update complete  " + deploymentClient.GetDownloadLink());
			if (deploymentClient.restart_application)
				BeginInvoke(new MethodInvoker(Application.Restart));
			else
				BeginInvoke(new MethodInvoker(ShowFirmware));
		}

		private void deploymentClient_ConnectionError(object sender, EventArgs e)
		{
			ShowStatus(DeploymentClient.returnvalues.CONNECTION_ERROR + "  " + deploymentClient.GetDownloadLink());
		}

		#endregion

		#region Devices

		private BRADEDEX_M1 SelectedDevice
		{
			get { return lv_devices.SelectedItems.Count > 0 ? (BRADEDEX_M1)lv_devices.SelectedItems[0].Tag : null; }
		}

		// Raised from the searcher's thread.
		private void deviceBay_DeviceNodeChanged(DeviceNode changedNode, EventArgs e)
		{
			BeginInvoke(new MethodInvoker(ShowDevices));
		}

		private void ShowDevices()
		{
			BRADEDEX_M1 selected = SelectedDevice;

			BRADEDEX_M1[] devices;
			// the searcher's thread adds to the list under this lock
			lock (deviceBay.AllDevices)
				devices = deviceBay.AllDevices.ToArray();

			lv_devices.Items.Clear();
			foreach (BRADEDEX_M1 m1 in devices)
			{
				ListViewItem item = new ListViewItem(new string[] { m1.Type, m1.Serialnumber, m1.FirmwareVersion, m1.Hardwareversion, m1.Country });
				item.Tag = m1;
				lv_devices.Items.Add(item).Selected = (m1 == selected);
			}
		}

		private void lv_devices_SelectedIndexChanged(object sender, EventArgs e)
		{
			ShowFirmware();
		}

		private void ShowFirmware()
		{
			lv_firmware.Items.Clear();

			BRADEDEX_M1 m1 = SelectedDevice;
			if (m1 == null || !File.Exists(APPFILEDIRECTORY + FIRMWAREPACKAGE))
				return;

			foreach (BRADEDEX.M1.Firmware firmware in m1.GetDownloadableFiles(APPFILEDIRECTORY + FIRMWAREPACKAGE))
			{
				ListViewItem item = new ListViewItem(new string[] { firmware.Name.Substring(firmware.Name.LastIndexOf('\\') + 1), firmware.Language, firmware.Comment });
				item.Tag = firmware;
				lv_firmware.Items.Add(item);
			}
		}

		private void btn_update_Click(object sender, EventArgs e)
		{
			BRADEDEX_M1 m1 = SelectedDevice;
			if (m1 == null || lv_firmware.SelectedItems.Count == 0)
				return;

			BRADEDEX.M1.Firmware firmware = (BRADEDEX.M1.Firmware)lv_firmware.SelectedItems[0].Tag;
			if (m1.UpdateDevice(firmware.Name, cb_recovery.Checked))
				lbl_status.Text = "Firmware written to " + m1.Serialnumber;
			else
				lbl_status.Text = "Firmware could not be written to " + m1.Serialnumber;

			// The extracted firmware is gone now, so the device has to be chosen again.
			m1.DeleteTemporaryFiles();
			lv_firmware.Items.Clear();
			lv_devices.SelectedItems.Clear();
		}

		#endregion
	}
}
