using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace IPdecoder.Tests
{
	public class ServiceTests
	{
		[Fact]
		public void start_stops_stray_decoders_and_serves_the_settings() {
			// This decoder exists before the service starts, and the service is expected to end it
			// within 10 s of coming up.
			Process stray = Process.Start(new ProcessStartInfo(Path.Combine(Service.bin, "ffmpeg64.exe"),
				"-nostdin -loglevel error -re -f lavfi -i testsrc -f null -") { UseShellExecute = false });
			using (Service service = new Service()) {
				Assert.True(stray.WaitForExit(10000));
				string sett = service.get("/sett");
				for (int i = 0; i < Service.inputs.Length; i++)
					Assert.Contains("\"name\":[ \"Source " + i + "\" ]", sett);
			}
		}

		[Fact]
		public async Task sign_in_gives_the_level_of_the_password() {
			using (Service bare = new Service())
				Assert.StartsWith("HTTP/1.0 401", bare.get("/sett", "admin"));
			using (Service service = new Service(Service.passwords)) {
				// An empty password sends no Authorization header, so both cases must get 401 with
				// a Basic challenge.
				foreach (string password in new[] { "", "wrong" }) {
					string denied = service.get("/sett", password);
					Assert.StartsWith("HTTP/1.0 401", denied);
					Assert.Contains("WWW-Authenticate: Basic", denied);
				}
				Assert.Equal("1", Service.field(service.get("/sett", "user"), "auth"));
				Assert.Equal("3", Service.field(service.get("/sett"), "auth"));
				Assert.Equal("2", Service.field(service.get("/sett", "moder"), "auth"));
				Assert.Equal("3", Service.field(service.get("/sett", "admin"), "auth"));
				// an admin's request while a user's screenshot is taken leaves the user's level alone
				Task<string> user = Task.Run(() => service.get("/sett?open=0", "user"));
				// A single running decoder shows the user's screenshot request is still in
				// progress when the admin request is sent.
				Service.wait(() => Service.decoders().Length == 1);
				service.get("/sett");
				Assert.Equal("1", Service.field(await user, "auth"));
			}
		}

		[Fact]
		public void logout_asks_for_sign_in_and_its_cookie_goes_home() {
			using (Service service = new Service()) {
				string logout = service.get("/logout");
				Assert.StartsWith("HTTP/1.0 401", logout);
				Assert.Contains("Set-Cookie: logout=1", logout);
				// The logout cookie turns a later request into a 301 to /. The header line is
				// expected to end with Environment.NewLine.
				string moved = service.get("/sett", null, "Cookie: logout=1\r\n");
				Assert.StartsWith("HTTP/1.0 301", moved);
				Assert.Contains("Location: /" + Environment.NewLine, moved);
			}
		}

		[Fact]
		public void files_come_from_www_root() {
			using (Service service = new Service()) {
				string page = service.get("/");
				Assert.Contains("Content-Type: text/html", page);
				// The body of / must equal index.html as decoded by get.
				Assert.EndsWith(File.ReadAllText(Path.Combine(service.dir, "www/index.html")), page);
				Assert.Contains("404 : страница не найдена.", service.get("/missing.html"));
				// A path climbing out of www gets the same 404 text as a missing file, so
				// settings.xml is not served.
				Assert.Contains("404 : страница не найдена.", service.get("/../settings.xml"));
			}
		}

		[Fact]
		public void sett_lists_each_category_once_and_every_source_in_order() {
			using (Service service = new Service()) {
				string sett = service.get("/sett");
				// Test appears for sources 0 and 2 but is listed once, in first-seen order. The ",
				// " before the closing bracket is part of the expected text.
				Assert.Contains("\"cats\": [ \"Test\", \"Bars\",  ]", sett);
				Assert.Contains("[{ \"cat\":\"Test\", \"name\":[ \"Source 0\" ] },{ \"cat\":\"Bars\", \"name\":[ \"Source 1\" ] }," +
					"{ \"cat\":\"Test\", \"name\":[ \"Source 2\" ] },]", sett);
			}
		}

		[Fact]
		public void ajax_shows_the_logo_and_the_last_message_once() {
			using (Service service = new Service()) {
				string first = service.get("/ajax");
				Assert.Matches("\"clock\": \"\\d\\d\\.\\d\\d\\.\\d{4} \\d\\d:\\d\\d:\\d\\d\"", first);
				Assert.Equal("IP Decoder", Service.field(first, "now"));
				Assert.Equal("Сервис доступен на порту " + service.port, Service.field(first, "mess"));
				// The startup message is returned by the first /ajax only, then mess is empty.
				Assert.Equal("", Service.field(service.get("/ajax"), "mess"));
			}
		}

		[Fact]
		public void open_as_user_sends_a_screenshot_of_the_source() {
			using (Service service = new Service(Service.passwords)) {
				string response = service.get("/download.jpg?open=2", "user");
				byte[] picture = File.ReadAllBytes(Path.Combine(service.dir, "www/download.jpg"));
				// The saved screenshot must begin with the JPEG start marker FF D8.
				Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { picture[0], picture[1] });
				Assert.Contains("Content-Type:\timage/jpeg", response);
				// get decodes bytes as UTF-8, so the picture is decoded the same way before the
				// comparison.
				Assert.EndsWith(Encoding.UTF8.GetString(picture), response);
				Assert.Contains("Скриншот: Source 2", service.log());
			}
		}

		[Fact]
		public void open_as_moderator_sends_a_playlist_of_the_source() {
			using (Service service = new Service(Service.passwords)) {
				string m3u = service.get("/download.m3u?open=1", "moder");
				// The playlist holds the header, an EXTINF line with the source name, and the raw
				// lavfi expression, each separated by Environment.NewLine.
				Assert.Contains(string.Join(Environment.NewLine, "#EXTM3U", "#EXTINF:0,Source 1", Service.inputs[1]), m3u);
				// After a moderator opens a playlist, /ajax reports busy as "1".
				Assert.Equal("1", Service.field(service.get("/ajax", "moder"), "busy"));
			}
		}

		[Fact]
		public void open_as_admin_plays_one_source() {
			using (Service service = new Service()) {
				service.get("/ajax?open=0");
				Assert.Contains(Service.inputs[0], Service.playing());
				Assert.Equal("Сейчас в эфире: Source 0", Service.field(service.get("/ajax"), "now"));
				service.get("/ajax?open=2");
				// playing asserts a single ffmpeg64, so opening source 2 must replace the decoder
				// for source 0 rather than add one.
				Assert.Contains(Service.inputs[2], Service.playing());
			}
		}

		[Fact]
		public void killAll_stops_the_decoders_for_admin_only() {
			using (Service service = new Service(Service.passwords)) {
				service.get("/ajax?open=0");
				// The user's killAll is refused with a message, and the one decoder keeps running.
				Assert.Equal("Комманда отклонена", Service.field(service.get("/ajax?killAll=1", "user"), "mess"));
				Assert.Single(Service.decoders());
				service.get("/ajax?killAll=1");
				Assert.Empty(Service.decoders());
				// Once the decoders stop, now falls back to the logo text.
				Assert.Equal("IP Decoder", Service.field(service.get("/ajax"), "now"));
			}
		}

		[Fact]
		public void typed_commands_list_and_stop() {
			using (Service service = new Service()) {
				// Commands typed on standard input are read by the running service, and the help
				// listing names killAll and open.
				service.mono.StandardInput.WriteLine("help");
				Service.wait(() => service.console().Contains("killAll"));
				Assert.Contains("open", service.console());
				service.get("/ajax?open=0");
				service.mono.StandardInput.WriteLine("killAll");
				Service.wait(() => Service.decoders().Length == 0);
			}
		}

		[Fact]
		public void settings_reload_while_running() {
			using (Service service = new Service()) {
				service.mono.StandardInput.WriteLine("help");
				Service.wait(() => service.console().Contains("killAll"));
				// A truncated settings.xml is logged as a load failure, and the earlier settings
				// stay in use.
				File.WriteAllText(Path.Combine(service.dir, "settings.xml"), "<settings><port>");
				Service.wait(() => service.log().Contains("Не удалось загрузить settings.xml"));
				Assert.Contains("Source 2", service.get("/sett"));
				service.write_settings("Reloaded");
				// Polls over HTTP, because the reload of the rewritten file happens in the
				// background with no restart.
				Service.wait(() => service.get("/sett").Contains("Reloaded 2"));
			}
		}

		[Fact]
		public void logs_over_the_limit_are_cleared() {
			// With a log_limit of 50, one /ajax request is enough to trigger clearing. The cleared
			// log starts with [LOGS] and no longer holds the startup line.
			using (Service service = new Service("<log_limit>50</log_limit>")) {
				service.get("/ajax");
				string log = service.log();
				Assert.StartsWith("[LOGS]", log);
				Assert.Contains("Логи системы были переполнены и очищены", log);
				Assert.DoesNotContain("Сервис доступен", log);
			}
		}
	}
}
