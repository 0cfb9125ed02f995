using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;

namespace TalvaVel.Vita
{
    partial class LanguageSelectForm : Form
    {
        private VCg_MainForm mainform;
        private List<Language> languages = new List<Language>();

        /// <summary>
        /// Initializes the form
        /// </summary>
        /// <param name="mainform">the parent form</param>
        public LanguageSelectForm(VCg_MainForm mainform)
        {
            this.mainform = mainform;

            InitializeComponent();

            if (mainform.CurrentLanguage != null)
                ChangeLanguage(mainform.CurrentLanguage);
        }

        /// <summary>
        /// Changes the language
        /// </summary>
        /// <param name="sender">label</param>
        /// <param name="e">EventArgs</param>
        private void applyButton_Click(object sender, EventArgs e)
        {
            if (languageList.SelectedNode == null || languageList.SelectedNode.Text.StartsWith("Invalid")) return;

            // load language
            if (languageList.SelectedNode.Index > 0)
            {
                try { mainform.ChangeLanguage("vclang_" + languages[languageList.SelectedNode.Index - 1].Info.Code + ".xml"); }
                catch { return; }

                mainform.VCConfig.Language = mainform.CurrentLanguage.Info.Code;
            }
            // load English
            else
                mainform.VCConfig.Language = "default";

            mainform.VCConfig.Save(); // save config
            Application.Restart();
        }

        /// <summary>
        /// Changes the text of all UI elements
        /// </summary>
        /// <param name="language">the new language</param>
        private void ChangeLanguage(Language language)
        {
            // Set strings from mainform
            Text = language.Strings.SelectLanguage;
            applyButton.Text = language.Strings.Apply;
            closeButton.Text = language.Strings.Close;
        }

        /// <summary>
        /// Closes the form
        /// </summary>
        /// <param name="sender">button</param>
        /// <param name="e">EventArgs</param>
        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Changes the text in the label
        /// </summary>
        /// <param name="sender">tree</param>
        /// <param name="e">TreeNodeMouseClickEventArgs</param>
        private void languageList_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // invalid language file
            if (e.Node.Text.StartsWith("Invalid"))
            {
                applyButton.Enabled = false;
                languageLabel.Text = "";
                authorLabel.Text = "";
                return;
            }

            applyButton.Enabled = true;

            // English
            if (e.Node.Index == 0)
            {
                languageLabel.Text = "English";
                authorLabel.Text = "Sam Example";
                return;
            }
            
            SetAuthor(languages[e.Node.Index - 1]);
        }

        /// <summary>
        /// Loads the form
        /// </summary>
        /// <param name="sender">form</param>
        /// <param name="e">EventArgs</param>
        private void LanuageSelectForm_Load(object sender, EventArgs e)
        {
            List<string> invalidLangs = new List<string>();
            languageList.Nodes.Add("English"); // Add English to list

            // parse languages and add them to list, create Language objects and add them to another list
            string[] langs = Directory.GetFiles(Environment.CurrentDirectory, "vclang_*.xml");
            for (int i = 0; i < langs.Length; i++)
            {
                string code = Path.GetFileNameWithoutExtension(langs[i]).Substring(7);
                try
                {
                    // parse the langds
                    Language language = new Language("vclang_" + code + ".xml");

                    // get the language full name
                    CultureInfo culture = CultureInfo.GetCultureInfo(code);
                    // if the language full name is in English, don't repeat
                    string en = culture.DisplayName == culture.EnglishName ? null : (" (" + culture.EnglishName + ")");

                    languages.Add(language);
                    languageList.Nodes.Add(code, // 'code' is the language abbreviation. it is used by the app as the language file identifier
                        language.Info.LLanguage // long language
                        + " (" + culture.DisplayName + ")" + en); // if it is default Windows language
                }
                catch
                {
                    // add to invalid language list
                    invalidLangs.Add(code);
                }
            }

            // parse invalid languages and add them to the list
            for (int i = 0; i < invalidLangs.Count; i++)
                languageList.Nodes.Add("Invalid language: " + invalidLangs[i]);

            // select and show author for current language
            if (mainform.CurrentLanguage != null)
            {
                languageList.SelectedNode = languageList.Nodes.Find(mainform.CurrentLanguage.Info.Code, false).FirstOrDefault();
                SetAuthor(mainform.CurrentLanguage);
            }
            // show author for English
            else
            {
                languageLabel.Text = "English";
                authorLabel.Text = "Sam Example";
            }
        }

        /// <summary>
        /// Sets the text on the author/language label
        /// </summary>
        /// <param name="language">the language</param>
        private void SetAuthor(Language language)
        {
            if (language.Info.Language != null)
            {
                languageLabel.Text = language.Info.LLanguage + " (" + language.Info.Language + ")";
                authorLabel.Text = language.Info.Author;
            }
            else
            {
                languageLabel.Text = null;
                authorLabel.Text = null;
            }
        }
    }
}
