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
			XmlTextReader xmlTextReader = new XmlTextReader(url) { XmlResolver = null };
			using (xmlTextReader)
			{
				string localName = null;
				while (xmlTextReader.Read())
				{
					XmlNodeType nodeType = xmlTextReader.NodeType;
					switch (nodeType)
					{
						case XmlNodeType.Element:
						{
							localName = xmlTextReader.Name;
							break;
						}
						case XmlNodeType.Text:
						{
							string text;
							if ((text = localName) != null)
							{
								if (text == "FontSize")
								{
									this.FontSize = Convert.ToDouble(xmlTextReader.Value, System.Globalization.CultureInfo.InvariantCulture);
								}
								else
								{
									if (text == "Text")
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
