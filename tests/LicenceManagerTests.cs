/*
 * Tests LicenceManager against a fresh temp application-data folder per test. The cases are
 * loading with no licence file or a damaged one, saving a licence file and importing it back, and
 * refusing missing, edited, other-version or non-white-label files. Further cases set and clear
 * the max-channels warning and check XmlHelpers' mandatory and optional lookups. xUnit builds a
 * new instance for each test, so every test gets its own folder and manager, and Dispose stops the
 * manager before the folder is deleted.
 */
using System;
using System.IO;
using System.Xml;
using TalmeZa.Model;
using TalmeZa.Model.Licence;
using Xunit;

namespace Tests
{
    public class LicenceManagerTests : IDisposable
    {
        /// <summary>
        /// Declared before m_manager so that, by field-initialiser order, XDG_CONFIG_HOME already
        /// points at the temp folder when the manager is constructed.
        /// </summary>
        private TempDataDirectory m_dataDir = new TempDataDirectory();
        /// <summary>
        /// The second argument is the flag that the white-label test passes as true.
        /// </summary>
        private LicenceManager m_manager = new LicenceManager(new SystemInfo(), false);

        public void Dispose()
        {
            // Stops the manager before the folder it works in is deleted.
            m_manager.stop();
            m_dataDir.Dispose();
        }

        private string tempFile(string name)
        {
            return Path.Combine(m_dataDir.Path, name);
        }

        [Fact]
        public void RunsOnTheDemoLicenceWhenNoLicenceFileExists()
        {
            // Confirms the licence directory resolved under the temp folder, so load cannot pick
            // up a real licence file.
            Assert.StartsWith(m_dataDir.Path, m_manager.LicenseDirectory);

            m_manager.load();

            Assert.Equal(Licence.LicenceType.demo, m_manager.Licence.Type);
            Assert.False(m_manager.Status.HasErrors);
        }

        [Fact]
        public void SavedFileIsImportedBackAndStoredAsTheLicenceFile()
        {
            string file = tempFile("saved.xml");
            m_manager.save(file);

            // Zero is the accepted result; the import also stores a copy as licence.xml in
            // LicenseDirectory.
            Assert.Equal(0, m_manager.importFile(file));
            Assert.False(m_manager.Status.HasErrors);
            Assert.True(File.Exists(Path.Combine(m_manager.LicenseDirectory, "licence.xml")));
            Assert.Equal(Licence.LicenceType.demo, m_manager.Licence.Type);
        }

        [Fact]
        public void ImportRefusesMissingOtherVersionAndEditedFiles()
        {
            // Assert.Throws matches the exact type, so a missing file must raise a plain
            // Exception, not a subclass such as FileNotFoundException.
            Exception missing = Assert.Throws<Exception>(() => m_manager.importFile(tempFile("none.xml")));
            Assert.Contains("not found", missing.Message);

            string file = tempFile("saved.xml");
            m_manager.save(file);

            var doc = new XmlDocument();
            doc.Load(file);
            // Adding one attribute under the signed licences element is enough to fail the
            // signature check.
            doc.SelectSingleNode("/JalromexREC/licences").Attributes.Append(doc.CreateAttribute("extra")).Value = "1";
            doc.Save(file);
            Exception edited = Assert.Throws<Exception>(() => m_manager.importFile(file));
            Assert.Contains("signature", edited.Message);

            // The edited attribute is still present, so getting the version message rather than
            // the signature one shows that the version is checked first.
            doc.SelectSingleNode("/JalromexREC/version").InnerText = "2.0";
            doc.Save(file);
            Exception version = Assert.Throws<Exception>(() => m_manager.importFile(file));
            Assert.Contains("Incompatible file version", version.Message);
        }

        [Fact]
        public void WhiteLabelManagerRefusesAFileWithoutWhiteLabel()
        {
            string file = tempFile("saved.xml");
            m_manager.save(file);

            // A white-label manager rejects the file that the ordinary manager saved, yet accepts
            // a file it saved itself.
            var whiteLabel = new LicenceManager(new SystemInfo(), true);
            try
            {
                Exception ex = Assert.Throws<Exception>(() => whiteLabel.importFile(file));
                Assert.Contains("white label", ex.Message);

                string whiteLabelFile = tempFile("whitelabel.xml");
                whiteLabel.save(whiteLabelFile);
                Assert.Equal(0, whiteLabel.importFile(whiteLabelFile));
            }
            finally
            {
                // Stops the second manager even when an assertion above fails.
                whiteLabel.stop();
            }
        }

        [Fact]
        public void DamagedLicenceFileLeavesAnErrorInStatus()
        {
            Directory.CreateDirectory(m_manager.LicenseDirectory);
            // Truncated XML: load must not throw, must record the error in Status and must fall
            // back to the demo licence.
            File.WriteAllText(Path.Combine(m_manager.LicenseDirectory, "licence.xml"), "<JalromexREC><version>");

            m_manager.load();

            Assert.True(m_manager.Status.HasErrors);
            Assert.Contains("Error loading the licence file", m_manager.Status.ToString(" > "));
            Assert.Equal(Licence.LicenceType.demo, m_manager.Licence.Type);
        }

        [Fact]
        public void MaxChannelsReachedSetsAndClearsItsWarning()
        {
            // The count passed in appears in the warning text, and the warning is not counted as
            // an error.
            m_manager.setMaxChannelsReached(true, 12);
            Assert.True(m_manager.IsMaxChannelsReached);
            Assert.Contains("12 channels", m_manager.Status.Warning.ToString(" "));
            Assert.False(m_manager.Status.HasErrors);

            // Passing false removes the warning entirely, leaving Warning null rather than empty.
            m_manager.setMaxChannelsReached(false, 0);
            Assert.False(m_manager.IsMaxChannelsReached);
            Assert.Null(m_manager.Status.Warning);
        }

        [Fact]
        public void MissingMandatoryItemsThrowWithTheirName()
        {
            var doc = new XmlDocument();
            // Parsing "2.5" and "1.5" as doubles checks number reading; the absent "other"
            // attribute must return the default 7 instead of throwing.
            doc.LoadXml("<root count=\"2.5\"><a>1.5</a></root>");
            XmlNode root = doc.DocumentElement;

            Assert.Contains("missingChild", Assert.Throws<Exception>(() => XmlHelpers.getMandatoryChild(root, "missingChild")).Message);
            Assert.Contains("missingAttr", Assert.Throws<Exception>(() => XmlHelpers.getMandatoryAttributeAsString(root, "missingAttr")).Message);
            Assert.Equal(1.5, XmlHelpers.getMandatoryChildAsDouble(root, "a"));
            Assert.Equal(2.5, XmlHelpers.getOptionalAttributeAsDouble(root, "count", 0));
            Assert.Equal(7, XmlHelpers.getOptionalAttributeAsInt(root, "other", 7));
        }
    }
}
