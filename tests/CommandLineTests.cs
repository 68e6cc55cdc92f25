using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GenericHid.Tests
{
    /// <summary>
    /// Runs the built program as a user does, in a scratch folder, and reads its report and log.
    /// </summary>
    public class CommandLineTests
    {
        private const string Separator = "--------------------------------------------------------------------------------------------";
        private readonly string folder = Scratch.NewFolder();
        private readonly byte[] image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 13 + 1)).ToArray();

        public CommandLineTests()
        {
            File.WriteAllBytes(Path.Combine(folder, "image.bin"), image);
        }

        private string Run(string environmentVariable, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(CMLProgrammer).Assembly.Location + "\" " + string.Join(" ", args));
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            if (environmentVariable != null)
                start.EnvironmentVariables[environmentVariable] = "1";
            using (Process process = Process.Start(start)) {
                process.WaitForExit();
            }
            return File.ReadAllText(Path.Combine(folder, "Result_Report_File.txt"));
        }

        [Fact]
        public void LoadProgramVerifyAndReadRoundTripAFile()
        {
            string load = Run(null, "/L", "image.bin");
            Assert.Contains("ReturnValue: 0 (Successful)", load);
            Assert.Contains("LoadedBufferChecksum: 0x" + image.Sum(b => (long)b).ToString("X"), load);
            Assert.Contains("LoadedBufferSize: 1000", load);

            string program = Run(null, "/P", "image.bin");
            Assert.Contains("PartNo: 1234", program);
            Assert.Contains("ReturnValue: 0 (Successful)", program);
            Assert.Contains("VerifyBufferSize: 1000", program);

            Assert.Contains("ReturnValue: 0 (Successful)", Run(null, "/V", "image.bin"));

            string read = Run(null, "/R", "copy.bin");
            Assert.Contains("LoadedBufferSize: 2560", read);
            byte[] copy = File.ReadAllBytes(Path.Combine(folder, "copy.bin"));
            Assert.Equal(image, copy.Take(image.Length));
            Assert.All(copy.Skip(image.Length), b => Assert.Equal(0xFF, b));

            string log = File.ReadAllText(Path.Combine(folder, "Results_Log_File.txt"));
            Assert.Equal(4, log.Split(new[] { Separator }, StringSplitOptions.None).Length - 1);
            Assert.EndsWith(Separator + Environment.NewLine + read, log);
        }

        [Theory]
        [InlineData(null, "/P", "ReturnValue: 5 (File name is missing)")]
        [InlineData(null, "/V missing.bin", "ReturnValue: 2 (File cannot be opened)")]
        [InlineData(null, "/P big.bin", "ReturnValue: 3 (File is too big)")]
        [InlineData(null, "/V image.bin", "ReturnValue: 6 (Verify failed)")]
        [InlineData(null, "/R no/such/folder/copy.bin", "ReturnValue: 7 (File cannot be saved)")]
        [InlineData("HID_DEVICE_ABSENT", "/R copy.bin", "ReturnValue: 1 (Device is not found)")]
        [InlineData("HID_DEVICE_WRITE_PROTECTED", "/P image.bin", "ReturnValue: 4 (Program failed)")]
        public void FailuresReportTheirReturnValue(string environmentVariable, string arguments, string expected)
        {
            File.WriteAllBytes(Path.Combine(folder, "big.bin"), new byte[2561]);
            string report = Run(environmentVariable, arguments);
            Assert.Contains(expected, report);
            Assert.DoesNotContain("(Successful)", report);
        }

        [Fact]
        public void AnUnknownSwitchWritesTheHeaderOnly()
        {
            string[] lines = Run(null, "/X", "image.bin").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("CMLProgrammerVersion: ", lines[0]);
            Assert.StartsWith("DateTime: ", lines[1]);
        }

        [Fact]
        public void ReadInputsJoinsTheArgumentsAfterTheSwitch()
        {
            Assert.Equal("dir/my file.bin", GenericHid.ReadInputs(new[] { "/P", "my", "file.bin" }, "dir/"));
            Assert.Throws<IndexOutOfRangeException>(() => GenericHid.ReadInputs(new string[0], ""));
        }
    }
}
