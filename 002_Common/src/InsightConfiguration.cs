/*
 * Keeps two settings, the DiskSense IP address and the chosen connection type, and stores them as
 * a small XML file next to the executing assembly. The constructor fills in defaults and fixes the
 * file path. ReadXml then replaces the defaults with the file's values, first writing the defaults
 * out when no file exists, and SaveXml writes the current values back. Most read and write
 * failures are logged or swallowed rather than passed to the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Logger;

namespace Common
{

    /// <summary>
    /// Class for serializing settings xml file to xml
    /// </summary>
    public class InsightConfiguration
    {
        public InsightConfiguration()
        {
            __DiskSenseIp = DEFAULT_SERVER_IP;
            __LastDiskSenseChoice = DiskSenseChoice.USB;

            string exeFile = Assembly.GetExecutingAssembly().CodeBase;
            exeFile = new Uri(exeFile).LocalPath;
            __FilePath = System.IO.Path.GetDirectoryName(exeFile) + @"\" + CONFIG_FILE_NAME;
        }

        #region DiskSenseChoice enum

        /// <summary>
        /// "Insight.cfg" - requested drive connection type.
        /// Can have "USB" and "Ethernet" values.
        /// </summary>
        public enum DiskSenseChoice
        {
            /// <summary>
            /// Stored in the file by its integer value, USB as 0 and Ethernet as 1, so reordering
            /// these members changes what existing files mean.
            /// </summary>
            USB,

            Ethernet
        }

        #endregion

        #region members

        #region const

        const string ROOT_NODE_NAME = "Configuration";
        const string DISKSENSE_IP_NODE_NAME = "DiskSenseIp";
        const string DISKSENSE_CHOICE_NODE_NAME = "LastDiskSenseChoice";

        internal const string CONFIG_FILE_NAME = @"Insight.cfg";

        public const string DEFAULT_SERVER_IP = "192.168.0.177";

        #endregion const

        #region private fields

        private readonly string __FilePath;

        private string __DiskSenseIp;

        private DiskSenseChoice __LastDiskSenseChoice;

        #endregion private fields

        #endregion members

        #region public properties

        /// <summary>
        /// IP address of the DiskSense drive used as target device
        /// </summary>
        public string DiskSenseIp {
            get {
                return __DiskSenseIp;
            }
            set {
                // Null is stored as an empty string, so the getter and SaveXml, which puts this
                // value into an element's text, never see null.
                if(value == null)
                {
                    __DiskSenseIp = "";
                    return;
                }
                __DiskSenseIp = value;
            }
        }///DiskSenseIp

        /// <summary>
        /// The user's favorite DiskSense connection method
        /// </summary>
        public DiskSenseChoice LastDiskSenseChoice {
            get {
                return __LastDiskSenseChoice;
            }
            set {
                __LastDiskSenseChoice = value;
            }
        }

        #endregion

        #region members functions

        /// <summary>
        /// Saves changes in this instance to default file
        /// </summary>
        public void SaveXml()
        {
            try
            {
                // FileMode.Create truncates an existing file, so each save replaces the whole file
                // rather than merging with it.
                using (FileStream fs = new FileStream(__FilePath, FileMode.Create, FileAccess.Write))
                {
                    StreamWriter sw = new StreamWriter(fs);
                    try
                    {
                        // A missing directory while writing is silently ignored and any other
                        // write error is logged, so SaveXml reports nothing to its caller in those
                        // cases.
                        XmlDocument doc = new XmlDocument();

                        XmlNode rootNode = doc.CreateElement(ROOT_NODE_NAME);
                        doc.AppendChild(rootNode);

                        XmlNode child = doc.CreateElement(DISKSENSE_IP_NODE_NAME);
                        child.InnerText = DiskSenseIp;
                        rootNode.AppendChild(child);
                        
                        child = doc.CreateElement(DISKSENSE_CHOICE_NODE_NAME);
                        // Written as the enum's integer, which ReadXml parses back with int.Parse.
                        child.InnerText = ((int)__LastDiskSenseChoice).ToString();
                        rootNode.AppendChild(child);

                        doc.Save(sw);
                        sw.Flush();
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                    catch (Exception exc)
                    {
                        Log.Write(exc.Message + Environment.NewLine + exc.StackTrace);
                    }
                    finally
                    {
                        // Closing the writer also closes the underlying FileStream that the using
                        // block disposes.
                        sw.Close();
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Reads configuration file XML into this instance.
        /// </summary>
        public void ReadXml()
        {
            // When the file is missing, the current values, normally the constructor defaults, are
            // written first so that Load below finds a file.
            if (!File.Exists(__FilePath))
            {
                SaveXml();
            }
            // If the file can't be opened or isn't well-formed XML, the exception is swallowed and
            // the fields keep the values they already had.
            try
            {
                XmlDocument document = new XmlDocument();
                // A null resolver stops Load from fetching external DTDs or entities that the file
                // refers to.
                document.XmlResolver = null;
                document.Load(__FilePath);

                if (document.DocumentElement != null)
                {
                    XmlNodeList nodes = document.DocumentElement.ChildNodes;
                    //"DiskSenseIp" and "LastDiskSenseChoice" nodes
                    foreach (XmlNode node in nodes)
                    {
                        // Each element has its own try, so one bad value is logged while the
                        // others are still applied. For example, LastDiskSenseChoice "abc" makes
                        // int.Parse throw, the previous choice stays, and the IP is still read.
                        try
                        {
                            // Elements with other names are ignored, and if a name appears twice
                            // the later element wins.
                            if (node.Name == DISKSENSE_IP_NODE_NAME)
                            {
                                DiskSenseIp = node.InnerText;
                            }
                            else if (node.Name == DISKSENSE_CHOICE_NODE_NAME)
                            {
                                // The text is parsed as the enum's integer, so "1" gives Ethernet.
                                __LastDiskSenseChoice = (DiskSenseChoice)(int.Parse(node.InnerText));
                            }
                        }
                        catch (Exception exc)
                        {
                            Log.Write(exc.Message + Environment.NewLine + exc.StackTrace);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //do nothing
            }
        }

        #endregion
    }
}
