/*
 * Holds a font size and a text, either given directly or read from an XML document whose FontSize
 * and Text elements supply the values.
 */
using System;
using System.Xml;


namespace TalvaVel.Vita
{
	internal class RandomText
	{
		public double FontSize;
		public string Text;

		public RandomText(double fontsize, string text)
		{
			this.FontSize = fontsize;
			this.Text = text;
		}

		public RandomText(string url)
		{
			// Text nodes are assigned by the latest element name, and other elements are ignored;
			// absent elements leave FontSize 0 and Text null.
			using (XmlTextReader xmlTextReader = new XmlTextReader(url) { XmlResolver = null })
			{
				string localName = null;
				while (xmlTextReader.Read())
				{
					switch (xmlTextReader.NodeType)
					{
						case XmlNodeType.Element:
						{
							localName = xmlTextReader.Name;
							break;
						}
						case XmlNodeType.Text:
						{
							if (localName != null)
							{
								if (localName == "FontSize")
								{
									// Invariant culture makes "12.5" parse as 12.5 whatever the
									// system locale.
									this.FontSize = Convert.ToDouble(xmlTextReader.Value, System.Globalization.CultureInfo.InvariantCulture);
								}
								else
								{
									if (localName == "Text")
									{
										this.Text = xmlTextReader.Value;
									}
								}
							}
							break;
						}
					}
				}
			}
		}
	}
}
