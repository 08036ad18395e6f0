/*
 * Runs the built service under mono in a fresh temporary folder and gives tests ways to talk to it
 * and inspect it. The constructor picks a free loopback port, writes settings.xml, starts the
 * process and blocks until the console output names that port. Tests then send raw HTTP requests
 * with get, poll conditions with wait, and read the console, the ffmpeg64 command line and
 * logs.txt. Dispose kills the decoders before mono, then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace IPdecoder.Tests
{
	// The built IPdecoder.exe under Mono, in a copy of its output folder, with a settings.xml of ffmpeg test sources and its standard input held open.
	class Service : IDisposable
	{
		public static string bin = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// XML fragment meant for the constructor's extra argument; each password element holds
		/// Encrypt of the level name, so "user", "moder" and "admin" become the passwords.
		/// </summary>
		public static string passwords = "<user_password>" + Librarys.Security.Encrypt("user") + "</user_password><moder_password>" +
			Librarys.Security.Encrypt("moder") + "</moder_password><admin_password>" + Librarys.Security.Encrypt("admin") + "</admin_password>";
		/// <summary>
		/// Three lavfi test sources; write_settings gives index 1 the category Bars and the others
		/// Test.
		/// </summary>
		public static string[] inputs = { "testsrc=size=320x180:rate=25", "smptebars=size=320x180:rate=25", "testsrc2=size=320x180:rate=25" };
		public string dir = Path.Combine(Path.GetTempPath(), "ipdecoder-" + Guid.NewGuid().ToString("N"));
		public int port;
		public Process mono;
		/// <summary>
		/// Appended from OutputDataReceived on another thread, so every access takes a lock on it.
		/// </summary>
		StringBuilder output = new StringBuilder();

		public Service(string extra = "") {
			Directory.CreateDirectory(Path.Combine(dir, "www"));
			foreach (string file in new[] { "IPdecoder.exe", "Librarys.dll", "ffmpeg64.exe", "www/index.html" })
				File.Copy(Path.Combine(bin, file), Path.Combine(dir, file));
			// Port 0 makes the OS choose a free port, and the listener is stopped so the service
			// can bind that number.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			write_settings("Source", extra);
			mono = new Process { StartInfo = new ProcessStartInfo("mono", "IPdecoder.exe") {
				WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true,
				RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 } };
			mono.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			mono.Start();
			mono.BeginOutputReadLine();
			// wait asserts at the end, so the constructor fails after about 20 s if the port line
			// never appears.
			wait(() => console().Contains("Сервис доступен на порту " + port));
		}

		/// <summary>
		/// Builds three parallel lists, so the name "Source" gives "Source 0", "Source 1" and
		/// "Source 2". extra is placed right after the port element, and the file is overwritten on
		/// each call.
		/// </summary>
		public void write_settings(string name, string extra = "") {
			string cats = "", names = "", srcs = "";
			for (int i = 0; i < inputs.Length; i++) {
				cats += "<string>" + (i == 1 ? "Bars" : "Test") + "</string>";
				names += "<string>" + name + " " + i + "</string>";
				srcs += "<string>-re -f lavfi -i \"" + inputs[i] + "\"</string>";
			}
			File.WriteAllText(Path.Combine(dir, "settings.xml"), "<settings><port>" + port + "</port>" + extra +
				"<screen>-f image2 -update 1 -t 1 -y</screen><output>-f mpegts -y decklink.ts</output><Categories>" + cats +
				"</Categories><names>" + names + "</names><inputs>" + srcs + "</inputs></settings>");
		}

		public string console() {
			lock (output) return output.ToString();
		}

		// password null: from 127.0.0.1; otherwise from 127.0.0.2, with Basic auth unless it is empty
		public string get(string path, string password = null, string header = "") {
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
				if (password != null)
					socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
				if (!string.IsNullOrEmpty(password))
					header += "Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("x:" + password)) + "\r\n";
				// Makes a silent server raise a SocketException after 20 s instead of blocking the
				// test.
				socket.ReceiveTimeout = 20000;
				socket.Connect(IPAddress.Loopback, port);
				socket.Send(Encoding.UTF8.GetBytes("GET " + path + " HTTP/1.1\r\n" + header + "\r\n"));
				MemoryStream response = new MemoryStream();
				byte[] buffer = new byte[4096];
				// Reads until Receive returns 0, so get returns only once the server closes the
				// connection.
				for (int n; (n = socket.Receive(buffer)) > 0; )
					response.Write(buffer, 0, n);
				return Encoding.UTF8.GetString(response.ToArray());
			}
		}

		public static string field(string json, string name) {
			// Expects exactly one space after the colon. A failed match returns "", so
			// field("{\"auth\": \"3\"}", "auth") gives "3" and an absent field gives "".
			return Regex.Match(json, "\"" + name + "\": \"([^\"]*)\"").Groups[1].Value;
		}

		public static void wait(Func<bool> done) {
			// Polls up to 200 times, 100 ms apart (about 20 s), then asserts one final check.
			for (int i = 0; i < 200 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done());
		}

		public static Process[] decoders() {
			// Looks processes up by name across the whole machine, not only those started by this
			// service.
			return Process.GetProcessesByName("ffmpeg64");
		}

		// the command line of the one ffmpeg64 that runs
		public static string playing() {
			// Assert.Single fails unless exactly one ffmpeg64 exists. /proc cmdline separates
			// arguments with NUL bytes, so callers use Contains on single arguments.
			return File.ReadAllText("/proc/" + Assert.Single(decoders()).Id + "/cmdline");
		}

		public string log() {
			return File.ReadAllText(Path.Combine(dir, "logs.txt"));
		}

		public void Dispose() {
			foreach (Process decoder in decoders()) {
				decoder.Kill();
				decoder.WaitForExit();
			}
			mono.Kill();
			mono.WaitForExit();
			// Runs after mono has exited, because mono's working directory is this folder.
			Directory.Delete(dir, true);
		}
	}
}
