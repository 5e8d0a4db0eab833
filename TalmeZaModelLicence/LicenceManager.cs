/*
 * Keeps the time-based licences read from a signed XML file and chooses which one is current,
 * starting from a demo licence. Loading checks the file version, an optional white-label flag and
 * a hash of the licences XML. That hash is combined with a pass key and a machine identifier.
 * Licences not seen before are added and sorted by start date. A two-minute UI timer re-evaluates
 * the current licence: it falls back to demo when the state or date checks fail, and otherwise
 * switches to the first active stored licence. While the system date is below the minimum or an
 * error is recorded in the shared status, loading adds nothing, saving writes nothing and no
 * stored licence is chosen.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Linq;

using System.Windows.Forms;
using System.Security.Cryptography;
using TalmeZa.Model;
using System.Security.Permissions;
using System.Security.Policy;
using System.Security.Principal;
using System.Security;
using System.Threading;

namespace TalmeZa.Model.Licence
{
    public class LicenceManager
    {
        public delegate void LicenceChangeHandler(Licence licence);
        private bool m_isMaxChannelsReached = false;
        private SystemInfo m_systemInfo = null;
        /// <summary>
        /// A hard floor for the system date. getMinDate uses the later of this date and the one
        /// from SystemInfo.
        /// </summary>
        private DateTime m_minDate = new DateTime(2017, 2, 17);
        private SubsystemStatus m_status = new SubsystemStatus();
        private string m_passKey;
        private const string XMLVERSION = "1.0";
        /// <summary>
        /// The signature version used when saving. getComputerID maps 2 to UniqueID2.
        /// </summary>
        private const int SIGNATUREVERSION = 2;
        private Licence m_licence = null;
        /// <summary>
        /// Re-sorted by From after each add in loadFile. The Licences getter hands out copies.
        /// </summary>
        private List<TimeLicence> m_licences = new List<TimeLicence>();
        private System.Windows.Forms.Timer m_updateTimer;
        private bool m_whiteLabel = false;

        public LicenceManager(SystemInfo systemInfo, bool whiteLabel)
        {
            m_systemInfo = systemInfo;
            m_whiteLabel = whiteLabel;

            try
            {
                // Every manager starts on a demo licence, so Licence is non-null before any file
                // is loaded.
                m_licence = new DemoLicence();
            }
            catch (Exception ex)
            {
                throw new Exception("Error initializing licence manager", ex);
            }
            validateMainAssembly();

            // A Windows Forms timer raises Tick on the UI thread every 120000 ms. Call stop to end
            // it.
            m_updateTimer = new System.Windows.Forms.Timer();
            m_updateTimer.Interval = 2 * 60 * 1000;
            m_updateTimer.Tick += new EventHandler(updateTimer_Tick);
            m_updateTimer.Start();
        }

        private void validateMainAssembly()
        {
        }

        public List<TimeLicence> Licences
        {
            get
            {
                // Returns a copy, so callers can't reorder or change the sorted internal list.
                return m_licences.ToList();
            }
        }

        public bool isLicenceStartingAt(DateTime date)
        {
            foreach (TimeLicence licence in m_licences)
            {
                // Compares against date.Date, so the time part of the argument is ignored and only
                // a licence whose From is exactly midnight matches.
                if (licence.From == date.Date)
                {
                    return true;
                }
            }
            return false;
        }

        public void stop()
        {
            m_updateTimer.Stop();
        }


        /// <summary>
        /// Concatenates the two parts and converts them, giving 7300. isTimeLicenceValid compares a
        /// licence span in days against this value.
        /// </summary>
        private int maxDays()
        {
            string[] max_parts = new[] { "73", "00" };
            return Convert.ToInt32(max_parts[0] + max_parts[1]);
        }
        /// <summary>
        /// The order matters. An invalid state first forces demo onto a non-demo licence and stops.
        /// Otherwise a demo or inactive licence is replaced by the first active stored licence. If
        /// none is found and the current licence isn't already demo, a new demo licence is set.
        /// </summary>
        private void updateTimer_Tick(object sender, EventArgs e)
        {
            if (!isInValidState() && Licence != null && Licence.Type != Licence.LicenceType.demo)
            {
                setLicence(new DemoLicence());
                return;
            }
            if (Licence != null)
            {
                if ((!Licence.isActive) || Licence.Type == Licence.LicenceType.demo)
                {
                    Licence l = findValidLicence();
                    if (l == null)
                    {
                        if (Licence.Type != Licence.LicenceType.demo)
                        {
                            setLicence(new DemoLicence());
                        }
                    }
                    else
                    {
                        setLicence(l);
                    }
                }
            }
        }

        /// <summary>
        /// A permanent licence skips the minimum-date check, but a permanent time licence must
        /// still have a span below maxDays. The demo licence reports permanent, so while it is
        /// current this returns true. A non-permanent or null licence requires the clock to be at
        /// or after the minimum date.
        /// </summary>
        private bool isDateValid()
        {
            if (Licence != null && Licence.IsPermanent)
            {
                if (Licence is TimeLicence)
                {
                    TimeLicence licence = Licence as TimeLicence;
                    if (!isTimeLicenceValid(licence))
                    {
                        return false;
                    }
                }
                return true;
            }
            else if (DateTime.Now < getMinDate().Date)
            {
                return false;
            }
            return true;
        }

        private bool isTimeLicenceValid(TimeLicence licence)
        {
            // Example: a span of 400 days passes because 400 < 7300. A span of 7300 days or more
            // fails.
            return nbDays(licence.To - licence.From) < maxDays();
        }

        private DateTime getMinDate()
        {
            // Returns the later of the two minimum dates.
            if (m_minDate > m_systemInfo.MinDate)
            {
                return m_minDate;
            }
            return m_systemInfo.MinDate;
        }

        private Licence findValidLicence()
        {
            // Returns null while the checks fail. The check itself may record an invalid-date
            // error in the status.
            if (!isInValidState())
            {
                return null;
            }

            // The list is sorted by From, so the earliest-starting active licence wins.
            foreach (Licence licence in m_licences)
            {
                if (licence.isActive)
                {
                    return licence;
                }
            }
            return null;
        }

        public string LicenseDirectory
        {
            get
            {
                return SystemInfo.getDataDirectory();
            }
        }
        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        public event LicenceChangeHandler LicenceChange;

        /// <summary>
        /// A missing file is not an error, and the demo licence stays current. A load failure is
        /// recorded in the status rather than thrown.
        /// </summary>
        public void load()
        {
            string file = getLicenceFile();
            if (!File.Exists(file))
            {
                return;
            }
            try
            {
                loadFile(file);
                // Checked after loading because the date rule depends on which licence loadFile
                // made current.
                if (!isDateValid())
                {
                    setInvalidDateStatus();
                }
            }
            catch (Exception ex)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.configFileLoading, "Error loading the licence file", ex);
            }
        }

        public int importFile(string file)
        {
            try
            {
                // Returns the count of licences new to this manager. Entries whose id is already
                // known are skipped. Unlike load, this method lets errors propagate to the caller.
                List<Licence> licences = loadFile(file);
                save();

                return licences.Count;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private List<Licence> loadFile(string file)
        {
            List<Licence> licences = new List<Licence>();
            if (!File.Exists(file))
            {
                throw new Exception("Licence file not found: " + file);
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                // The expected layout is a JalromexREC root with a version child, a licences child
                // and a signature child.
                XmlNode jalromexREC = XmlHelpers.getMandatoryChild(doc, "JalromexREC");
                string versionRead = XmlHelpers.getMandatoryChildAsString(jalromexREC, "version");
                if (versionRead != XMLVERSION)
                {
                    throw new Exception("Incompatible file version. Version is " + versionRead + ", required is 1.0");
                }

                XmlNode licencesNode = XmlHelpers.getMandatoryChild(jalromexREC, "licences");

                XmlNode signatureRead = XmlHelpers.getMandatoryChild(jalromexREC, "signature");
                // A file without sigversion is treated as version 1, and a fractional value is
                // truncated by the cast.
                int sigversion = (int)XmlHelpers.getOptionalAttributeAsDouble(licencesNode, "sigversion", 1);

                if (m_whiteLabel)
                {
                    try
                    {
                        // The returned value is ignored, so only a failure to read the attribute
                        // rejects the file.
                        XmlHelpers.getMandatoryAttributeAsBool(licencesNode, "whitelabel");
                    }
                    catch
                    {
                        throw new Exception("This license isn't suitable for a white label version.");
                    }
                }

                // The signature covers the licences element's outer XML exactly as read. A change
                // to that XML, or to the pass key or machine id for that version, makes the
                // comparison fail.
                if (computeMD5(licencesNode.OuterXml, getComputerID(sigversion)) != signatureRead.InnerText)
                {
                    throw new Exception("Invalid license file for this computer. The file signature doesn't match. If the license was working before, try rebooting the computer.");
                }
                int i=0;
                foreach (XmlNode node in licencesNode.ChildNodes)
                {
                    if (node.Name == "licence")
                    {
                        try
                        {
                            TimeLicence licence;
                            // A type attribute of 2 gives a network licence. A missing or other
                            // value gives a plain time licence.
                            if (XmlHelpers.getOptionalAttributeAsInt(node, "type", 1) == 2)
                            {
                                licence = new NetworkLicence();
                            }
                            else
                            {
                                licence = new TimeLicence();
                            }
                            // Set before load so that saveFile later accepts this licence.
                            // saveFile throws on any licence whose marker differs.
                            licence.GenuineMarker = genuineLicenseMarker();
                            licence.load(node);
                            // Duplicate ids are skipped and aren't counted in the result.
                            if (getLicenceById(licence.Id) == null)
                            {
                                // While the state is invalid, the licence is still returned but is
                                // neither stored nor made current.
                                if (isInValidState())
                                {
                                    m_licences.Add(licence);
                                    // Re-sorts by From after each add, replacing the list with a
                                    // new object.
                                    m_licences = new List<TimeLicence>(from li in m_licences orderby li.From select li);
                                    // Subscribing lets a change of From make this licence current
                                    // and rewrite the file.
                                    licence.DateChange += new TimeLicence.DateChangeHandler(licence_DateChange);
                                    // setLicence switches only to an active licence, so after the
                                    // loop the last active new licence in file order is current.
                                    setLicence(licence);
                                }
                                licences.Add(licence);
                            }
                        }
                        catch (Exception ex)
                        {
                            // i counts licence elements only, so the index identifies the failing
                            // entry among them.
                            throw new Exception("Error loading licence entry index: " + i.ToString(), ex);
                        }
                        i++;

                    }
                }

            }
            catch (Exception)
            {
                throw;
            }

            return licences;
        }

        private string cleanKeyItem(string item)
        {
            return cleanKeyItem2(item.Trim());
        }

        /// <summary>
        /// A result of N/A from SystemInfo means the id couldn't be read, and this aborts both
        /// signing and checking.
        /// </summary>
        private string getComputerID(int version)
        {
            string result;
            if (version == 1)
            {
                result = m_systemInfo.UniqueID;
            }
            else if (version == 2)
            {
                result = m_systemInfo.UniqueID2;
            }
            else
            {
                throw new Exception("Invalid computer ID version: " + version);
            }
            if (result != "N/A")
            {
                return result;
            }
            throw new Exception("Unable to determine the computer ID info. Most of the time this is because the user account doesn't have enough credential. Please try with another user account.");
        }
        private Licence getLicenceById(string id)
        {
            foreach (Licence licence in m_licences)
            {
                if (licence.Id == id)
                {
                    return licence;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the data directory first so the public overload can write the default file.
        /// </summary>
        private void save()
        {
            if (!Directory.Exists(LicenseDirectory))
            {
                Directory.CreateDirectory(LicenseDirectory);
            }
            save(getLicenceFile());
        }

        public void save(string file)
        {
            // Nothing is written while the date or status checks fail. Write errors are recorded
            // in the status, not thrown.
            if (!isInValidState())
            {
                return;
            }
            try
            {
                saveFile(file, SIGNATUREVERSION);

            }
            catch (Exception ex)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.configFileLoading, "Error saving licence file", ex);
            }
        }

        private void saveFile(string path, int signatureVersion)
        {
            XmlDocument doc = new XmlDocument();
            var jalromexREC = doc.CreateElement("JalromexREC");

            XmlHelpers.setChildValue(jalromexREC, "version", XMLVERSION);

            var licences = XmlHelpers.createChild(jalromexREC, "licences");

            XmlHelpers.setAttribute(licences, "sigversion", signatureVersion);

            if (m_whiteLabel)
            {
                XmlHelpers.setAttribute(licences, "whitelabel", true);
            }

            foreach (var licence in m_licences)
            {
                // Every stored licence must carry the marker set in loadFile, otherwise the whole
                // save aborts before the file is written.
                if ((licence as TimeLicence).GenuineMarker != genuineLicenseMarker())
                {
                    throw new Exception("invalid state");
                }
                var licenceNode = XmlHelpers.createChild(licences, "licence");
                licence.save(licenceNode);
            }

            XmlNode signature = XmlHelpers.createChild(jalromexREC, "signature");

            // Computed after all licence nodes are added, so the hash covers the same licences
            // element that loadFile verifies.
            signature.InnerText = computeMD5(licences.OuterXml, getComputerID(signatureVersion));

            doc.AppendChild(jalromexREC);
            doc.Save(path);
        }


        public bool IsMaxChannelsReached
        {
            get
            {
                return m_isMaxChannelsReached;
            }
        }

        /// <summary>
        /// Only records the flag and sets or clears the status warning. The message reads
        /// Licence.MaxChannels, which relies on the current licence supplied by the constructor.
        /// </summary>
        public void setMaxChannelsReached(bool reached, int nbUsedChannels)
        {
            this.m_isMaxChannelsReached = reached;
            if (reached)
            {
                Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.configFileLoading,
                    "Channel limit reached",
                    "Your license allows a maximum of " + Licence.MaxChannels + " channels and you're using " + nbUsedChannels + " channels. Please remove some fixtures.");
            }
            else
            {
                Status.clearWarning();
            }
        }

        private string cleanKeyItem2(string item)
        {
            return item.Replace("-", "").Replace("=", "");
        }
        public Licence Licence
        {

            get
            {
                return m_licence;

            }
        }

        public SystemInfo SystemInfo
        {
            get
            {
                return m_systemInfo;
            }
        }

        private void setInvalidDateStatus()
        {
            DateTime date = getMinDate();
            Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.configFileLoading, "System date is invalid", "The date should be at least " + date.ToLongDateString() + ", " + date.ToLongTimeString() + ".");

        }
        /// <summary>
        /// An inactive licence is ignored and the current one stays. Otherwise the old licence is
        /// marked not in use before the new one is marked in use. LicenceChange fires even when the
        /// same licence is set again.
        /// </summary>
        private void setLicence(Licence licence)
        {
            if (licence.isActive)
            {
                if (m_licence != null)
                {
                    m_licence.IsInUse = false;
                }
                m_licence = licence;
                m_licence.IsInUse = true;
                if (LicenceChange != null)
                {
                    LicenceChange(m_licence);
                }
            }
        }

        /// <summary>
        /// Returns false with a message when the data directory is missing or write permission on
        /// an existing file isn't granted. A missing file alone counts as writable.
        /// </summary>
        public bool canWriteLicenseFile(out string msg)
        {
            msg = "";
            try
            {
                if (!Directory.Exists(LicenseDirectory))
                {
                    msg = "The data directory doesn't exist (" + LicenseDirectory + ")";
                    return false;
                }
                string licenceFile = getLicenceFile();

                if (File.Exists(licenceFile))
                {
                    if (!SecurityManager.IsGranted(new FileIOPermission(FileIOPermissionAccess.Write, licenceFile)))
                    {
                        msg = "User doesn't have the rights to modify the license file: " + licenceFile;
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return false;
            }
        }

        private string getLicenceFile()
        {
            return Path.Combine(LicenseDirectory, "licence.xml");
        }

        /// <summary>
        /// Appends the pass key and the machine id before hashing, so a signature matches only with
        /// the same keys and the same computer id.
        /// </summary>
        private string computeMD5(string input, string computerID)
        {
            input += passkey() + computerID;
            return SystemInfo.computeHashForString(input);
        }

        private string passkey()
        {
            m_passKey = computeLicenceKey2();
            return computeLicenceKey();

        }

        /// <summary>
        /// Joins the parts up to the xx terminator, after trimming each part and stripping hyphens
        /// and equals signs from it.
        /// </summary>
        private string computeLicenceKey()
        {

            string[] parts = new[] { "LICENCE", "-", "KEY", "=", "PLACEHOLDER", "xx" };
            string result = "";
            foreach (string p in parts)
            {
                if (p == "xx")
                {
                    break;
                }
                result += cleanKeyItem(p);
            }
            return result;
        }

        private string computeLicenceKey2()
        {

            string[] parts = new[] { "LICENCE", "-", "KEY2", "=", "PLACEHOLDER", "xx" };
            string result = "";
            foreach (string p in parts)
            {
                if (p == "xx")
                {
                    break;
                }
                result += cleanKeyItem(p);
            }
            return result;
        }

        /// <summary>
        /// Runs when a licence's From changes. It makes the licence current if it is active and
        /// re-saves the file, and does neither in an invalid state.
        /// </summary>
        private void licence_DateChange(TimeLicence licence)
        {
            if (!isInValidState())
            {
                return;
            }
            setLicence(licence);

            save();
        }

        /// <summary>
        /// Checks the date first so that an invalid date records its own error before the general
        /// error check.
        /// </summary>
        private bool isInValidState()
        {
            if (!isDateValid())
            {
                setInvalidDateStatus();
                return false;
            }
            if (m_status.HasErrors)
            {
                return false;
            }
            return true;
        }

        private double nbDays(TimeSpan span)
        {
            return span.TotalDays;
        }

        /// <summary>
        /// Builds a fixed string from hex counters and a suffix. loadFile and saveFile only compare
        /// it for equality.
        /// </summary>
        private string genuineLicenseMarker()
        {
            string text = "";
            for (int i = 0; i < 50; i += 3)
            {
                text += i.ToString("x2");
            }
            return text + "GENUINE_MARKER_PLACEHOLDER";
        }
    }


}
