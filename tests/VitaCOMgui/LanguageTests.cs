/*
 * Checks the language picker, the saved config and language loading against files that Vcg.Lang
 * writes into a fresh current folder from VcgFolder. Private controls and handlers are reached
 * through Vcg.Get and Vcg.Call, and message boxes are collected by Vcg.Dialogs.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TalvaVel.Vita;
using Xunit;

public class LanguageTests
{
	[Fact]
	public void SelectionListsValidAndInvalidFilesAndShowsTheAuthor()
	{
		using (new VcgFolder())
		using (VCg_MainForm main = new VCg_MainForm())
		{
			Vcg.Lang("fr", "1.8", "<SelectLanguage>Choisir la langue</SelectLanguage>");
			// The German file stops mid-element, so it cannot be parsed; it is listed as invalid
			// instead of being skipped.
			File.WriteAllText("vclang_de.xml", "<VCLanguage><Info>");
			using (LanguageSelectForm form = new LanguageSelectForm(main))
			{
				Assert.NotNull(Vcg.Get<Button>(form, "applyButton").Image);
				Assert.NotNull(Vcg.Get<Button>(form, "closeButton").Image);
				Assert.NotNull(form.Icon);
				// Language files are read when the form is shown, so the parse error box appears
				// only inside Dialogs, which closes it and returns its caption and text.
				Assert.Contains("Bad XML", string.Join("|", Vcg.Dialogs(form.Show)));
				TreeView list = Vcg.Get<TreeView>(form, "languageList");
				Assert.Equal(3, list.Nodes.Count);
				Assert.StartsWith("Lang-fr (", list.Nodes[1].Text);
				Assert.Equal("Invalid language: de", list.Nodes[2].Text);
				Assert.Equal("Sam Example", Vcg.Get<Label>(form, "authorLabel").Text);

				// The click handler is private, so it is invoked directly with a single left click
				// on the French node; it fills the labels from that file's Info block.
				Vcg.Call(typeof(LanguageSelectForm), form, "languageList_NodeMouseClick", list, new TreeNodeMouseClickEventArgs(list.Nodes[1], MouseButtons.Left, 1, 0, 0));
				Assert.Equal("Author fr", Vcg.Get<Label>(form, "authorLabel").Text);
				Assert.Equal("Lang-fr (fr)", Vcg.Get<Label>(form, "languageLabel").Text);
			}
			main.ChangeLanguage("vclang_fr.xml");
			using (LanguageSelectForm form = new LanguageSelectForm(main))
				Assert.Equal("Choisir la langue", form.Text);
			// the current language's file is gone: its author still shows
			File.Delete("vclang_fr.xml");
			using (LanguageSelectForm form = new LanguageSelectForm(main))
			{
				Vcg.Dialogs(form.Show);
				Assert.Equal("Author fr", Vcg.Get<Label>(form, "authorLabel").Text);
			}
		}
	}

	[Fact]
	public void ConfigRoundTripsAndTheWindowStartsInItsLanguage()
	{
		using (new VcgFolder())
		{
			// Reading a Config when no vcconfig.xml exists writes the file with the default
			// language.
			Assert.Equal("default", new Config().Language);
			Assert.Contains("<Language>default</Language>", File.ReadAllText("vcconfig.xml"));
			new Config { Language = "fr" }.Save();
			Assert.Equal("fr", new Config().Language);
			Vcg.Lang("fr", "1.8", "<PACK>EMBALLER</PACK>");
			// The constructor reads the saved language and applies its strings, so the button is
			// translated without any ChangeLanguage call.
			using (VCg_MainForm main = new VCg_MainForm())
			{
				Assert.Equal("fr", main.VCConfig.Language);
				Assert.Equal("Author fr", main.CurrentLanguage.Info.Author);
				Assert.Equal("EMBALLER", Vcg.Get<Button>(main, "packButton").Text);
			}
		}
	}

	[Fact]
	public void LanguageFileNewerThanTheProgramIsRefused()
	{
		using (new VcgFolder())
		using (VCg_MainForm main = new VCg_MainForm())
		{
			Vcg.Lang("ja", "1.9", "<PACK>X</PACK>");
			// The 1.9 file is newer than the program accepts: ChangeLanguage shows a warning and
			// then throws, leaving CurrentLanguage null and the button text unchanged.
			var seen = Vcg.Dialogs(() => Assert.ThrowsAny<Exception>(() => main.ChangeLanguage("vclang_ja.xml")));
			Assert.Contains("Warning – VitaCOMgui: This XML is only compatible with 1.9", seen);
			Assert.Null(main.CurrentLanguage);
			Assert.Equal("PACK", Vcg.Get<Button>(main, "packButton").Text);
		}
	}

	[Fact]
	public void SaveExceptionWritesTheErrorLog()
	{
		using (new VcgFolder())
		{
			// The exception is thrown rather than just created, so it carries a stack trace naming
			// this method for the log.
			try { throw new InvalidOperationException("broken"); }
			catch (Exception e) { Assert.True(GlobalTools.SaveException(e)); }
			string log = File.ReadAllText("error_log_gui.txt");
			Assert.StartsWith("broken\r\n", log);
			Assert.Contains("at LanguageTests.SaveException", log);
		}
	}
}
