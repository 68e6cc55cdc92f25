using System;
using System.Linq;
using Xunit;

namespace GenericHid.Tests
{
    public class CommanderTests
    {
        private readonly CMLCommander commander = GenericHid.cMLProgrammer.cMLCommander;

        public CommanderTests()
        {
            Environment.CurrentDirectory = Scratch.NewFolder();
        }

        // 65 bytes is a full-speed report of 64 bytes with its ID, longer than the message buffers.
        [Theory]
        [InlineData(null)]
        [InlineData("65")]
        public void FindsTheDeviceAndRoundTripsALengthEndingInsideAChunk(string reportLength)
        {
            Environment.SetEnvironmentVariable("HID_DEVICE_REPORT_LENGTH", reportLength);
            try {
                Assert.True(commander.FindTheHid(GenericHid.DeviceList));
                Assert.Equal(512, commander.DataStartAddress);
                Assert.Equal(2560, commander.DataSize);

                // 300 bytes cross two blocks and end inside a 6-byte write chunk and a 7-byte read chunk.
                byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 3)).ToArray();
                Assert.True(commander.Write(commander.DataStartAddress, data.Length, data, 0));
                byte[] back = new byte[data.Length];
                commander.Read(commander.DataStartAddress, back.Length, back, 0);
                Assert.Equal(data, back);

                byte[] next = new byte[1];
                commander.Read(commander.DataStartAddress + data.Length, 1, next, 0);
                Assert.Equal(0xFF, next[0]);
            }
            finally {
                Environment.SetEnvironmentVariable("HID_DEVICE_REPORT_LENGTH", null);
            }
        }

        [Fact]
        public void ReadFailsWhenTheDeviceIsUnplugged()
        {
            Assert.True(commander.FindTheHid(GenericHid.DeviceList));
            Environment.SetEnvironmentVariable("HID_DEVICE_ABSENT", "1");
            try {
                Assert.False(commander.Read(commander.DataStartAddress, 10, new byte[10], 0));
            }
            finally {
                Environment.SetEnvironmentVariable("HID_DEVICE_ABSENT", null);
            }
        }

        [Fact]
        public void SkipsTheInterfaceWithoutFeatureReports()
        {
            Environment.SetEnvironmentVariable("HID_DEVICE_ABSENT", "1");
            try {
                Assert.False(commander.FindTheHid(GenericHid.DeviceList));
            }
            finally {
                Environment.SetEnvironmentVariable("HID_DEVICE_ABSENT", null);
            }
            Assert.True(commander.FindTheHid(GenericHid.DeviceList));
            Assert.EndsWith("#flash", commander.myDevicePathName);
        }
    }
}
