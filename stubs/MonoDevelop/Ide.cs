// Stand-in for the IDE host's workbench API (MonoDevelop.Ide and its Gui namespaces, and the
// MonoDevelop.Components ones): the members the add-in and the host program call, with plain
// behaviour and the Gtk# widgets the add-in's classes derive from; a pad shows in a window of its own.
using System;
using System.Collections.Generic;
using System.Threading;
using MonoDevelop.Components.Docking;
using MonoDevelop.Core;
using MonoDevelop.Core.ProgressMonitoring;
using MonoDevelop.Projects;

namespace MonoDevelop.Ide
{
	public static class IdeApp
	{
		public static readonly ProjectOperations ProjectOperations = new ProjectOperations ();
		public static readonly Workbench Workbench = new Workbench ();
		public static event EventHandler Exited;
	}

	public class ProjectOperations
	{
		public Project CurrentSelectedProject { get; set; }
		public Solution CurrentSelectedSolution { get; set; }
	}

	public class Workbench
	{
		public ProgressMonitorManager ProgressMonitors { get; } = new ProgressMonitorManager ();

		// Shows a pad in a window of its own: its toolbar above its control.
		public Gui.Pad AddPad (Gui.AbstractPadContent content, string id, string label)
		{
			var pad = new Gui.Pad (label);
			content.Initialize (pad);
			pad.Box.PackStart (content.Control, true, true, 0);
			pad.Window.ShowAll ();
			return pad;
		}
	}

	// Every monitor it gives writes to the console, the status bar's errors only; a monitor is its own pad.
	public class ProgressMonitorManager
	{
		public IProgressMonitor GetOutputProgressMonitor (string title, string icon, bool bringToFront, bool allowMonitorReuse)
		{
			return new ConsoleProgressMonitor ();
		}

		public object GetPadForMonitor (IProgressMonitor monitor)
		{
			return monitor;
		}

		public IProgressMonitor GetStatusProgressMonitor (string title, string icon, bool showErrorDialogs, bool showTaskTitle, bool lockGui, object statusSourcePad)
		{
			return new ConsoleProgressMonitor { IgnoreLogMessages = true };
		}
	}

	public class AlertButton
	{
		public static readonly AlertButton Cancel = new AlertButton ("Cancel");

		public AlertButton (string label)
		{
			Label = label;
		}

		public string Label { get; private set; }
	}

	public class GenericMessage
	{
		public GenericMessage (string text, string secondaryText, CancellationToken cancellationToken)
		{
			Text = text;
			SecondaryText = secondaryText;
			CancellationToken = cancellationToken;
		}

		public string Text { get; private set; }
		public string SecondaryText { get; private set; }
		public CancellationToken CancellationToken { get; private set; }
		public List<AlertButton> Buttons { get; } = new List<AlertButton> ();
		public int DefaultButton { get; set; }
	}

	// An alert is a modal dialog (also written to the console) until a button is pressed or its
	// cancellation token is cancelled, which gives no button.
	public static class MessageService
	{
		public static AlertButton GenericAlert (GenericMessage message)
		{
			Console.Error.WriteLine ("{0}: {1}", message.Text, message.SecondaryText);
			var dialog = new Gtk.MessageDialog (null, Gtk.DialogFlags.Modal, Gtk.MessageType.Warning, Gtk.ButtonsType.None, message.Text) { SecondaryText = message.SecondaryText };
			for (int i = 0; i < message.Buttons.Count; i++)
				dialog.AddButton (message.Buttons [i].Label, i);
			dialog.DefaultResponse = (Gtk.ResponseType) message.DefaultButton;
			int response;
			using (message.CancellationToken.Register (() => Gtk.Application.Invoke (delegate { dialog.Respond (Gtk.ResponseType.None); })))
				response = dialog.Run ();
			dialog.Destroy ();
			return response >= 0 && response < message.Buttons.Count ? message.Buttons [response] : null;
		}
	}

