/*
 * Keeps a static registry of commands and dispatches a name and argument to the command whose
 * getName() matches, passing along the caller's auth level. init() must run before do_commands, or
 * every lookup returns null.
 */
using System.Collections.Generic;
namespace IPdecoder
{
	internal class Commands
	{
		static List<ICommand> commands = new List<ICommand>();
		
		public static void init()
		{
			commands.Add(new open());
			commands.Add(new killAll());
		}
		
	
	
	
	static ICommand getCommand(string name){
		
		// Linear scan with exact string equality. The first match wins, and an unknown or empty
		// name yields null.
		for (int i = 0, n = commands.Count; i < n; i++)
		{
			
			if(commands[i].getName() == name)
				return commands[i];
		}
		return null;
	}
	
	static void printCommands(){
		for (int i = 0, n = commands.Count; i < n; i++)
		{
			System.Console.WriteLine(commands[i].getName());
		}
	}
		
	/// <summary>
	/// An unknown name returns false. The name "help" prints every registered name; it also returns
	/// false unless a registered command happens to be named "help".
	/// </summary>
	public static bool do_commands(string param, string val, int auth_level) {
	
		bool stat = false;
		ICommand command = getCommand(param);
		
		if(command != null)
			stat = command.do_command(val, auth_level);
			
		if(param == "help")
			printCommands();

		return stat;
	}
	}
}
