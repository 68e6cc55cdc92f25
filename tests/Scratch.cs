using System.IO;
using Xunit;

// The stand-in device, the window's result list and the environment are shared by the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenericHid.Tests
{
    static class Scratch
    {
        /// <summary>
        /// A new empty folder, so that each test starts with a fresh flash file and reports.
        /// </summary>
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }
    }
}
