/*
 * Command-line entry point that sends a path to IBFParser's unpack or pack, chosen by the first
 * argument, and prints a usage text.
 */
using System;
using bioshock_ini_unpacker;

namespace bioshock_ini_unpacker
{
	class MainClass
	{
		public static void Main (string[] args)
		{
			string usage =
"Usage:\n" +
"    bioshock_ini_unpacker.exe unpack \"target file\"\n" +
"    bioshock_ini_unpacker.exe pack \"target folder\"";
			
			// Any other argument count prints usage; errors during unpack or pack print only their
			// message.
			if(args.Length != 2)
			{
				Console.WriteLine(usage);
				return;
			}

			try {
				IBFParser ibfParser = new IBFParser();
				
				switch(args[0])
				{
					case "unpack":
						ibfParser.unpack(args[1]);
						break;
					case "pack":
						ibfParser.pack(args[1]);
						break;
					default:
						Console.WriteLine(usage);
						break;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}
	}
}
