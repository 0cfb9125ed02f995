/*
 * Adds an XmlTextWriter extension that writes an element with a single-space body, giving "<name>
 * </name>".
 */
using System.Xml;


namespace TalvaVel.Tools
{
	internal static class XmlHelper
	{
		public static void WriteEmptyElementString(this XmlTextWriter writer, string localName)
		{
			writer.WriteStartElement(localName);
			writer.WriteString(" ");
			writer.WriteFullEndElement();
		}
	}
}
