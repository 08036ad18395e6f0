/*
 * Command that stops every running ffmpeg64 process, waiting for each to exit, and resets the "now
 * playing" text to the logo. Callers below level 3 are refused.
 */
using System.Diagnostics;

namespace IPdecoder
{
	internal class killAll : ICommand
	{
		
		public string getName()
		{
			// Returns the type name after the last dot, so "IPdecoder.killAll" gives "killAll".
			return this.GetType().ToString().Substring(
				this.GetType().ToString().LastIndexOf(".", System.StringComparison.CurrentCulture)+1);
		}

		public bool do_command(string val, int auth_level)
		{
			if (auth_level < 3)
				return false;
			
			Process[] procs = Process.GetProcessesByName("ffmpeg64");
			foreach (Process proc in procs)
			{
				proc.Kill();
				proc.WaitForExit();
			}
			Web_server.nowPlay = Librarys.Sett.getSettings.logo;
			logs.addSting("Все декодеры остановлены", 1);
			return true;
		}
	}
}
