/*
 * Runs the "open" command. val is an index into the configured inputs, and the behaviour depends
 * on auth level. Level 1 grabs a screenshot to download.jpg and blocks until ffmpeg exits. Level 2
 * writes a playlist pointing at the input's source. Level 3 replaces any running decoders with one
 * sending that input to the configured output. Any other level returns false.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
namespace IPdecoder
{
	internal class open : ICommand
	{
		public string getName(){
			return this.GetType().ToString().Substring(
				this.GetType().ToString().LastIndexOf(".", System.StringComparison.CurrentCulture) + 1);
		}
		
		public bool do_command(string val, int auth_level) {
			bool status = false;
			
			switch (auth_level)
			{
				case 1:
					// Convert.ToInt16 throws on a non-numeric val. On the web path, that exception
					// reaches user_web_thread's catch and is logged.
					string arg = Librarys.Sett.getSettings.inputs[Convert.ToInt16(val)] + " " +
						Librarys.Sett.getSettings.screen + " " +
						Librarys.Sett.getSettings.www_root + "download.jpg";
					proc.ffmpeg64(arg, auth_level);
					// Spins while the process recorded for level 1 still exists, keeping IsBusy[1]
					// set, then clears it once the screenshot process has exited.
					while(proc.IsRunning(proc.PID[auth_level]) != null)
						Web_server.IsBusy[auth_level] = 1;
					Web_server.IsBusy[auth_level] = 0;
					logs.addSting("Скриншот: " + Librarys.Sett.getSettings.names[Convert.ToInt16(val)], 1);
					status = true;
					break;
				case 2:
					string pattern = "-i \"([^\"]*)\"";
					Regex reg = new Regex(pattern);
					// Extracts the quoted path after -i. For example, -i "cam.ts" -c copy gives
					// cam.ts.
					string fileName = reg.Match(Librarys.Sett.getSettings.inputs[Convert.ToInt16(val)]).Value.Replace("-i ","").Replace("\"","");
					m3u.create(Convert.ToInt16(val),fileName);
					Web_server.Checker(auth_level);
					logs.addSting("Просмотр: " + Librarys.Sett.getSettings.names[Convert.ToInt16(val)], 1);
					status = true;
					break;
				case 3:
					// Every ffmpeg64 process is stopped before starting the new one, so only one
					// broadcast runs at a time.
					Process[] procs = Process.GetProcessesByName("ffmpeg64");
					foreach (Process proc in procs)
					{
						proc.Kill();
						proc.WaitForExit();
					}
					string arg2 = Librarys.Sett.getSettings.inputs[Convert.ToInt16(val)] + " " +
						Librarys.Sett.getSettings.output;
					proc.ffmpeg64(arg2, auth_level);
					Web_server.nowPlay = "Сейчас в эфире: " + Librarys.Sett.getSettings.names[Convert.ToInt16(val)];
					logs.addSting("Запуск: " + Librarys.Sett.getSettings.names[Convert.ToInt16(val)], 1);
					status = true;
					break;
			}
			return status;
		}
	}
}
