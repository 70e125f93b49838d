using System;

namespace MFC400_Sensor_Parameters_Restorer
{
    /// <summary>
    /// ArrayFormatter is used to convert a byte array into a string
    /// </summary>
    public class ArrayFormatter : IFormatProvider, ICustomFormatter
    {
        /// <summary>
        /// Hands itself out only when asked for an ICustomFormatter, so String.Format routes
        /// byte-array arguments to Format below.
        /// </summary>
        public Object GetFormat(Type formatType)
        {
            if (formatType == typeof(ICustomFormatter))
            {
                return this;
            } 
            else 
                return null;
        }

        public string Format(string format, Object arg, IFormatProvider formatProvider)
        {
            // Refuses to format unless this instance is the provider, so other providers fall back
            // to default formatting.
            if (!this.Equals(formatProvider)) 
                return null;
            string arrayText = String.Empty;
            byte[] byteArray = arg as byte[];
            // Other arguments fall back to default formatting as well.
            if (byteArray == null)
                return null;
            int i = 0;
            // Each byte is followed by a space, so the text keeps a trailing blank; e.g. {0x0A,
            // 0xFF} with "X2" gives "0A FF ". An empty array gives an empty text.
            while (i != byteArray.Length)
            {
	            arrayText += byteArray[i].ToString(format);
	            arrayText += ' ';
                i++;
            }
            return arrayText;
        }
    }
}