	public static class DispatchService
	{
		public static void RunPendingEvents ()
		{
			while (Gtk.Application.EventsPending ())
				Gtk.Application.RunIteration ();
		}

		public static void GuiDispatch (Action action)
		{
			Gtk.Application.Invoke (delegate { action (); });
		}
	}
}

namespace MonoDevelop.Ide.Gui
{
	public interface IPadWindow
	{
		DockItemToolbar GetToolbar (Gtk.PositionType position);
	}

	public class Pad : IPadWindow
	{
		readonly DockItemToolbar toolbar = new DockItemToolbar ();

		internal Pad (string title)
		{
			Window = new Gtk.Window (title) { DefaultWidth = 640, DefaultHeight = 360 };
			Window.Add (Box = new Gtk.VBox ());
			Box.PackStart (toolbar, false, false, 0);
		}

		public Gtk.Window Window { get; private set; }
		internal Gtk.VBox Box { get; private set; }

		public DockItemToolbar GetToolbar (Gtk.PositionType position)
		{
			return toolbar;
		}
	}

	public abstract class AbstractPadContent
	{
		public IPadWindow Window { get; private set; }

		public virtual void Initialize (IPadWindow window)
		{
			Window = window;
		}

		public abstract Gtk.Widget Control { get; }
	}

	public class ToolbarComboBox : Gtk.ToolItem
	{
		public ToolbarComboBox ()
		{
			Combo = Gtk.ComboBox.NewText ();
			Add (Combo);
		}

		public Gtk.ComboBox Combo { get; private set; }
	}
}

namespace MonoDevelop.Ide.Gui.Components
{
	public class LogView : Gtk.ScrolledWindow
	{
		readonly Gtk.TextView view = new Gtk.TextView { Editable = false };

		public LogView ()
		{
			Add (view);
		}

		public void Clear ()
		{
			view.Buffer.Clear ();
		}

		// Safe from any thread: the text is added on the GUI thread.
		public void WriteText (string text)
		{
			Gtk.Application.Invoke (delegate {
				var end = view.Buffer.EndIter;
				view.Buffer.Insert (ref end, text);
			});
		}

		public void WriteConsoleLogText (string text)
		{
			WriteText (text);
		}
	}
}

namespace MonoDevelop.Components.Docking
{
	public class DockItemToolbar : Gtk.HBox
	{
	}
}

namespace MonoDevelop.Components.Extensions
{
	// Gives a widget's window the IDE's key bindings once the widget is shown in one.
	public static class AccelGroupAttacher
	{
		static Gtk.AccelGroup group;

		public static void Attach (Gtk.Widget widget)
		{
			widget.Realized += delegate {
				var window = widget.Toplevel as Gtk.Window;
				if (window != null)
					window.AddAccelGroup (group ?? (group = new Gtk.AccelGroup ()));
			};
		}
	}
}

namespace MonoDevelop.Components.Commands
{
	public class CommandInfo
	{
		public CommandInfo (string text)
		{
			Text = text;
			Visible = true;
		}

		public string Text { get; set; }
		public bool Visible { get; set; }
		public bool Checked { get; set; }
		public object DataItem { get; set; }
	}

	public class CommandArrayInfo : List<CommandInfo>
	{
		public CommandInfo Add (string text, object dataItem)
		{
			var info = new CommandInfo (text) { DataItem = dataItem };
			Add (info);
			return info;
		}
	}

	public abstract class CommandHandler
	{
		protected virtual void Update (CommandInfo info)
		{
		}

		protected virtual void Update (CommandArrayInfo info)
		{
		}

		protected virtual void Run (object dataItem)
		{
		}

		// What the IDE's command manager calls when it shows a command and when it runs it.
		public void InternalUpdate (CommandInfo info)
		{
			Update (info);
		}

		public void InternalUpdate (CommandArrayInfo info)
		{
			Update (info);
		}

		public void InternalRun (object dataItem)
		{
			Run (dataItem);
		}
	}
}
