/*
 * Creates projects of this type from templates, with the language read from the options'
 * "language" attribute. Single-file projects are refused, and CreateSingleFileProject throws if it
 * is called anyway.
 */
namespace MonoDevelop.Pss
{
	using System;
	using MonoDevelop.Core;
	using MonoDevelop.Projects;
	using System.Xml;

	public class PssProjectBinding : IProjectBinding
	{
		public PssProjectBinding() {}

		public Project CreateProject(ProjectCreateInformation info, XmlElement projectOptions)
		{
			string lang = projectOptions.GetAttribute("language");
			return new PssProject(lang, info, projectOptions);
		}

		public Project CreateSingleFileProject(string sourceFile)
		{
			throw new InvalidOperationException();
		}

		public bool CanCreateSingleFileProject(string sourceFile)
		{
			return false;
		}

		public string Name
		{
			get { return "pss"; }
		}
	}
}
