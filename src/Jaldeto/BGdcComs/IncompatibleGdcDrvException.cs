using System;

namespace Jaldeto.BGdcComs
{
    /// <summary>
    /// Thrown by OpenGdcDrv when the driver library or one of its exports cannot be found.
    /// </summary>
    [Serializable]
    public class IncompatibleGdcDrvException : Exception
    {
        public IncompatibleGdcDrvException() : base()
        {}
    }
}
