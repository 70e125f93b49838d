using System;
using Jaldeto.BasicGDC;

namespace Jaldeto.BGdcComs
{
    /// <summary>
    /// The bus telegrams handed over by the driver's monitor once the threshold was reached.
    /// </summary>
    public class TelegramsReceivedEventArgs : EventArgs
    {
        private GdcTelegram[] telegrams;

        public GdcTelegram[] Telegrams
        {
            get { return telegrams; }
        }

        public TelegramsReceivedEventArgs(GdcTelegram[] telegrams)
        {
            this.telegrams = telegrams;
        }
    }
}
