/*
 * Extends a time licence with a shared seat count and a folder path. A machine holds a seat by
 * keeping a numbered lock file open in that folder. Reading isActive starts a background thread
 * when none is running. That thread acquires a seat if needed, rewrites the lock file as a
 * heartbeat and updates the cached result. The property returns the cached value at once, so the
 * first read after load reports only the time-based activity.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Xml;

namespace TalmeZa.Model.Licence
{
    class NetworkLicence:TimeLicence
    {
        private string m_path;
        private int m_count;
        private StreamWriter m_lockedLicenceFile;
        private int m_nbErrors = 0;
        Thread m_updateActiveThread;
        private bool m_isActive = true;

        internal NetworkLicence()
        {
        }

        public string Path
        {
            get
            {
                return m_path;
            }
            set
            {
                m_path = value;
            }
        }

        public int NbLicences
        {
            get
            {
                return m_count;
            }
            set
            {
                m_count = value;
            }
        }

        public override void load(XmlNode node)
        {
            base.load(node);

            // count and path are child elements, unlike the base attributes. count is read as a
            // number and truncated to int.
            m_count = (int)XmlHelpers.getMandatoryChildAsDouble(node, "count");
            m_path = XmlHelpers.getMandatoryChildAsString(node, "path");

            m_isActive = base.isActive;
            Status = "Validation pending...";
        }

        private void tryToGetALicence()
        {
            string lockFile;
     
            int index = lockLicence(m_path, m_count, out lockFile);
            // Shows a one-based seat number: for example, index 0 with a count of 5 reads #1/5.
            Status = string.Format("(Network license #{0}/{1})", index + 1, m_count);

        }
        public override void save(XmlNode node)
        {
            base.save(node);
            XmlHelpers.setChildValue(node, "count", m_count);
            XmlHelpers.setChildValue(node, "path", m_path);
        }

        public override bool isActive
        {
            get
            {
                if (!base.isActive)
                {
                    return false;
                }
                if (m_updateActiveThread == null || (!m_updateActiveThread.IsAlive))
                {

                    // Only one updater thread runs at a time, but each read of isActive after that
                    // thread finishes starts another.
                    m_updateActiveThread = new Thread(() =>
                    {
                        updateActive();
                    });
                    m_updateActiveThread.Start();
                }

                return m_isActive;
            }
        }

        private void updateActive()
        {
            // First tries to take a seat. A failure only sets Status and leaves the lock file
            // null.
            if (m_lockedLicenceFile == null)
            {
                try
                {
                    tryToGetALicence();
                }
                catch (Exception ex)
                {
                    Status = "Error: " + ex.Message;
                }
            }
            if (m_lockedLicenceFile != null)
            {
                try
                {
                    // Overwrites the start of the lock file on each pass to show the seat is still
                    // held.
                    m_lockedLicenceFile.BaseStream.Seek(0, SeekOrigin.Begin);
                    m_lockedLicenceFile.WriteLine("Last lock time: " + DateTime.Now.ToString());
                    m_lockedLicenceFile.Flush();
                    m_nbErrors = 0;
                }
                catch (Exception ex)
                {
                    // After more than three consecutive failed writes, the seat is released and a
                    // fresh one is tried. A successful write resets the counter to 0.
                    m_nbErrors++;
                    if (m_nbErrors > 3)
                    {
                        unlockLicense();
                        try
                        {
                            tryToGetALicence();
                        }
                        catch
                        {
                        }
                        if (m_lockedLicenceFile == null)
                        {
                            Status = "Error: " + ex.Message;
                        }
                    }
                }
            }

            // Active only while the time window allows it and a lock file is held.
            m_isActive = base.isActive && (m_lockedLicenceFile != null);

        }

        private void unlockLicense()
        {
            if (m_lockedLicenceFile != null)
            {
                try
                {
                    m_lockedLicenceFile.Dispose();
                }
                catch
                {
                }
                m_lockedLicenceFile = null;
            }
        }
        private int lockLicence(string path, int count, out string licenceLockPath)
        {
            if (!Directory.Exists(path))
            {
                throw new Exception("Cannot open the license location: " + path + ". Make sure the license is accessible via the network.");
            }

            // Tries indexes 0 to count-1 in order and keeps the first lock file it can create. A
            // missing directory aborts at once, and any other failure moves on to the next index.
            // A count of zero or less skips the loop and reports full capacity.
            for (int index = 0; index < count; index++)
            {
                licenceLockPath = path + "\\jalromex.license." + index + ".lock";

                try
                {
                    m_lockedLicenceFile = File.CreateText(licenceLockPath);
                    m_lockedLicenceFile.WriteLine("Locked");
                    m_lockedLicenceFile.Flush();
                    return index;
                }
                catch (DirectoryNotFoundException ex)
                {
                    throw new Exception("Cannot open the license location. Make sure the license is accessible via the network.", ex);
                }
                catch
                {
                }

            }
            throw new Exception("The network license is used at maximum capacity. Cannot run another application with it. Please upgrade your license to support more computers.");

        }


    }
}
