using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GenericHid.Tests
{
    public class WindowTests
    {
        public WindowTests()
        {
            Environment.CurrentDirectory = Scratch.NewFolder();
        }

        private static string LastLine()
        {
            return (string)Common.lstResults.Items[Common.lstResults.Items.Count - 1];
        }

        [Theory]
        [InlineData(null)]
        [InlineData("65")]
        public void ShowsTheDeviceAndRoundTripsThroughItsCommander(string reportLength)
        {
            Environment.SetEnvironmentVariable("HID_DEVICE_REPORT_LENGTH", reportLength);
            try {
                using (frmMain window = new frmMain()) {
                    window.Show();
                    Assert.Equal("Device is found. PartNo = 1234, Version = 1.23 Revision = 5", LastLine());

                    byte[] data = Enumerable.Range(0, 200).Select(i => (byte)(255 - i)).ToArray();
                    window.commander.Write(window.commander.DataStartAddress, data.Length, data, 0);
                    Assert.Equal("Write..", (string)Common.lstResults.Items[1]);
                    Assert.Equal("Write Completed.", LastLine());

                    byte[] back = new byte[data.Length];
                    window.commander.Read(window.commander.DataStartAddress, back.Length, back, 0);
                    Assert.Equal("Read..", (string)Common.lstResults.Items[3]);
                    Assert.Equal("Read Completed.", LastLine());
                    Assert.Equal(data, back);
                }
            }
            finally {
                Environment.SetEnvironmentVariable("HID_DEVICE_REPORT_LENGTH", null);
            }
        }

        [Fact]
        public void ReadFailsWhenTheDeviceIsUnplugged()
        {
            using (frmMain window = new frmMain()) {
                window.Show();
                Environment.SetEnvironmentVariable("HID_DEVICE_ABSENT", "1");
                try {
                    Assert.False(window.commander.Read(window.commander.DataStartAddress, 10, new byte[10], 0));
                    Assert.Equal("Read", LastLine());
                }
                finally {
                    Environment.SetEnvironmentVariable("HID_DEVICE_ABSENT", null);
                }
            }
        }

        [Fact]
        public void FindsTheDeviceWhenWindowsSaysItArrived()
        {
            Environment.SetEnvironmentVariable("HID_DEVICE_ABSENT", "1");
            using (frmMain window = new frmMain()) {
                try {
                    window.Show();
                    Assert.Equal("Device is not found.", LastLine());
                }
                finally {
                    Environment.SetEnvironmentVariable("HID_DEVICE_ABSENT", null);
                }

                const int WM_DEVICECHANGE = 0x0219, DBT_DEVICEARRIVAL = 0x8000;
                object[] arguments = { Message.Create(window.Handle, WM_DEVICECHANGE, new IntPtr(DBT_DEVICEARRIVAL), IntPtr.Zero) };
                typeof(frmMain).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, arguments);
                Assert.Equal("Device is found. PartNo = 1234, Version = 1.23 Revision = 5", LastLine());
            }
        }
    }
}
