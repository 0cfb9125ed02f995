using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// A device folder (see BelravelTests) that is also the current folder, where the program keeps
// vcconfig.xml, vclang_*.xml and error_log_gui.txt; folders without a guid file are no devices.
sealed class VcgFolder : IDisposable
{
	public readonly DeviceFolder Devices = new DeviceFolder();
	readonly string cwd = Environment.CurrentDirectory;
	public string Root { get { return Devices.Root; } }

	public VcgFolder() { Environment.CurrentDirectory = Root; }

	public void Dispose()
	{
		Environment.CurrentDirectory = cwd;
		Devices.Dispose();
	}
}

static class Vcg
{
	public static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Vcg).Assembly.CodeBase).LocalPath);

	// writes vclang_CODE.xml in the current folder
	public static void Lang(string code, string version, string strings)
	{
		File.WriteAllText("vclang_" + code + ".xml", "<VCLanguage><Info><Author>Author " + code + "</Author><Code>" + code + "</Code><Language>"
			+ code + "</Language><LLanguage>Lang-" + code + "</LLanguage><Version>" + version + "</Version></Info><Strings>" + strings + "</Strings></VCLanguage>");
	}

	public static T Get<T>(object o, string field)
	{
		return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
	}

	public static object Call(Type type, object o, string method, params object[] args)
	{
		return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(o, args);
	}

	// runs the action; the message boxes it shows are closed (Cancel) and returned as "caption: text"
	public static List<string> Dialogs(Action action)
	{
		List<string> seen = new List<string>();
		using (Timer timer = new Timer { Interval = 100 })
		{
			timer.Tick += (s, e) =>
			{
				foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
				{
					seen.Add(f.Text + ": " + Get<string>(f, "msgbox_text"));
					f.Close();
				}
			};
			timer.Start();
			action();
		}
		return seen;
	}
}
