using System.Diagnostics;
using System.IO;
using Xunit;

namespace IPdecoder.Tests
{
	public class ServiceTests
	{
		[Fact]
		public void start_stops_stray_decoders_and_serves_the_settings() {
			Process stray = Process.Start(new ProcessStartInfo(Path.Combine(Service.bin, "ffmpeg64.exe"),
				"-nostdin -loglevel error -re -f lavfi -i testsrc -f null -") { UseShellExecute = false });
			using (Service service = new Service()) {
				Assert.True(stray.WaitForExit(10000));
				string sett = service.get("/sett");
				for (int i = 0; i < Service.inputs.Length; i++)
					Assert.Contains("\"name\":[ \"Source " + i + "\" ]", sett);
			}
		}
	}
}
