/*
 * Entry point. It first kills any leftover ffmpeg64 processes, then loads settings, starts the web
 * server thread, registers commands and the settings watcher, and finally starts a foreground
 * thread that reads console commands forever. Settings must be loaded first, because the server
 * thread reads the port from them.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace IPdecoder {
	internal class Program	{
		public static string fileSettings = "settings.xml";
		public static NotifyIcon noticon = new NotifyIcon();

		[STAThread]
		private static void Main(string[] args) {
			
			// Waits for each killed process to exit before continuing, so no earlier decoder is
			// still running when the service starts.
			Process[] procs = Process.GetProcessesByName("ffmpeg64");
			foreach (Process proc in procs)
			{
				proc.Kill();
				proc.WaitForExit();
			}
			
			Librarys.ServerPaths.softDIR = Application.StartupPath;
			
			Librarys.Sett.getSettings = Librarys.Sett.getSettings.Load(fileSettings);
			Console.Title = Application.ProductVersion + " Сервис " + Librarys.Sett.getSettings.logo;
			Console.ForegroundColor = ConsoleColor.Green;
			
			Web_server.init();
			Commands.init();
			FSWatcher.Run();
			
			Thread thread = new Thread(read_commands);
			// Main returns after this, but the new thread is a foreground thread and keeps the
			// process alive.
			thread.Start();
		}
		
		/// <summary>
		/// Splits each console line at its first space. "killAll" gives the command "killAll" and
		/// the argument " ", while "open 2" gives "open" and "2". Level 10 passes killAll's check
		/// of at least 3.
		/// </summary>
		private static void read_commands() {
			while (true) {
				string cmd = Console.ReadLine();
				string command = cmd;
				if (cmd.IndexOf(" ", System.StringComparison.CurrentCulture) > 0)
					command = cmd.Substring(0, cmd.IndexOf(" ", System.StringComparison.CurrentCulture)).Trim();

				string arg = " ";
				if (cmd.IndexOf(" ", System.StringComparison.CurrentCulture) > 0)
					arg = cmd.Substring(cmd.IndexOf(" ", System.StringComparison.CurrentCulture)).Trim();
	
				Commands.do_commands(command, arg, 10);
			}
		}
	}
}
