/*
 * A minimal HTTP server. A listener thread accepts sockets and hands each one to a WebUser running
 * on its own thread. That thread reads the request line and headers, authenticates through Basic
 * auth or loopback, runs at most one command from the query string, and then serves a file from
 * www_root or generated JSON. IsBusy and nowPlay are static state shared with the command classes.
 * IsBusy is indexed by auth level 0–3.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Timers;
using System.Globalization;
using System.Windows.Forms;

namespace IPdecoder {
	static class Web_server {
		
		/// <summary>
		/// Per-connection state. A fresh instance is created for each accepted socket, so these
		/// fields are never shared between requests.
		/// </summary>
		public class WebUser {
			int auth_level = 0;
			string command_line = "";
			string uri = "";
			string query = "";
			string query_param = "";
			string query_val = "";
			string page_path = "";
			
			NetworkStream ns;
			StreamReader reader;
			StreamWriter writer;
			
			public Socket socket;
			
			public void user_web_thread() {
				try {
				ns = new NetworkStream(socket);
				reader = new StreamReader(ns, Encoding.UTF8);
				writer = new StreamWriter(ns);
				
				int timeout = 0;

				// Polls in 1 ms sleeps until data arrives or server_timeout iterations pass, then
				// reads anyway.
				while ((socket.Available <= 0) && (timeout < Librarys.Sett.getSettings.server_timeout)) {
					timeout++;
					Thread.Sleep(1);
				}
				
				command_line = reader.ReadLine();
				// The whole request line is URL-decoded before parsing, so an encoded "%3F"
				// becomes "?" and takes part in the query split below.
				command_line = HttpUtility.UrlDecode(command_line);
				
				List<string> headers = new List<string>();
				headers.Add(command_line);
				
				string header= "";
				// Collects headers up to the first empty line. The request line is included, so
				// the header loop below also sees it.
				while (!reader.EndOfStream) {
					header = reader.ReadLine();
					headers.Add(header);
					if(string.IsNullOrEmpty(header)) {
						break;
					}
				}	
				
				if (command_line !=null && command_line.StartsWith("GET", System.StringComparison.CurrentCulture)) {
					// Strips "GET " (4 characters) and " HTTP/1.1" (9 characters), so the total
					// removed is 13. For example, "GET /?open=2 HTTP/1.1" gives "/?open=2".
					uri = command_line.Substring(4,command_line.Length-13);
					query = "";
					query_param = "";
					query_val = "";
					// Only one name=value pair is parsed, and everything after the first '='
					// becomes the value. With "/?open=2", uri becomes "/", query_param "open" and
					// query_val "2". A query without '=' makes Substring throw, and the outer
					// catch logs the exception.
					if (uri.IndexOf("?", System.StringComparison.CurrentCulture) > 0) {
						query = uri.Substring(uri.IndexOf("?", System.StringComparison.CurrentCulture) + 1);
						uri = uri.Substring(0, uri.IndexOf("?", System.StringComparison.CurrentCulture));
						query_param = query.Substring(0, query.IndexOf("=", System.StringComparison.CurrentCulture));
						query_val = query.Substring(query.IndexOf("=", System.StringComparison.CurrentCulture) + 1);
					}
					
					if (uri == "/")
						uri = "/index.html";
					
					EndPoint endPoint = socket.RemoteEndPoint;
					SocketAddress socketAddress = endPoint.Serialize();
					// Bytes 4–7 of an IPv4 SocketAddress hold the four address octets, after the
					// 2-byte family and 2-byte port.
					string remoteHost = socketAddress[4]+"."+socketAddress[5]+"."+socketAddress[6]+"."+socketAddress[7];
					
					bool status = false;
					foreach (string header2 in headers) {
						// Loopback clients are granted level 3 without checking any headers.
						if (remoteHost == "127.0.0.1") {
							status = true;
							auth_level = 3;
						} else {
						
						
							if (header2.StartsWith("Authorization:", System.StringComparison.CurrentCulture)) {
								// Takes the text after "c " (the end of "Basic "), decodes it from
								// Base64, and keeps only the part after ':'. The user name is
								// ignored. The checks run in the order user, moder, admin, so a
								// later match overrides an earlier one.
								string authorization = header2.Substring(header2.IndexOf("c ", System.StringComparison.CurrentCulture)+2);
								string login_password = Librarys.Security.DecodeFrom64(authorization);
								string password = login_password.Substring(login_password.IndexOf(":", System.StringComparison.CurrentCulture)+1);
								if (Librarys.Security.Encrypt(password) == Librarys.Sett.getSettings.user_password) {
									status = true;
									auth_level = 1;
								}
								if (Librarys.Security.Encrypt(password) == Librarys.Sett.getSettings.moder_password) {
									status = true;
									auth_level = 2;
								}
								if (Librarys.Security.Encrypt(password) == Librarys.Sett.getSettings.admin_password) {
									status = true;
									auth_level = 3;
								}
							}
						}
						// Part of the logout cycle. /logout answers 401 and sets logout=1, and the
						// next request carrying that cookie is redirected to / with the cookie
						// reset to 0.
						if (header2.Contains("Cookie: logout=1")) {
							writer.WriteLine("HTTP/1.0 301 Permanently Moved");
							writer.WriteLine("Set-Cookie: logout=0");
							writer.WriteLine("Location: /");
							writer.WriteLine("");
							writer.WriteLine("Moved...");
							writer.Flush();
							return;
						}
					}
					
					
					
					
					if (uri == "/logout" || status == false) {
						writer.WriteLine("HTTP/1.0 401 Unauthorized");
						writer.WriteLine("Set-Cookie: logout=1");
						writer.WriteLine("WWW-Authenticate: Basic realm=\"IPdecoder\"");
						writer.WriteLine("Content-Type: text/html;charset=utf-8");
						writer.WriteLine("");
						writer.WriteLine("Not Authorized");
						writer.Flush();
						return;
					}
					
					// Runs for every authorized request. With an empty query_param, no command
					// matches and the result is false. Logging below happens only when a parameter
					// was given.
					bool do_stat = Commands.do_commands(query_param, query_val, auth_level);
					
					if (!string.IsNullOrEmpty(query_param)) {
						string username = "";
						if (auth_level == 1) username = "User";
						if (auth_level == 2) username = "Moder";
						if (auth_level == 3) username = "Admin";
						
						logs.addSting("[" + remoteHost + ":" + username + "] " + query_param + ": " + query_val, 0);
						if (!do_stat) logs.addSting("Комманда отклонена", 3);
					
					}
					
					// A log_limit of 0 disables truncation. Otherwise logs.txt is reset once its
					// size reaches the limit.
					if (Librarys.Sett.getSettings.log_limit != 0) {
						FileInfo f = new FileInfo("logs.txt");
						if (f.Length >= Librarys.Sett.getSettings.log_limit) {
							logs.clr();
							logs.addSting("Логи системы были переполнены и очищены", 1);
						}
					}
					
					page_path = Librarys.Sett.getSettings.www_root + uri;
					// If the resolved path falls outside www_root, page_path is emptied.
					// File.Exists then fails and the request takes the JSON branch.
					if (!Path.GetFullPath(page_path).StartsWith(Path.GetFullPath(Librarys.Sett.getSettings.www_root), System.StringComparison.CurrentCulture))
						page_path = "";
					
					
					// Missing files are still answered with 200 and a JSON content type. Only
					// /sett and /ajax produce data; any other path writes a plain 404 message in
					// the body.
					if (!File.Exists(page_path)) {
						writer.WriteLine("HTTP/1.1 200 OK");
						writer.WriteLine("Accept-Ranges: bytes");
						writer.WriteLine("Connection: close");
						writer.WriteLine("Content-Type: application/json; charset=utf-8");
						writer.WriteLine("");
						
						if(uri == "/sett")
							writer.WriteLine(get_setting());
						else if(uri == "/ajax")
							writer.WriteLine(get_ajax());
						else {
							logs.addSting("404 :" + uri, 4);
							writer.WriteLine("404 : страница не найдена.");
						}
					} else {
					
					writer.WriteLine("HTTP/1.1 200 OK");
					writer.WriteLine("Accept-Ranges: bytes");
					writer.WriteLine("Connection: close");
					if (page_path.EndsWith(".m3u", System.StringComparison.CurrentCulture))
						writer.WriteLine("Content-Type:\tapplication/m3u; charset=utf-8");
					
					if (page_path.EndsWith(".jpg", System.StringComparison.CurrentCulture))
						writer.WriteLine("Content-Type:\timage/jpeg");
					
					if (page_path.EndsWith(".gif", System.StringComparison.CurrentCulture))
						writer.WriteLine("Content-Type:\timage/gif");
					
					if (page_path.EndsWith(".html", System.StringComparison.CurrentCulture))
						writer.WriteLine("Content-Type: text/html; charset=utf-8");
					
					if (page_path.EndsWith(".css", System.StringComparison.CurrentCulture))
						writer.WriteLine("Content-Type: text/css");
					
					// Marks a response as not cacheable only when there is no query and the path
					// does not contain "ajax".
					if (string.IsNullOrEmpty(query) && !uri.Contains("ajax")) {
						writer.WriteLine("Cache-Control: no-cache");
						writer.WriteLine("Expires: Sat, 1 Jan 2000 00:00:00 GMT");
					}
					writer.WriteLine("");
					// Headers are buffered in writer, so they must be flushed before the file
					// bytes go straight to ns. Otherwise the body would precede them.
					writer.Flush();					

					using (FileStream fs = new FileStream(page_path, FileMode.Open, FileAccess.Read)) {
						try {
							byte[] buffer = new byte[1024];
							int readed;
							// Copies the file in 1024-byte chunks. Errors during the copy are
							// swallowed, which leaves a truncated body.
							while ((readed = fs.Read(buffer, 0, 1024)) != 0)
								ns.Write(buffer, 0, readed);
						} catch { }
					}
				}
				}
					ns.Flush();
					writer.Flush();					
				} catch(System.Exception e) {
					logs.addSting(e.Message, 4);
				} finally {
					// Shutdown runs even after the early returns for logout and 401, so the client
					// always sees the connection close.
					if (socket != null)
						socket.Shutdown(SocketShutdown.Both);
				}
				if (ns!= null)
					ns.Dispose();
			}
			
			/// <summary>
			/// Builds JSON text by concatenation. It contains the auth level, the distinct
			/// categories, and one entry per index i &lt; names.Count pairing Categories[i] with
			/// names[i]. Categories therefore needs at least as many entries as names.
			/// </summary>
			string get_setting()
			{
				string stream_settings = "";
				stream_settings += "{\n";
				stream_settings += "\"auth\": \"";
				stream_settings += auth_level;
				stream_settings += "\",\n";
				stream_settings += "\"cats\": [ ";
				foreach (string cat in Librarys.Sett.getSettings.Categories.Distinct()) {
					stream_settings += "\"";
					stream_settings += cat;
					stream_settings += "\", ";
				}
				stream_settings += " ],";
				stream_settings += "\n";
				stream_settings += "\"souces\": [";
				for (int i = 0; i < Librarys.Sett.getSettings.names.Count; i++) {
					stream_settings += "{ \"cat\":\"";
					stream_settings += Convert.ToString(Librarys.Sett.getSettings.Categories[i]);
					stream_settings += "\", \"name\":[ \"";
					stream_settings += Convert.ToString(Librarys.Sett.getSettings.names[i]);
					stream_settings += "\" ] },";
				}
				stream_settings += "]\n}\n";
				return stream_settings;
			}
			
			string get_ajax()
			{
				// If the process recorded for level 3 is gone, or was never started (PID 0), the
				// "now playing" text falls back to the logo.
				if (proc.IsRunning(proc.PID[3]) == null)
					nowPlay = Librarys.Sett.getSettings.logo;
				
				string ajax_string = "";
				ajax_string += "{\n";
				ajax_string += "\"clock\": \"";
				ajax_string += DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
				ajax_string += "\",\n";
				ajax_string += "\"now\": \"";
				ajax_string += nowPlay;
				ajax_string += "\",\n";
				ajax_string += "\"busy\": \"";
				// Reports the busy flag for the caller's own level, set by open's screenshot and
				// preview cases.
				ajax_string += IsBusy[auth_level];
				ajax_string += "\",\n";
				ajax_string += "\"messID\": \"";
				ajax_string += logs.messageID;
				ajax_string += "\",\n";
				ajax_string += "\"mess\": \"";
				ajax_string += logs.message;
				ajax_string += "\",\n";
				ajax_string += "}\n";
				
				// The last log message is delivered once. The first ajax poll after it clears the
				// message for all clients.
				if(logs.message != "") {
					logs.message = "";
					logs.messageID = "";
				}
				return ajax_string;
			}
		}


		static TcpListener server;
		
		public static int[] IsBusy = new int[4];
		public static string nowPlay;
		
		/// <summary>
		/// Marks level i busy and starts a 1000 ms timer that clears the flag and disposes itself
		/// when it elapses. The flag therefore lasts about one second.
		/// </summary>
		public static void Checker(int i) {
			IsBusy[i] = 1;
			var tmr = new System.Timers.Timer();
			tmr.Interval = 1000;
			tmr.Enabled = true;
			tmr.AutoReset = true;
			tmr.Start();
			tmr.Elapsed += delegate { IsBusy[i] = 0; tmr.Dispose();};
		}
		
		public static void init() {			
			Thread thread = new Thread(server_thread);
			thread.Start();		
		}

		
		private static void server_thread() {
			// Listens on every local interface. The backlog passed to Start is user_count.
			server = new TcpListener(IPAddress.Any, Librarys.Sett.getSettings.port);
		
			try
			{
				server.Start(Librarys.Sett.getSettings.user_count);
			}
			catch {
				// A failed Start, such as a port already in use, is logged and then ends the whole
				// process with exit code 1.
				logs.addSting("Заданый порт занят", 4);
				Application.ExitThread();
				Application.Exit();
				Environment.Exit(1);
				return;
			}
			
			logs.addSting("Сервис доступен на порту " + Librarys.Sett.getSettings.port.ToString(CultureInfo.CurrentCulture), 1);
			
			while (true) {
				WebUser webUser = new WebUser();
				
				Thread threadsListen = new Thread(webUser.user_web_thread);
								
				// AcceptSocket blocks. The socket is assigned before the thread starts, because
				// user_web_thread reads it immediately.
				webUser.socket = server.AcceptSocket();
				
				threadsListen.Start();
			}
		}
	}
}
