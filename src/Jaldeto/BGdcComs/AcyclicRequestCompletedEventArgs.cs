/*
 * Carries the outcome of one acyclic request to AcyclicRequestCompleted subscribers: the result
 * code, and whether it came after a delay announced by an earlier response. Both values are fixed
 * at construction.
 */
using System;

namespace Jaldeto.BGdcComs
{
    public class AcyclicRequestCompletedEventArgs : EventArgs
    {
        private AcyclicRequestResult result;
        private bool isDelayedResponse;

        public AcyclicRequestResult Result
        {
            get { return result; }
        }

        public bool IsDelayedResponse
        {
            get { return isDelayedResponse; }
        }

        public AcyclicRequestCompletedEventArgs(AcyclicRequestResult result, bool isDelayedResponse)
        {
            this.result = result;
            this.isDelayedResponse = isDelayedResponse;
        }
    }
}
