/*
 * Loads a language file of UI strings into objects by matching XML element names to public field
 * names through reflection. Text read before the closing Info element fills LangInfo, and text
 * read after it fills LangStrings. A Version entry newer than the running assembly's major.minor
 * rejects the file. Any failure shows a message box and rethrows, so the constructor either
 * returns a filled object or throws; LanguageSelectForm relies on that throw to list a file as
 * invalid.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.Reflection;

namespace TalvaVel.Vita
{
    class Language
    {
        // version to be checked against the language file to check for incompativility
        private static readonly Version APP_VERSION = Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Struct of strings from an XML file
        /// </summary>
        public class LangInfo
        {
            /// <summary>
            /// Element names in the Info section must match these field names exactly, case
            /// included, or loading fails.
            /// </summary>
            public string Author, Code, Language, LLanguage, Version;
        }

        /// <summary>
        /// Struct of strings from an XML file
        /// </summary>
        public class LangStrings
        {
            /// <summary>
            /// Each element after Info is looked up here by its exact name, for example the text of
            /// &lt;Apply&gt; goes to Apply. A field with no element in the file stays null.
            /// </summary>
            public string Apply, App_name, Arguments, CannotSaveThere, Close, ClosedPSM;
            public string Connect, Connected, Connecting, ConnectOffline, CouldNotConnect;
            public string CouldNotDownloadText, Create_Package, Debug, Desired_app_name;
            public string Device, Disconnect, Disconnected, DownloadingText;
            public string Display_output, Encryption_type, Error;
            public string GettingDevList, GotDevList, INSTALL, Install_Application;
            public string Installed, Installing, Keep_device_connection, Kill_PSM, Language;
            public string LAUNCH, Launch_Application, Launched, Launching, LostConnection;
            public string Maximize, Minimize, Move, NoDevsConnected, NoEXE, None;
            public string offline, online, OpInProgress, OpNotCompleted, PACK, Packed, Packing;
            public string Profile, PSM_Application_Output, Refresh;
            public string Restore, SelectAppFolder, SelectLanguage, SelectPackage;
            public string Size, TypeOutputFile, UNINSTALL, Uninstall_Application;
            public string Uninstalled, Uninstalling, Warning;
            public string Select_File;
            public string Select_input_folder;
            public string Select_output_file;
        }

        // strings from the XML file
        public LangInfo Info = new LangInfo();
        public LangStrings Strings = new LangStrings();

        /// <summary>
        /// The path is given to XmlTextReader as is, so a bare file name is resolved against the
        /// current directory.
        /// </summary>
        public Language(string path)
        {
            using (XmlTextReader reader = new XmlTextReader(path))
            {
                // Keeps the reader from resolving external DTDs or entities referenced by the
                // file.
                reader.XmlResolver = null;
                string node = null;
                // Starts true, so the file must open with its Info section; every text node before
                // </Info>, even one under the root element, is treated as info.
                bool inInfo = true;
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
                                try
                                {
                                    if (inInfo) // if in info section
                                    {
                                        if (node == "Version") // check if version is compatible
                                        {
                                            // Only the first two dot-separated parts are used. A
                                            // value without a dot throws IndexOutOfRangeException,
                                            // and a part that is not a number throws
                                            // FormatException, so either one makes the file
                                            // invalid.
                                            int[] v = 
                                            {
                                                Convert.ToInt32(reader.Value.Split('.')[0]),
                                                Convert.ToInt32(reader.Value.Split('.')[1])
                                            };

                                            // if language is incompatible
                                            if (v[0] > APP_VERSION.Major || (v[0] >= APP_VERSION.Major && v[1] > APP_VERSION.Minor))
                                            {
                                                // Traced with an app version of 1.2: "1.3" gives 1 >
                                                // 1 false and 3 > 2 true, so it is rejected; "2.0"
                                                // is rejected; "1.1" and "0.9" pass.
                                                MessageBox.Show("This XML is only compatible with " + reader.Value, @"Warning – VitaCOMgui",
                                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                                // The exception is caught just below, so after this
                                                // box an "Invalid field: Version" box and a "Bad
                                                // XML" box also appear before the constructor
                                                // throws.
                                                throw new Exception();
                                            }
                                        }

                                        // GetField returns null for an unknown name, and SetValue
                                        // on that null throws, so an unexpected element name makes
                                        // the file invalid. continue goes on to the next node so
                                        // that info text is not also written into Strings.
                                        Info.GetType().GetField(node).SetValue(Info, reader.Value);
                                        continue;
                                    }

                                    // sets string
                                    Strings.GetType().GetField(node).SetValue(Strings, reader.Value);
                                }
                                catch (Exception ex)
                                {
                                    // node still holds the last element name read, so the box
                                    // names the element whose text failed.
                                    MessageBox.Show("Invalid field: " + node, @"Warning – VitaCOMgui",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    throw ex;
                                }
                                break;
                            // Only the closing Info tag switches to strings; closing tags of other
                            // elements do not change the section.
                            case XmlNodeType.EndElement:
                                // moves on to strings
                                if (reader.Name == "Info")
                                    inInfo = false;
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Also catches XmlException from Read on malformed XML, so every failure in
                    // this constructor ends here and is rethrown to the caller.
                    MessageBox.Show("Bad XML: " + ex.Message);
                    throw ex;
                }
            }
        }
    }
}
