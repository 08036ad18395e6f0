/*
 * Starts ffmpeg64.exe at high priority with stderr captured, and records its PID in a slot indexed
 * by auth level 1–3. IsRunning looks a recorded PID up among the live processes. A slot of 0 means
 * nothing was started and is reported as not running.
 */
using System.Diagnostics;
using System.Linq;

namespace IPdecoder
{
	internal class proc
	{
		public static int[] PID = new int[4];
		private static void ProcessErrorHandler(object sendingProcess, DataReceivedEventArgs outLine)
		{
			System.Console.WriteLine(outLine.Data);
			
			// Every stderr line is echoed to the console. Only lines that don't start with a space
			// or '[' are logged at danger severity, which also surfaces them to web clients.
			if (outLine.Data != null && !outLine.Data.StartsWith(" ") && !outLine.Data.StartsWith("[")) {
				logs.addSting(outLine.Data, 4);
			}
		}
		public static void ffmpeg64(string arg, int auth_level)
		{
			try {
				Process process = new Process();
				ProcessStartInfo startInfo = new ProcessStartInfo();
				
				startInfo.FileName = "ffmpeg64.exe" ;
				// Forces error-only logging before the caller's arguments.
				startInfo.Arguments = " -loglevel error "+arg;
				startInfo.RedirectStandardError = true;
				startInfo.RedirectStandardOutput = false;
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;
				process.ErrorDataReceived += new DataReceivedEventHandler(ProcessErrorHandler);
				process.StartInfo = startInfo;
				process.Start();
			    process.PriorityClass = ProcessPriorityClass.High;	
				process.BeginErrorReadLine();
				// The PID is stored only after Start succeeds. If the start fails, the slot keeps
				// its previous value.
				PID[auth_level] = process.Id;
			
				} catch (System.Exception e) {
				string err = "Не удалось запустить процесс ffmpeg64 ("+e+")";
				logs.addSting(err, 4);
			}
		}
		public static Process IsRunning(int id)
		{
			if(id == 0) return null;
            Process[] processlist = Process.GetProcesses();

            // Returns null when no live process has this id.
            return processlist.FirstOrDefault(pr => pr.Id == id);
		
		}
	}
}
