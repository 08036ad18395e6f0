/*
 * Writes a one-entry playlist, download.m3u, into www_root. It overwrites the file each time with
 * the title names[index] and the given address. The lock keeps concurrent previews from
 * interleaving writes.
 */
using System;
using System.IO;
using System.Text;

namespace IPdecoder {
	
	internal class m3u {
		static Object locker1 = new Object();
		
		public static void create(int index, string addrs) {
			lock(locker1) {
				using (StreamWriter sw = new StreamWriter(Librarys.Sett.getSettings.www_root + "download.m3u", false, Encoding.UTF8)) {
					try {
						sw.WriteLine("#EXTM3U");
						sw.WriteLine("#EXTINF:0," + Librarys.Sett.getSettings.names[index]);
						sw.WriteLine(addrs);
						sw.Flush();
					} catch { }
				}
			}
		}
	}
}
