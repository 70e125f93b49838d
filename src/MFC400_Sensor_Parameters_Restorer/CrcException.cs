using System;

namespace MFC400_Sensor_Parameters_Restorer
{
	/// <summary>
	/// Exception thrown when the CRC of the parameters to be restored does not correspond with the CRC in the backup file
	/// </summary>
    [Serializable]
	public class CrcException : System.Exception
	{
        /// <summary>
        /// Carries no message or data; the type alone tells callers the checksum comparison failed.
        /// </summary>
        public CrcException() : base()
        {}
	}
}
