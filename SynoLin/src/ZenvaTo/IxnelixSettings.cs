using System;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace ZenvaTo
{
    /// <summary>
    /// Reader settings read from an XML file; every field keeps its initializer value until a
    /// matching element is loaded, so a missing element leaves its default in place.
    /// </summary>
    class IxnelixSettings
    {
        public int Region;
        /// <summary>
        /// Only the file name: LoadSetting joins it to the directory it is given.
        /// </summary>
        private string sFile = "settings.xml";
        public int Frequency;
        public int WriteAttemptsCount;
        public int LinkFreq = 1;
        public int RxDecoding = 2;
        public int ReadTxLevelDb = 18;
        public int WriteTxLevelDb = 27;
        public int Q;
        public int Rounds;
        public int Session = 1;
        public int Target = 2;
        public int TagInListSec = 4;
        /// <summary>
        /// Already in milliseconds, unlike the index stored in the XML; 500 is what index 1
        /// converts to.
        /// </summary>
        public int Time = 500;
        public int OpenReaderTimeOut = 1000;
        public int TxModulation;
        public bool NeedBeeper;
        public bool NeedLed;
        public int Sensitivity;
        public bool ReadTagsWithSign;
        public bool LogEnabled;

        /// <summary>
        /// Returns true only when the file opens, parses and every handled element is read without
        /// an exception. Fields assigned before a failing element keep their new values; later ones
        /// keep their previous values.
        /// </summary>
        public bool LoadSetting(string pathToSettingsFile)
        {
            bool result = false;
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(Path.Combine(pathToSettingsFile, sFile));
                // Elements are matched by name only; unknown names fall through the switch and are
                // ignored, and a repeated element overwrites the earlier value.
                foreach (XmlNode childnode in xDoc.DocumentElement.ChildNodes)
                {
                    switch (childnode.Name)
                    {
                        case "Region":
                            Region = Int32.Parse(childnode.InnerText);
                            continue;
                        case "Frequency":
                            // Frequency has its own try, so bad text here does not end the load:
                            // non-numeric text or a value outside 1..15 becomes 15, e.g. 0 → 15, 7
                            // stays 7.
                            try
                            {
                                Frequency = Int32.Parse(childnode.InnerText);
                                if (Frequency > 15 || Frequency < 1)
                                {
                                    Frequency = 15;
                                }
                            }
                            catch
                            {
                                // Reached when Int32.Parse throws on non-numeric or overflowing
                                // text.
                                Frequency = 15;
                            }
                            continue;
                        case "WriteAttemptsCount":
                            // Unlike Frequency, a non-numeric value here throws to the outer catch
                            // and LoadSetting returns false.
                            WriteAttemptsCount = Int32.Parse(childnode.InnerText);
                            continue;
                        case "LinkFreq":
                            LinkFreq = Int32.Parse(childnode.InnerText);
                            continue;
                        case "RxDecoding":
                            RxDecoding = Int32.Parse(childnode.InnerText);
                            continue;
                        case "Q":
                            Q = Int32.Parse(childnode.InnerText);
                            continue;
                        case "Rounds":
                            Rounds = Int32.Parse(childnode.InnerText);
                            continue;
                        case "ReadTxLevelDb":
                            ReadTxLevelDb = Int32.Parse(childnode.InnerText);
                            continue;
                        case "WriteTxLevelDb":
                            WriteTxLevelDb = Int32.Parse(childnode.InnerText);
                            continue;
                        case "TxModulation":
                            TxModulation = Int32.Parse(childnode.InnerText);
                            continue;
                        case "Session":
                            Session = Int32.Parse(childnode.InnerText);
                            continue;
                        case "Target":
                            Target = Int32.Parse(childnode.InnerText);
                            continue;
                        case "TagInListSec":
                            TagInListSec = Int32.Parse(childnode.InnerText);
                            continue;
                        case "NeedBeeper":
                            // Only the exact text "1" gives true; "true", "01" or "1" with
                            // surrounding spaces give false.
                            NeedBeeper = (childnode.InnerText == "1");
                            continue;
                        case "NeedLed":
                            NeedLed = (childnode.InnerText == "1");
                            continue;
                        case "Time":
                            Time = Int32.Parse(childnode.InnerText);
                            // The XML holds an index 0..7; anything outside falls back to 500 ms,
                            // and text that is not a number throws to the outer catch.
                            if (Time > 7 || Time < 0)
                            {
                                Time = 500;
                                continue;
                            }
                            // Converts the index to milliseconds in 250 ms steps, e.g. 0 → 250, 3
                            // → 1000, 7 → 2000.
                            Time = (Time + 1) * 250;
                            continue;
                        case "Sensitivity":
                            Sensitivity = Int32.Parse(childnode.InnerText);
                            continue;
                        case "OpenReaderTimeOut":
                            OpenReaderTimeOut = Int32.Parse(childnode.InnerText);
                            continue;
                        case "ReadTagsWithSign":
                            ReadTagsWithSign = (childnode.InnerText == "1");
                            continue;
                        case "LogEnabled":
                            LogEnabled = (childnode.InnerText == "1");
                            continue;
                    }
                }
                // Reached only after every child element is processed; a missing file, malformed
                // XML or a failed Int32.Parse jumps to the catch and leaves result false.
                result = true;
            }
            catch (Exception)
            {
            }
            // Callers learn of failure only through this value, since the exception itself is
            // discarded.
            return result;
        }
    }
}
