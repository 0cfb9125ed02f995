using System.IO;
using System.Xml;
using System.Text;

namespace TalvaVel.Vita
{
    /// <summary>
    /// Application settings stored in an XML file
    /// </summary>
    class Config
    {
        // the config file to use
        private const string CONFIG_FILE = "vcconfig.xml";
        // the current language. "default" for English
        public string Language = "default";

        /// <summary>
        /// Opens an existing config file, or creates and opens a new one
        /// </summary>
        public Config()
        {
            if (File.Exists(CONFIG_FILE))
            {
                // reader reads XML file
                using (XmlTextReader reader = new XmlTextReader(CONFIG_FILE))
                {
                    reader.XmlResolver = null;
                    string node = null;
                    try
                    {
                        // Read all nodes
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Element:
                                    // set the node
                                    node = reader.Name;
                                    break;
                                case XmlNodeType.Text:
                                    // sets the strings
                                    switch (node)
                                    {
                                        case "Language":
                                            Language = reader.Value; break;
                                    }
                                    break;
                            }
                        }
                    }
                    catch { }
                }
            }
            else // Write a new config file with the default settings
                Save();
        }


        /// <summary>
        /// Saves a config file
        /// </summary>
        public void Save()
        {
            using (XmlTextWriter writer = new XmlTextWriter(new FileStream(CONFIG_FILE, FileMode.Create), Encoding.Unicode))
            {
                writer.Formatting = Formatting.Indented;

                writer.WriteStartDocument();

                #region Write Info
                writer.WriteStartElement("VCConfig");
                writer.WriteElementString("Language", Language);
                writer.WriteEndElement();
                #endregion

                writer.WriteEndDocument();
            }
        }
    }
}
