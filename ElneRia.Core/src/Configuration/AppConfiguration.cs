using System;
using System.Configuration;
using System.Linq;
using Quatenix.Log;
using System.IO;

namespace Configuration
{
    /// <summary>
    /// Implementation of the application configuration (app.config) section.
    /// </summary>
    public class ElneRiaSection : ConfigurationSection
    {
        /// <summary>
        /// Contains the TimeStamp configuration.
        /// </summary>
        [ConfigurationProperty("timeStamp", IsRequired = false)]
        public TimeStampConfiguration TimeStamp
        {
            get { return (TimeStampConfiguration)this["timeStamp"]; }
        }
    }

    /// <summary>
    /// Opens a separate configuration file and gives typed access to the ElneRiaSection inside it.
    /// </summary>
    public class ElneRiaConfiguration
    {
        /// <summary>
        /// The default location is a PRIRERO folder in the current user's roaming application
        /// data.
        /// </summary>
        private static readonly string configurationFolder = Path.Combine(Environment.GetFolderPath(
            System.Environment.SpecialFolder.ApplicationData), "PRIRERO");

        /// <summary>
        /// The file to read the application settings from.
        /// </summary>
        private const string configurationFilename = "ElneRia.config";

        public string FileName { get; private set; }
        public ElneRiaSection Settings { get; private set; }

        /// <summary>
        /// The configuration object.
        /// </summary>
        private System.Configuration.Configuration config;

        public ElneRiaConfiguration() : this(Path.Combine(configurationFolder, configurationFilename))
        {
        }

        /// <summary>
        /// Open the custom configuration file.
        /// </summary>
        /// <param name="fileName">the path to the configuration file</param>
        public ElneRiaConfiguration(string fileName)
        {
            ExeConfigurationFileMap executableMap = new ExeConfigurationFileMap();

            executableMap.ExeConfigFilename = fileName;

            // ConfigurationUserLevel.None opens exactly the mapped file. A file that does not
            // exist yet gives an empty configuration, and the Save call at the end of the
            // constructor creates the file.
            config = ConfigurationManager.OpenMappedExeConfiguration(executableMap, ConfigurationUserLevel.None);
            FileName = config.FilePath;
            Logger.Instance.InfoFormat("Opened configuration file from {0}.", config.FilePath);

            // Get the correct section or create it.
            ConfigurationSection section = config.Sections["ElneRiaSection"];
            if (section == null)
            {
                section = new ElneRiaSection();
                
                // MachineToLocalUser allows the section to be defined at any configuration level.
                section.SectionInformation.AllowExeDefinition 
                    = ConfigurationAllowExeDefinition.MachineToLocalUser;
                config.Sections.Add("ElneRiaSection", section);
            }
            
            // Store it.
            section.SectionInformation.ForceSave = true;
            // Assigning the password to itself runs it through the setter. A plain password typed
            // into the file becomes encrypted and the plain field is emptied, and Save below
            // writes that back.
            Settings = (ElneRiaSection) section;
            // Encrypt plain passwords, if there are any
            Settings.TimeStamp.TimestampPassword = Settings.TimeStamp.TimestampPassword;
            // Callis the Save() method after constructing the ElneRiaConfiguration object,
            // otherwise the old values reappear (already in the file from a previous run)

            Save();
        }

        public void Save()
        {
            // On first run the folder may not exist, and config.Save does not create folders.
            if (!Directory.Exists(Path.GetDirectoryName(FileName)))
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            // Full mode writes every property, including defaults such as the help text and the
            // URL, so the file shows all editable fields.
            config.Save(ConfigurationSaveMode.Full);
            Logger.Instance.InfoFormat("Configuration saved to {0}.", config.FilePath);
        }
    }
}
