using System;

namespace ATADevices
{
    /// <summary>
    /// The ATA status and error register bits of a device, as the DiskSense unit reports them.
    /// </summary>
    public class ATAStatus
    {
        public bool busy;
        public bool erabrt;
        public bool eramnf;
        public bool erbbk;
        public bool eridnf;
        public bool error;
        public bool ert0nf;
        public bool erunc;
        public bool corr;
        public bool dreq;
        public bool drsc;
        public bool wrflt;
        public bool ready;
        public bool index;
    }
}
