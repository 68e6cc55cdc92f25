/*
 * Two structs with identical fields, each holding a USB vendor and product ID plus a default block
 * size, data start address and data size.
 */
namespace GenericHid
{
    internal struct CMLDevice
    {
        public ushort VendorID;
        public ushort ProductID;
        public long DefaultBlockSize;
        public long DefaultDataStartAddress;
        public long DefaultDataSize;
    }

    internal struct Device
    {
        public ushort VendorID;
        public ushort ProductID;
        public long DefaultBlockSize;
        public long DefaultDataStartAddress;
        public long DefaultDataSize;
    }
}
