// The game runner: does the game's part for the three plug-ins. Until the stand-in Chainloader lands
// (issue 8) it only loads the plug-in assemblies and says what they hold.
using System;
using System.Reflection;

namespace GameRunner
{
	public static class Program
	{
		static readonly string[] PlugIns = { "Zenlelin", "Oathfall", "PrismantleBoss" };

		public static int Main(string[] args)
		{
			foreach (string name in PlugIns)
			{
				Assembly assembly = Assembly.Load(name);
				Console.WriteLine(name + ": " + assembly.GetTypes().Length + " types");
			}
			return 0;
		}
	}
}
