/*
 * Holds the outcome of one restore run. There are three flags for whether each stage ran (object
 * download, factory defaults, backplane defaults) and two flags for whether the defaults were set
 * successfully. The transferred telegrams are split into a list of those copied and a list of
 * those that failed. A new instance starts with every flag false and both lists empty, so a stage
 * that never ran reads the same as one that did not succeed, and only the Completed flags tell
 * them apart.
 */
using System.Collections.Generic;

namespace MFC400_Sensor_Parameters_Restorer
{
    /// <summary>
    /// Class containing the result of a backup/ restore procedure.
    /// Also contains the list of parameters that were updated successfully, and the list of parameters that were not updated
    /// </summary>
    public class DownloadResult
    {
        private bool factoryDefaultsSetOK;
        private bool backplaneDefaultsSetOK;
        /// <summary>
        /// This says that a stage ran, not that it succeeded. For the object download, the failed
        /// list shows which telegrams did not copy.
        /// </summary>
        private bool downloadObjectsCompleted;
		private bool setFactoryDefaultsCompleted;
        private bool setBackplaneDefaultsCompleted;
        /// <summary>
        /// The setters replace the whole list, so callers holding the old reference keep the old
        /// contents.
        /// </summary>
        private List<Jaldeto.BGdcComs.AcyclicTelegram> objectsCopiedOK;
        private List<Jaldeto.BGdcComs.AcyclicTelegram> objectsCopiedFailed;

        public List<Jaldeto.BGdcComs.AcyclicTelegram> ObjectsCopiedOK
        {
            get { return objectsCopiedOK; }
            set { objectsCopiedOK = value; }
        }
        public List<Jaldeto.BGdcComs.AcyclicTelegram> ObjectsCopiedFailed
        {
            get { return objectsCopiedFailed; }
            set { objectsCopiedFailed = value; }
        }
        public bool FactoryDefaultsSetOK
        {
            get { return factoryDefaultsSetOK; }
            set { factoryDefaultsSetOK = value; }
        }
        public bool BackplaneDefaultsSetOK
        {
            get { return backplaneDefaultsSetOK; }
            set { backplaneDefaultsSetOK = value; }
        }
        public bool DownloadObjectsCompleted
        {
            get { return downloadObjectsCompleted; }
            set { downloadObjectsCompleted = value; }
        }
        public bool SetFactoryDefaultsCompleted
        {
            get { return setFactoryDefaultsCompleted; }
            set { setFactoryDefaultsCompleted = value; }
        }
        public bool SetBackplaneDefaultsCompleted
        {
            get { return setBackplaneDefaultsCompleted; }
            set { setBackplaneDefaultsCompleted = value; }
        }

        public DownloadResult()
        {
            factoryDefaultsSetOK = false;
            backplaneDefaultsSetOK = false;
            downloadObjectsCompleted = false;
            setFactoryDefaultsCompleted = false;
            setBackplaneDefaultsCompleted = false;
            // Lists are created here so that callers can add to them without a null check.
            objectsCopiedOK = new List<Jaldeto.BGdcComs.AcyclicTelegram>();
            objectsCopiedFailed = new List<Jaldeto.BGdcComs.AcyclicTelegram>();
        }
    }
}
