/*
 * Public copy of one scanned adapter's port, USB number and interface.
 */
namespace Jaldeto.BGdcComs
{
    public struct AdapterInfoStruct
    {
        public int hexPort;
        public int usbNo;
        public AdapterInterface type;
    }
}
