using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace GenericHid
{
    /// <summary>
    /// The window: shows whether the device is found, writes a chosen file to the device's data
    /// area and reads the data area into a chosen file. Results go to lstResults through Common.
    /// </summary>
    public partial class frmMain : Form
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        internal Commander commander = new Commander();

        public frmMain()
        {
            InitializeComponent();
            Common.lstResults = lstResults;
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            commander.Init(Handle);
            FindDevice();
        }

        /// <summary>
        /// Starts from the device list's defaults; the device's own layout replaces them.
        /// </summary>
        private void FindDevice()
        {
            commander.DataStartAddress = GenericHid.DeviceList[0].DefaultDataStartAddress;
            commander.DataSize = GenericHid.DeviceList[0].DefaultDataSize;
            commander.FindTheHid(GenericHid.DeviceList);
            commander.RegisterForDeviceNotifications(Handle, ref commander.deviceNotificationHandle);
        }

        private bool DeviceReady()
        {
            if (!commander.myDeviceDetected)
                FindDevice();
            return commander.myDeviceDetected;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE
                && (m.WParam.ToInt32() == DBT_DEVICEARRIVAL || m.WParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE))
                FindDevice();
            base.WndProc(ref m);
        }

        private void btnWrite_Click(object sender, EventArgs e)
        {
            try {
                if (!DeviceReady() || dlgOpenFile.ShowDialog() != DialogResult.OK)
                    return;
                byte[] data = File.ReadAllBytes(dlgOpenFile.FileName);
                if (data.Length > commander.DataSize)
                    Common.DisplayResultNextLine("File is too big.");
                else
                    commander.Write(commander.DataStartAddress, data.Length, data, 0);
            }
            catch (Exception ex) {
                Common.HandleException("frmMain:" + MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void btnRead_Click(object sender, EventArgs e)
        {
            try {
                if (!DeviceReady())
                    return;
                byte[] data = new byte[commander.DataSize];
                if (commander.Read(commander.DataStartAddress, commander.DataSize, data, 0)
                    && dlgSaveFile.ShowDialog() == DialogResult.OK)
                    File.WriteAllBytes(dlgSaveFile.FileName, data);
            }
            catch (Exception ex) {
                Common.HandleException("frmMain:" + MethodBase.GetCurrentMethod(), ex);
            }
        }
    }
}
