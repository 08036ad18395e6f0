/*
 * Appends timestamped, severity-tagged lines to logs.txt and echoes them to the console,
 * serialized by one lock. Every nonzero severity also publishes the text as the latest message,
 * which get_ajax hands to web clients once. clr() resets the file under the same lock.
 */
using System;
using System.IO;
using System.Text;

namespace IPdecoder
{
	public static class logs
	{
		static Object locker1 = new Object();
		/// <summary>
		/// Indexed by head, which must be 0–4. Index 0 has an empty tag and does not update message
		/// or messageID.
		/// </summary>
		static string[] log_header = { "", "[info] ", "[success] ", "[warning] ", "[danger] " };
		
		public static string message = "";
		public static string messageID = "";
		public static void addSting(string str, int head) {
			lock(locker1)
			{
				if(head != 0) {
					messageID = log_header[head];
					message = str;
				}
				
				str = "["+DateTime.Now.ToString("dd.MM.yy|HH:mm")+"]"+log_header[head] + str;
				
				using (StreamWriter sw = new StreamWriter("logs.txt", true, Encoding.UTF8)) {
					try {
						sw.WriteLine(str);
						System.Console.Write("\r");
						System.Console.WriteLine(str);
						// Redraws the "#: " prompt after each line, because the \r above overwrote
						// it.
						System.Console.Write("#: ");
						sw.Flush();
					} catch { }
				}
			}
		}

		public static void clr() {
			lock(locker1)
			{
				using (StreamWriter sw = new StreamWriter("logs.txt", false, Encoding.UTF8)) {
					try {
						sw.WriteLine("[LOGS]");
						sw.Flush();
					} catch {}
				}
			}
		}
	}
}
