/*
 * Watches the program's own directory for changes to the settings file and reloads the shared
 * settings whenever it is written. If loading fails, the error is logged and the previously loaded
 * settings object stays in place.
 */
using System.IO;
using System.Reflection;
using System.Security.Permissions;

namespace IPdecoder
{
	internal class FSWatcher
	{
		
	    [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
	    public static void Run()
	    {
	        FileSystemWatcher watcher = new FileSystemWatcher();
		    // CodeBase is a URI, so the path is taken from it and unescaped before the directory
		    // name is extracted.
		    var uri = new System.UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
		    var path = System.Uri.UnescapeDataString(uri.Path);
		    watcher.Path = Path.GetDirectoryName(path);
	        watcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite
	           | NotifyFilters.FileName ;
	        // The filter is the bare settings file name, so only that one file in the directory
	        // raises events.
	        watcher.Filter = Program.fileSettings;
	
	        watcher.Changed += new FileSystemEventHandler(SettOnChanged);
	
	        watcher.EnableRaisingEvents = true;
	    }
	
	    private static void SettOnChanged(object source, FileSystemEventArgs e)
	    {
	        try {
	            // The result replaces the shared settings only on success, because an exception
	            // skips the assignment.
	            Librarys.Sett.getSettings = Librarys.Sett.getSettings.Load(Program.fileSettings);
	        } catch (System.Exception ex) {
	            logs.addSting("Не удалось загрузить " + Program.fileSettings + ", действуют прежние настройки: " + ex.Message, 0);
	        }
	    }
	}
}
