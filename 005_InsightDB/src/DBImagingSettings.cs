using System;


namespace InsightDB
{
    /// <summary>
    /// Holds one adapter and one settings table for the whole process, both created on first use.
    /// </summary>
    public static class DBImagingSettings
    {
        private static InsightDB.InsightDBDataSetTableAdapters.ImagingSettingsTableAdapter adp_imagingSettings;
        private static InsightDBDataSet.ImagingSettingsDataTable imagingSettingsTable;

        public static InsightDBDataSet.ImagingSettingsDataTable GetImagingSettings()
        {
            if (adp_imagingSettings == null)
            {
                adp_imagingSettings = new InsightDB.InsightDBDataSetTableAdapters.ImagingSettingsTableAdapter();
            }
            if (imagingSettingsTable == null)
            {
                imagingSettingsTable = new InsightDBDataSet.ImagingSettingsDataTable();
            }

            // Every call refills and returns the same cached table instance, so all callers share
            // one table and see each reload.
            adp_imagingSettings.Fill(imagingSettingsTable);

            return imagingSettingsTable;
        }

        public static void UpdateImagingSettingsRow(InsightDBDataSet.ImagingSettingsRow row)
        {
            // The adapter is created only in GetImagingSettings, so that method must have run
            // before this one, or this call throws NullReferenceException.
            adp_imagingSettings.Update(row);
        }
    }

    /// <summary>
    /// Summary of results, destination of each imaging run.
    /// </summary>
    public class ImagingResult
    {
        /// <summary>
        /// Media imaged to a disk or file?
        /// </summary>
        public DestinationType DestinationType;

        /// <summary>
        /// Name of file, or device ID of disk, device.  "" if undefined.
        /// </summary>
        public string Destination = "";

        /// <summary>
        /// Absolute LBA address of the first block requested for imaging.
        /// </summary>
        public long RequestedFirstLBA;

        /// <summary>
        /// Absolute LBA address of the last block requested for imaging.
        /// </summary>
        public long RequestedLastLBA;

        /// <summary>
        /// Was a media map used to restrict what was imaged?
        /// </summary>
        public bool WasMediaMapUsed;

        /// <summary>
        /// File path of the media map XML that was applied, if WasMediaMapUsed is true 
        /// </summary>
        public string MediaMapXmlFile = "";

        /// <summary>
        /// Was anything actually written to the destination?
        /// </summary>
        public bool WasAnythingWritten;

        /// <summary>
        /// Absolute LBA address of the first block actually written to the destination.  
        /// -1 until the first block is written.
        /// </summary>
        public long WrittenFirstLBA = -1;

        /// <summary>
        /// Absolute LBA address of the last block actually written to the destination.  
        /// -1 until a block is written.
        /// </summary>
        public long WrittenLastLBA = -1;
        
        /// <summary>
        /// What was the final result, friendly text
        /// </summary>
        public string Result = "";

        /// <summary>
        /// Did the image checksum calculation complete successfully?
        /// </summary>
        public bool WasChecksumCalculated;

        public string ChecksumType = "";

        public string ChecksumValue = "";

        public System.DateTime FinishTime;
        public System.DateTime StartTime;


        /// <summary>
        /// Null until a caller assigns the report row for this run.
        /// </summary>
        public InsightDBDataSet.ImageReportsRow ImageReportDBRow;


        /// <summary>
        /// Both times start at construction, so a run whose times are never updated shows a
        /// duration of about zero.
        /// </summary>
        public ImagingResult() { 
            this.FinishTime = System.DateTime.Now;
            this.StartTime = System.DateTime.Now;
        }

    }

    public enum DestinationType
    {
        /// <summary>
        /// Zero is the default for the DestinationType field, so a new ImagingResult starts with no
        /// destination selected.
        /// </summary>
        NotSelected = 0,
        File = 1,
        Disk = 2,
    }

    public enum InstanceState
    {
        OK,
        NotInstalled,
        NotStarted,
        Unknown
    }

    public enum VersionCheck
    {
        Failed,
        Equal,
        DatabaseIsMoreNew,
        DatabaseIsOlder,
        DatabaseNotFound
    }

}
