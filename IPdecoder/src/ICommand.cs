/*
 * Contract for a console or web command: a lookup name and an action that reports whether it ran
 * at the given auth level.
 */
namespace IPdecoder
{
	internal interface ICommand
	{
		string getName();
	    bool do_command(string val, int auth_level);
	}
}
