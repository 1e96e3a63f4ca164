/*
 * Shows a start window, then a one-shot 100 ms GTK timeout opens the main window and hides the
 * start window. Exceptions escaping startup or the main loop are logged with their inner-exception
 * chain and stack traces.
 */
using System;
using System.Diagnostics;
using Gtk;
using PritaRel.Tools;
using PritaRel.Graphics;

namespace PritaRel.App
{
	class MainClass
	{
		public static void Main(string[] args)
		{
			try
			{
				Application.Init();
				StartWindow l_startWindow = new StartWindow();
				l_startWindow.Show();

				GLib.Timeout.Add(100, () =>
				{
					MainWindow w = new MainWindow();
					w.Show();
					l_startWindow.Hide();
					l_startWindow = null;
					// Returning false removes the timeout, so the main window is created only
					// once.
					return false;
				});

				Application.Run();
			}
			catch (Exception e)
			{
				System.Text.StringBuilder l_message = new System.Text.StringBuilder();
				Exception ex = e;
				do
				{
					if (l_message.Length == 0)
					{
						l_message.Append("An exception has occurred: ");
					}
					else
					{
						l_message.Append("\nInner exception: ");
					}
					l_message.Append(ex.Message);
					l_message.Append("\n");
					l_message.Append(ex.StackTrace);
					ex = ex.InnerException;
				}
				while (ex != null);
				// Spaces, colons and slashes in the time text are replaced so they don't break the
				// crash file name.
				System.IO.File.WriteAllText(@"Crash_" + DateTime.Now.ToString().Replace(' ', '_').Replace(':', '-').Replace('/', '-') + ".log", l_message.ToString());
			}
		}
	}
}
