/*
 * Starts the GTK application: a start window appears, a 100 ms timer then opens the main window
 * and hides the start window, and the main loop runs until the application quits. Any exception
 * escaping this is written to a crash log in the working directory.
 */
using System.Threading;
using Gtk;
using PritaRel.Board;
using PritaRel.Graphics;
using PritaRel.Tools;
using System;

namespace BelteViaFrontEnd.App
{
    class MainClass
    {
        public static void Main (string[] args)
		{
            try
            {
                Gtk.Application.Init();
                StartWindow l_startWindow = new StartWindow();
                l_startWindow.Show();

                GLib.Timeout.Add(100, () =>
                {
                    MainWindow l_appWindow = new MainWindow();
                    l_appWindow.Show();
                    l_startWindow.Hide();
                    l_startWindow = null;

                    return false; // for single execution only
                });

                Gtk.Application.Run();
            }
            catch (Exception e)
            {
                // this is a last resort exception handler
                string l_outputFile = "Crash_"+DateTime.Now.ToString().Replace(' ','_')+".log";
                // The timestamp text depends on the current culture and can hold characters that
                // file names do not allow, so each of these becomes '_'.
                foreach (var invalidChar in System.IO.Path.GetInvalidFileNameChars())
                    l_outputFile = l_outputFile.Replace(invalidChar, '_');
                System.IO.File.WriteAllText(l_outputFile, Utils.ExceptionToString(e));
            }
        }

    }
}
