//
//	Stand-in for the code's hidden-string decoder: it decodes nothing. A hidden string reads as
//	its id's decimal digits, so a hidden command name or option is typed as its number.
//

using System.Globalization;

static class StringDecryptor
{
	public static string DecodeString (int id)
	{
		return id.ToString (CultureInfo.InvariantCulture);
	}
}
