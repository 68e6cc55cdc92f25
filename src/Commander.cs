/*
 * Talks to a HID device through feature reports using a small command set. Each Cmd method fills
 * the eight-byte MessageBuffer, Execute sends it and polls the reply into ResponseBuffer, and the
 * Cmd method then reads fields from that reply. FindTheHid has to succeed first, since it opens
 * hidHandle, sets MaxDataLen and, through the GetInfo flash operation, BlockSize. Read and Write
 * split an address range into per-block chunks that pass through the device's temporary buffer,
 * Write commits each block to flash, and progress appears in the results list box through Common,
 * with one dot per finished block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.Win32.SafeHandles;

namespace GenericHid
{
    class Commander
    {
        /// <summary>
        /// Codes sent in message byte 0; a reply whose byte 0 is CMD_MIN or above counts in Execute
        /// as not answered yet.
        /// </summary>
        public const byte CMD_MIN                       = 0x80;
        public const byte CMD_GET_DEVICE_INFO           = 0x81;
        public const byte CMD_FLASH_BLOCK_OPERATION     = 0x82;
        public const byte CMD_SET_GET_TEMPBUF_WRITE_ADDRESS = 0x83;
        public const byte CMD_TEMPBUF_SEQUENTIAL_WRITE  = 0x84;
        public const byte CMD_TEMPBUF_SEQUENTIAL_READ   = 0x85;

        /// <summary>
        /// Reply byte 1 carries these device codes, while ERR_TIMEOUT and ERR_NO_FEATURE_SUPPORT
        /// are assigned by Execute itself.
        /// </summary>
        public const byte ERR_OK                        = 0x00;
        public const byte ERR_INVALID_ADDRESS           = 0x01;
        public const byte ERR_WRONG_PASSWORD            = 0x02;
        public const byte ERR_INVALID_PARAMETER         = 0x03;
        public const byte ERR_WRITE_ERROR               = 0x04;
        public const byte ERR_READ_ERROR                = 0x05;
        public const byte ERR_UNKNOWN_COMMAND           = 0x06;
        public const byte ERR_TIMEOUT                   = 0x30;
        public const byte ERR_NO_FEATURE_SUPPORT        = 0x31;

        /// <summary>
        /// Length of MessageBuffer, ResponseBuffer and ReadData; the chunk sizes in Read and Write
        /// keep command bytes plus data within it.
        /// </summary>
        private const int MAX_PACKET_LENGTH = 8;
        /// <summary>
        /// Polling limit in milliseconds for each Execute.
        /// </summary>
        private const int MAX_RESPONSE_TIME = 2000; // 2sec
        /// <summary>
        /// The GetInfo reply gives the block size in units of this many bytes.
        /// </summary>
        private const int BLOCK_SIZE_UNIT = 8;

        private FileStream fileStreamDeviceData = null;
        /// <summary>
        /// Opened in FindTheHid and closed in CloseCommunications, which Execute calls after a
        /// failed send or a timeout.
        /// </summary>
        private Microsoft.Win32.SafeHandles.SafeFileHandle hidHandle;

        public bool myDeviceDetected = false;
        public string myDevicePathName;
        private IntPtr NotifyForm;
        public IntPtr deviceNotificationHandle;
        /// <summary>
        /// Report bytes after the report ID, capped at 8 by FindTheHid; Read uses MaxDataLen - 1
        /// bytes per command and Write uses MaxDataLen - 2.
        /// </summary>
        private int MaxDataLen = 0;
        private Guid HidGuid;
        /// <summary>
        /// Reused for every command without clearing, so positions a command leaves unset still
        /// hold earlier bytes.
        /// </summary>
        private byte[] MessageBuffer = null;
        private byte[] ResponseBuffer = null;
        /// <summary>
        /// Reset to ERR_OK at each Execute, then set to reply byte 1 or to a local timeout or
        /// no-feature code.
        /// </summary>
        private byte ErrorCode;
        /// <summary>
        /// Write position the device reports for its temporary buffer, which Write checks after
        /// each chunk.
        /// </summary>
        private ushort WriteAddress;

        /// <summary>
        /// Set by CmdGetDeviceInfo.
        /// </summary>
        public ushort PartNumber;
        public byte Version;
        public byte Revision;

        /// <summary>
        /// Set by the GetInfo flash operation; Read and Write divide by BlockSize, so it must be
        /// nonzero before they run.
        /// </summary>
        public long BlockSize;
        public long DataStartAddress;
        public long DataSize;
        /// <summary>
        /// DataSize falls back to this when the GetInfo reply has a zero data block count.
        /// </summary>
        const long DefaultDataSize = 2*1024+512;


        Debugging MyDebugging = new Debugging();
        public DeviceManagement MyDeviceManagement = new DeviceManagement();
        Hid MyHid = new Hid();

        /// <summary>
        /// Byte 0 of every feature report sent or requested.
        /// </summary>
        byte ReportID = 0x00;
        /// <summary>
        /// Payload of the most recent sequential read.
        /// </summary>
        byte[] ReadData = new byte[MAX_PACKET_LENGTH];

        /// <summary>
        /// The implicit values 0, 1 and 2 go out as message byte 5 and are compared in Execute, so
        /// changing the member order changes the protocol bytes.
        /// </summary>
        public enum FlashOperation { GetInfo, Write, Read };


        /// <summary>
        /// Both buffers are created once and shared by all commands.
        /// </summary>
        public Commander() {
            MessageBuffer = new byte[MAX_PACKET_LENGTH];
            ResponseBuffer = new byte[MAX_PACKET_LENGTH];
        }
        public void Init(IntPtr notify)
        {
            NotifyForm = notify;
        }
        /// <summary>
        /// Fills buffer from index with length bytes of flash starting at startAddr. Each block is
        /// first selected with a Read flash operation, then fetched in chunks of at most MaxDataLen
        /// - 1 bytes, trimmed at the block end and at end_address. With BlockSize 32 and MaxDataLen
        /// 8, startAddr 30 and length 10 run as 2 bytes at offset 30 of block 0, then 7 bytes at
        /// offset 0 and 1 byte at offset 7 of block 1.
        /// </summary>
        public bool Read(long startAddr, long length, byte[] buffer, long index)
        {
            byte blockID;
            byte readAddr;
            byte len;

            // Cast to 16 bits, so the range has to end at or below 65535 to be covered.
            ushort end_address = (ushort)(startAddr + length);
            // The line started here later gets a dot per block and is followed by the completion
            // line.
            Common.DisplayResultNextLine("Read");
            while (startAddr < end_address)
            {
                blockID = (byte)(startAddr / BlockSize);  //Select the block
                if (!CmdFlashBlockOperation(blockID, FlashOperation.Read)) return false;
                readAddr = (byte)(startAddr%BlockSize);    //Get the start address in the block

                bool done = false;
                while(done==false)
                {
                    // With reply byte 0 used for status, one reply carries at most MaxDataLen - 1
                    // data bytes, and a chunk that reaches the block end sets done so that the
                    // next block gets selected.
                    if((BlockSize - readAddr) > (MaxDataLen-1))
                        len = (byte)(MaxDataLen-1);
                    else {
                        len = (byte)(BlockSize - readAddr);
                        done = true;
                    }

                    // Trimming at the end of the range also ends the inner loop, and the outer
                    // condition then fails because startAddr reaches end_address.
                    if((startAddr + len) > end_address)
                    {
                        len = (byte)(end_address - startAddr);
                        done = true;
                    }

                    // The first failed command returns false and leaves buffer partly filled.
                    if (!CmdTempBufSequentialRead(readAddr, len)) return false;
                    for (int i=0; i<len; i++) buffer[index+i]=ReadData[i];

                    readAddr += len;
                    index += len;
                    startAddr += len;
                }
                Common.DisplayResultSameLine(".");
            }

            Common.DisplayResultNextLine("Read Completed.");

            return true;
        }
        /// <summary>
        /// Sends length bytes from buffer at index to flash at startAddr, block by block. Each
        /// block is selected, the temporary buffer write offset is set, chunks of at most
        /// MaxDataLen - 2 bytes are streamed into the temporary buffer, and a Write flash operation
        /// then commits the block. Trimming at the block end and range end follows Read. It returns
        /// false if the device's write position differs from the expected one or if the commit
        /// fails.
        /// </summary>
        public bool Write(long startAddr, long length, byte[] buffer, long index)
        {
            byte blockId;
            byte writeAddr;
            byte len;

            ushort end_address = (ushort)(startAddr + length);
            Common.DisplayResultNextLine("Write");
            while (startAddr < end_address)
            {
                blockId = (byte)(startAddr / BlockSize);    
                CmdFlashBlockOperation(blockId, FlashOperation.Read);    //Select the block
                writeAddr = (byte)(startAddr%BlockSize);
                // The sequential writes that follow start at this offset of the temporary buffer,
                // and the device's answer lands in WriteAddress.
                CmdSetTempBufWriteAddr(writeAddr);

                bool done = false;
                while(done==false)
                {
                    // Command and length take message bytes 0 and 1, leaving MaxDataLen - 2 bytes
                    // for data, which is 6 when MaxDataLen is 8.
                    if((BlockSize - writeAddr) > (MaxDataLen - 2))
                        len = (byte)(MaxDataLen-2);
                    else {
                        len = (byte)(BlockSize - writeAddr);
                        done = true;
                    }

                    if((startAddr + len) > end_address)
                    {
                        len = (byte)(end_address - startAddr);
                        done = true;
                    }

                    CmdTempBufSequentialWrite(len, buffer, index);   //Send it to Temp Buffer
                    writeAddr += len;

                    // Starting from offset 0, a 6-byte chunk must be answered with position 6; a
                    // mismatch stops the write before the block is committed.
                    if (WriteAddress != writeAddr) return false;
                    index += len;
                    startAddr += len;
                }
                    // One commit per block, after all of its chunks are in the temporary buffer;
                    // Execute waits 10 ms before it polls the reply.
                    if (!CmdFlashBlockOperation(blockId, FlashOperation.Write)) return false;   //Write data from Temp Buffer to Flash
                    Common.DisplayResultSameLine(".");
            }

            Common.DisplayResultNextLine("Write Completed.");

            return true;
        }

        /// <summary>
        /// Reply bytes 1 and 2 form PartNumber low byte first, so 0x34 then 0x12 gives 0x1234; byte
        /// 3 is Version and byte 4 is Revision.
        /// </summary>
        public bool CmdGetDeviceInfo()
        {
            MessageBuffer[0] = CMD_GET_DEVICE_INFO;

            bool success = Execute();
            if (success) {
                Version = ResponseBuffer[3];
                Revision = ResponseBuffer[4];
                PartNumber = (ushort)(ResponseBuffer[2]*256+ResponseBuffer[1]);
            }
            return success;
        }
        /// <summary>
        /// Every flash block operation sends the same fixed bytes 1 and 2, the block in byte 3,
        /// zero in byte 4 and the operation in byte 5. GetInfo always sends block 0 and, on a
        /// reply, sets the block geometry fields.
        /// </summary>
        public bool CmdFlashBlockOperation(byte blockID, FlashOperation operation)
        {
            MessageBuffer[0] = CMD_FLASH_BLOCK_OPERATION;
            MessageBuffer[1] = 0x53;
            MessageBuffer[2] = 0x6B;
            if(operation == FlashOperation.GetInfo)
                MessageBuffer[3] = 0x00;
            else
                MessageBuffer[3] = blockID;
            MessageBuffer[4] =0x00;
            MessageBuffer[5] = (byte)operation;

            bool success = Execute();

            if(success && operation == FlashOperation.GetInfo) {
                // A reply byte 1 of 4 makes BlockSize 32.
                BlockSize = ResponseBuffer[1]*BLOCK_SIZE_UNIT;

                // Bytes 2 and 3, low byte first, give the data start block unless they are 0x6B
                // and 0x00; 0x10 and 0x00 with BlockSize 32 set DataStartAddress to 512. In the
                // 0x6B and 0x00 case DataStartAddress and DataSize are left as they were.
                if(ResponseBuffer[2]!=0x6B || ResponseBuffer[3]!=0x00) {
                    DataStartAddress = (ResponseBuffer[3]*256+ResponseBuffer[2])*BlockSize;
                    // Byte 4 counts data blocks, and zero means DefaultDataSize.
                    if (ResponseBuffer[4]!=0x00)
                        DataSize = ResponseBuffer[4]*BlockSize;
                    else
                        DataSize = DefaultDataSize;
                }
            }
            return success;
        }
        public bool CmdSetTempBufWriteAddr(byte writeAddress)
        {
            MessageBuffer[0] = CMD_SET_GET_TEMPBUF_WRITE_ADDRESS;
            MessageBuffer[1] = writeAddress;
            MessageBuffer[2] = 0x00;

            bool success = Execute();
            if(success) {
                WriteAddress = ResponseBuffer[1];    //Should be the same as writeAddress
            }

            return success;
        }
        /// <summary>
        /// Data starts at message byte 2, so length may be at most 6 within the eight-byte buffer;
        /// reply byte 1 is stored as WriteAddress for Write to check.
        /// </summary>
        public bool CmdTempBufSequentialWrite(byte length, byte[] buffer, long index)
        {
            MessageBuffer[0] = CMD_TEMPBUF_SEQUENTIAL_WRITE;
            MessageBuffer[1] = length;
            for(int i=0;i<length;i++) {
                MessageBuffer[2+i] = buffer[index+i];
            }

            bool success = Execute();
            if (success) {
                WriteAddress = ResponseBuffer[1];    
            }
            return success;
        }
        /// <summary>
        /// Asks for length bytes at offset readAddress of the temporary buffer; they arrive from
        /// reply byte 1 onward, so length may be at most 7, and ReadData beyond length keeps older
        /// bytes.
        /// </summary>
        public bool CmdTempBufSequentialRead(byte readAddress, byte length)
        {
            MessageBuffer[0] = CMD_TEMPBUF_SEQUENTIAL_READ;
            MessageBuffer[1] = length;
            MessageBuffer[2] = readAddress;

            bool success = Execute();
            if (success) {
                for(int i=0; i<length; i++)    ReadData[i] = ResponseBuffer[1+i];
            }

            return success;
        }
        /// <summary>
        /// Sends MessageBuffer as one feature report and polls until a reply's byte 0 falls below
        /// CMD_MIN or MAX_RESPONSE_TIME passes; true means such a reply arrived, whatever error
        /// byte it carries in ErrorCode. No feature report support, a failed send and a timeout
        /// each close communications and return false, and an exception is shown through
        /// Common.HandleException and returns false.
        /// </summary>
        public bool Execute()
        {
            byte[] OutputReportBuffer = null;
            byte[] InputReportBuffer = null;
            bool success = false;
            // A byte counter suffices because FindTheHid only accepts feature lengths up to 72.
            byte i;

            try{
                ErrorCode = ERR_OK;
          //-----------------------------------------------------
          //Send Report
                if(MyHid.Capabilities.FeatureReportByteLength <= 0) {
                    // The device cannot be used without feature reports, so the handle is closed.
                    CloseCommunications();
                    ErrorCode = ERR_NO_FEATURE_SUPPORT;
                    return false;
                }

                // Sized to the device's feature report length, which may exceed the eight message
                // bytes, and the unused tail stays zero.
                OutputReportBuffer = new Byte[MyHid.Capabilities.FeatureReportByteLength];
                InputReportBuffer = new Byte[MyHid.Capabilities.FeatureReportByteLength];

                for (i = 0; i < OutputReportBuffer.Length; i++)  {
                     OutputReportBuffer[i] = 0;
                     InputReportBuffer[i] = 0;
                }

                // First byte is report ID
                OutputReportBuffer[0] = ReportID;

                // Next bytes are the report data
                for (i = 1; i < Math.Min(OutputReportBuffer.Length, (MessageBuffer.Length+1)); i++)
                    OutputReportBuffer[i] = MessageBuffer[i-1];

                // A failed send counts as ERR_TIMEOUT and closes the session.
                success = MyHid.SendFeatureReport(hidHandle, OutputReportBuffer);
                if(success==false) {
                    CloseCommunications();
                    ErrorCode = ERR_TIMEOUT;
                    return false;
                }

                // After a flash commit the thread spins for 10 ms before polling.
                if(MessageBuffer[0]==CMD_FLASH_BLOCK_OPERATION && MessageBuffer[5]==(byte)FlashOperation.Write) {
                    DateTime startingTime = DateTime.Now;
                    while ((DateTime.Now - startingTime).TotalMilliseconds < 10);   //Wait 10 msec
                }

                // first byte of a console message is CMD
                DateTime startTime = DateTime.Now;
                // Starting at CMD_MIN forces at least one poll.
                ResponseBuffer[0] = CMD_MIN;
                // A failed GetFeatureReport simply polls again; only a finished reply or the time
                // limit ends the loop.
                while (ResponseBuffer[0] >= CMD_MIN && (DateTime.Now - startTime).TotalMilliseconds < MAX_RESPONSE_TIME) {
                    InputReportBuffer[0] = ReportID; // always must set this first
                    success = MyHid.GetFeatureReport(hidHandle, ref InputReportBuffer);
                    if(success == true) {
                        // Keeps at most eight bytes after the report ID.
                        for (i = 1; i < Math.Min(InputReportBuffer.Length, (ResponseBuffer.Length+1)); i++) {
                            ResponseBuffer[i-1] = InputReportBuffer[i];
                        }
                        ErrorCode = ResponseBuffer[1];
                    }
                }

                // Reaching here with byte 0 still at CMD_MIN or above means the limit expired.
                if(ResponseBuffer[0] >= CMD_MIN) {
                    CloseCommunications();
                    ErrorCode = ERR_TIMEOUT;
                    return false;
                }

                return true;
            }
            catch (Exception ex) {
                Common.HandleException("Commander:" + MethodBase.GetCurrentMethod(),  ex);
                return false;
            }
        }
        /// <summary>
        /// Looks up every HID path for the system HID GUID and opens them in turn until one has
        /// readable attributes, a feature report length in range, and answers both CmdGetDeviceInfo
        /// and the GetInfo flash operation. That handle stays open and the path is saved, while
        /// each rejected handle is closed. The outcome is shown in the results list, and exceptions
        /// are shown and rethrown.
        /// </summary>
        public bool FindTheHid(Device[] DeviceList)
        {
            // Capacity of the path array; every slot is visited and null slots are skipped.
            const int NumberOfHIDsToControl = 128;
            bool deviceFound = false;
            string[]  devicePathName = new string[NumberOfHIDsToControl];
            string EventMessage = "";
            int MemberIndex = 0;
            bool success = false;

            try{
                myDeviceDetected = false;
                // Any open connection is closed before probing starts.
                CloseCommunications();

                HidGuid = System.Guid.Empty;
                Hid.HidD_GetHidGuid(ref HidGuid);
                EventMessage = "GetHidGuid";
                Debug.WriteLine(MyDebugging.ResultOfAPICall(EventMessage));
                Debug.WriteLine("  GUID for system HIDs: " + HidGuid.ToString());

                success = MyDeviceManagement.FindDeviceFromGuid(HidGuid, ref devicePathName);

                if (success) {
                    MemberIndex = 0;
                    do {
                        if (devicePathName[MemberIndex] != null) {
                            String lpFileName = devicePathName[MemberIndex];
                            // If "\kbd" appears after the first character, the path is cut there
                            // for opening, while myDevicePathName keeps the uncut path.
                            int i = devicePathName[MemberIndex].IndexOf ("\\kbd");  
                            if(i>0) {
                                lpFileName = devicePathName[MemberIndex].Substring(0,i);
                            }
                            // The returned device path can be passed to CreateFile.  
                            hidHandle = FileIO.CreateFile(lpFileName, 0,FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE ,
                                                            IntPtr.Zero, FileIO.OPEN_EXISTING, 0, 0);
                            EventMessage = "CreateFile";
                            Debug.WriteLine(MyDebugging.ResultOfAPICall(EventMessage));
                            Debug.WriteLine("  Returned handle: " + hidHandle.ToString());

                            // An invalid handle just moves the loop to the next path.
                            if (!hidHandle.IsInvalid) {
                                // HidD_GetAttributes needs Size filled in beforehand.
                                MyHid.DeviceAttributes.Size = Marshal.SizeOf(MyHid.DeviceAttributes);
                                deviceFound = Hid.HidD_GetAttributes(hidHandle, ref MyHid.DeviceAttributes);
                                if (deviceFound) {
                                    Debug.WriteLine("  HIDD_ATTRIBUTES structure filled without error.");
                                    Debug.WriteLine("  Structure size: " + MyHid.DeviceAttributes.Size);
                                    Debug.WriteLine("  Vendor ID: " + Convert.ToString(MyHid.DeviceAttributes.VendorID, 16));
                                    Debug.WriteLine("  Product ID: " + Convert.ToString(MyHid.DeviceAttributes.ProductID, 16));
                                    Debug.WriteLine("  Version Number: " + Convert.ToString(MyHid.DeviceAttributes.VersionNumber, 16));

                                    MyHid.Capabilities = MyHid.GetDeviceCapabilities(hidHandle);
                                    // The range is 7 to 8 - 1 + 1 + 4 * 16 = 72 bytes. MaxDataLen
                                    // leaves out the report ID byte and stays within the 8-byte
                                    // message buffers.
                                    if (MyHid.Capabilities.FeatureReportByteLength >= (MAX_PACKET_LENGTH-1)
                                        && MyHid.Capabilities.FeatureReportByteLength <= (MAX_PACKET_LENGTH-1+1+4*16)) {
                                        // A 9-byte feature report makes MaxDataLen 8, while a
                                        // 7-byte one makes it 6, giving Write 4-byte and Read
                                        // 5-byte chunks.
                                        MaxDataLen = Math.Min(MyHid.Capabilities.FeatureReportByteLength - 1, MAX_PACKET_LENGTH);
                                        myDevicePathName = devicePathName[MemberIndex];
                                        // The probes run through Execute, which closes the handle
                                        // if the device stays silent.
                                        deviceFound = CmdGetDeviceInfo();
                                        if (deviceFound) {
                                            deviceFound = CmdFlashBlockOperation(0, FlashOperation.GetInfo);
                                            if (deviceFound) {
                                                myDeviceDetected = true;
                                                Debug.WriteLine("  My device detected");
                                            }
                                        }
                                    }
                                    // Reached both when the feature length is out of range and
                                    // when a probe fails.
                                    if (!myDeviceDetected) {
                                        hidHandle.Close();
                                    }
                                }
                                else {
                                    Debug.WriteLine("  Error in filling HIDD_ATTRIBUTES structure.");
                                    myDeviceDetected = false;
                                    hidHandle.Close();
                                }
                            }
                        }
                        // Stops at the first detected device or after the 128th slot.
                        MemberIndex = MemberIndex + 1;
                    } while (!((myDeviceDetected || (MemberIndex == devicePathName.Length))));
                }
                if (myDeviceDetected) {
                    Common.DisplayResultNextLine("Device is found. " + DeviceInfoToString());
                }
                else {
                    Common.DisplayResultNextLine("Device is not found.");
                }

                return myDeviceDetected;
            }
            catch (Exception ex) {
                Common.HandleException("Commander:" + MethodBase.GetCurrentMethod(), ex);
                // The exception is passed on to the caller after it is shown.
                throw;
            }
        }
        /// <summary>
        /// Closes a still-valid device handle and clears myDeviceDetected; because Execute calls it
        /// on errors, FindTheHid is needed again after any failed command.
        /// </summary>
        public void CloseCommunications()
        {
            if (fileStreamDeviceData != null) {
                fileStreamDeviceData.Close();
            }
            if (hidHandle != null && !hidHandle.IsInvalid) {
                hidHandle.Close();
            }
            myDeviceDetected = false;
        }
        /// <summary>
        /// Returns false and does nothing unless a device is detected. An existing registration in
        /// the passed handle is stopped, and the new one is returned through that parameter, which
        /// hides the field of the same name.
        /// </summary>
        public bool RegisterForDeviceNotifications(IntPtr formHandle, ref IntPtr deviceNotificationHandle)
        {
            bool success = false;
            if (myDeviceDetected) {
                if(deviceNotificationHandle != IntPtr.Zero)
                        MyDeviceManagement.StopReceivingDeviceNotifications(deviceNotificationHandle);
                success = MyDeviceManagement.RegisterForDeviceNotifications(myDevicePathName, formHandle, HidGuid, ref deviceNotificationHandle);
            }
            return success;
        }
        /// <summary>
        /// Shows PartNumber in hex, Version divided by 100 in fixed-point form (123 becomes 1.23),
        /// and Revision in decimal.
        /// </summary>
        public string DeviceInfoToString() {
            return "PartNo = "+PartNumber.ToString("X")+", Version = "+((float)Version/100).ToString("F")+" Revision = "+Revision.ToString("D");
        }
    }
}
