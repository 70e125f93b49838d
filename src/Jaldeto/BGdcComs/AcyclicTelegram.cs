namespace Jaldeto.BGdcComs
{
    /// <summary>
    /// One acyclic telegram: the request to send, or the response that ReadAcyclicResponse fills in.
    /// </summary>
    public class AcyclicTelegram
    {
        private byte controlByte;
        private ushort objectNumber;
        private byte subNumber;
        private byte[] data;

        public byte ControlByte
        {
            get { return controlByte; }
            set { controlByte = value; }
        }

        public ushort ObjectNumber
        {
            get { return objectNumber; }
            set { objectNumber = value; }
        }

        public byte SubNumber
        {
            get { return subNumber; }
            set { subNumber = value; }
        }

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }
    }
}
