using System;
using System.IO;

namespace GenericHid
{
    /// <summary>
    /// The command-line operations. Each returns false after writing its return value and
    /// reason to the report, in the form that Main writes for a missing file name.
    /// </summary>
    class CMLProgrammer
    {
        public CMLCommander cMLCommander = new CMLCommander();

        /// <summary>
        /// 0 Successful, 1 Device is not found, 2 File cannot be opened, 3 File is too big,
        /// 4 Program failed, 5 File name is missing, 6 Verify failed, 7 File cannot be saved.
        /// </summary>
        public int[] ReturnValueArray = { 0, 1, 2, 3, 4, 5, 6, 7 };

        public long LoadedChecksum;
        public long LoadedDataSize;
        public long VerifyDataSize;
        private byte[] LoadedBuffer = new byte[0];

        private bool Failed(int index, string reason)
        {
            cMLCommander.ResultFile.WriteLine("ReturnValue: " + ReturnValueArray[index] + " (" + reason + ")");
            return false;
        }

        /// <summary>
        /// The checksum is the sum of the bytes.
        /// </summary>
        private void SetLoadedBuffer(byte[] data)
        {
            LoadedBuffer = data;
            LoadedDataSize = data.Length;
            LoadedChecksum = 0;
            foreach (byte b in data) LoadedChecksum += b;
        }

        public bool Load(string fileName)
        {
            try {
                SetLoadedBuffer(File.ReadAllBytes(fileName));
            }
            catch (Exception) {
                return Failed(2, "File cannot be opened");
            }
            return true;
        }

        /// <summary>
        /// Starts from the device list's defaults; the device's own layout replaces them.
        /// </summary>
        private bool Connect()
        {
            cMLCommander.DataStartAddress = GenericHid.DeviceList[0].DefaultDataStartAddress;
            cMLCommander.DataSize = GenericHid.DeviceList[0].DefaultDataSize;
            if (!cMLCommander.FindTheHid(GenericHid.DeviceList))
                return Failed(1, "Device is not found");
            cMLCommander.WriteDeviceInfo();
            return true;
        }

        /// <summary>
        /// Reads the loaded size back from the start of the data area and compares.
        /// </summary>
        private bool Compare()
        {
            byte[] verifyBuffer = new byte[LoadedDataSize];
            if (!cMLCommander.Read(cMLCommander.DataStartAddress, LoadedDataSize, verifyBuffer, 0))
                return Failed(6, "Verify failed");
            VerifyDataSize = verifyBuffer.Length;
            for (long i = 0; i < LoadedDataSize; i++) {
                if (verifyBuffer[i] != LoadedBuffer[i])
                    return Failed(6, "Verify failed");
            }
            return true;
        }

        public bool Program()
        {
            if (!Connect())
                return false;
            if (LoadedDataSize > cMLCommander.DataSize)
                return Failed(3, "File is too big");
            if (!cMLCommander.Write(cMLCommander.DataStartAddress, LoadedDataSize, LoadedBuffer, 0))
                return Failed(4, "Program failed");
            return Compare();
        }

        public bool Verify()
        {
            if (!Connect())
                return false;
            if (LoadedDataSize > cMLCommander.DataSize)
                return Failed(3, "File is too big");
            return Compare();
        }

        /// <summary>
        /// Reads the whole data area into the loaded buffer, for Save.
        /// </summary>
        public bool Read()
        {
            if (!Connect())
                return false;
            byte[] data = new byte[cMLCommander.DataSize];
            if (!cMLCommander.Read(cMLCommander.DataStartAddress, cMLCommander.DataSize, data, 0))
                return Failed(1, "Device is not found");
            SetLoadedBuffer(data);
            return true;
        }

        public bool Save(string fileName)
        {
            try {
                File.WriteAllBytes(fileName, LoadedBuffer);
            }
            catch (Exception) {
                return Failed(7, "File cannot be saved");
            }
            return true;
        }
    }
}
