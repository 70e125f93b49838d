using System;

namespace Jaldeto.BGdcComs
{
    /// <summary>
    /// Result of one adapter selection, raised by SelectAdapterCompleted.
    /// </summary>
    public class SelectAdapterCompletedEventArgs : EventArgs
    {
        private SelectAdapterResult result;

        public SelectAdapterResult Result
        {
            get { return result; }
        }

        public SelectAdapterCompletedEventArgs(SelectAdapterResult result)
        {
            this.result = result;
        }
    }
}
