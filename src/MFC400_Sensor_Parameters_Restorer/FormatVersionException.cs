using System;

namespace MFC400_Sensor_Parameters_Restorer
{
    /// <summary>
    /// Exception thrown when trying to restore a file with a different format version than the application
    /// </summary>
    [Serializable]
    public class FormatVersionException : System.Exception
    {
        /// <summary>
        /// Carries no message or data; the type alone tells callers the backup file format version
        /// differs.
        /// </summary>
        public FormatVersionException() : base()
        {}
    }
}
