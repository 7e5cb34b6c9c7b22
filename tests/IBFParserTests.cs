/*
 * Tests the command-line unpacker and packer end to end by writing small archives and folders into
 * a temporary working folder, running the program's entry point with its console output captured,
 * and checking both the printed text and the files left behind. A helper builds archive entries
 * byte by byte, so packed archives can be compared exactly. One test calls the parser directly on
 * cut data. The constructor and Dispose work as a pair: each test switches the process's current
 * folder, and Dispose switches back and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using bioshock_ini_unpacker;
using Xunit;

namespace bioshock_ini_unpacker.Tests
{
	// Each test runs in a folder of its own, since unpack and pack write into the current folder.
	public class IBFParserTests : IDisposable
	{
		/// <summary>
		/// Saved before the constructor switches folders, so Dispose can return here before
		/// deleting the temporary folder.
		/// </summary>
		private readonly string startFolder = Directory.GetCurrentDirectory();
		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public IBFParserTests()
		{
			Directory.CreateDirectory(folder);
			Directory.SetCurrentDirectory(folder);
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(startFolder);
			Directory.Delete(folder, true);
		}

		// One archive entry: length byte counting the terminator, UTF-16 name, two zero bytes,
		// 32-bit size, content.
		private static byte[] Entry(string name, string content)
		{
			byte[] data = Encoding.ASCII.GetBytes(content);
			// For "User.ini" with content "B=2": length byte 9, 16 name bytes, 2 zero bytes, a
			// 4-byte size of 3 in the machine's byte order, then 3 content bytes, giving 26 bytes
			// in all.
			return new[] { (byte)(name.Length + 1) }
				.Concat(Encoding.Unicode.GetBytes(name)).Concat(new byte[2])
				.Concat(BitConverter.GetBytes((uint)data.Length)).Concat(data).ToArray();
		}

		private static string Run(params string[] args)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			// The finally block restores the real writer even when Main throws.
			Console.SetOut(output);
			try { MainClass.Main(args); }
			finally { Console.SetOut(console); }
			return output.ToString();
		}

		[Fact]
		public void Unpack_writes_each_entry_into_a_folder_named_after_the_archive()
		{
			File.WriteAllBytes("Game.ibf", Entry("Default.ini", "[Core]\nA=1\n").Concat(Entry("User.ini", "B=2")).ToArray());

			// Carriage returns are stripped so the check holds whether the program ends lines with
			// "\n" or "\r\n".
			Assert.Equal("Default.ini\nUser.ini\n", Run("unpack", "Game.ibf").Replace("\r", ""));
			Assert.Equal(new[] { "Default.ini", "User.ini" }, Directory.GetFiles("Game").Select(Path.GetFileName).OrderBy(n => n));
			Assert.Equal("[Core]\nA=1\n", File.ReadAllText(Path.Combine("Game", "Default.ini")));
			Assert.Equal("B=2", File.ReadAllText(Path.Combine("Game", "User.ini")));
		}

		[Fact]
		public void Pack_writes_the_folder_into_an_archive_that_unpacks_to_the_same_files()
		{
			Directory.CreateDirectory("Game");
			File.WriteAllText(Path.Combine("Game", "User.ini"), "B=2");

			Run("pack", "Game");
			// Pack names the archive after the folder with an upper-case ".IBF". Its bytes must
			// equal one Entry, so pack writes the same layout that unpack reads.
			Assert.Equal(Entry("User.ini", "B=2"), File.ReadAllBytes("Game.IBF"));

			Directory.Delete("Game", true);
			Run("unpack", "Game.IBF");
			Assert.Equal("B=2", File.ReadAllText(Path.Combine("Game", "User.ini")));
		}

		[Fact]
		public void Wrong_arguments_print_the_usage()
		{
			string usage = "Usage:\n    bioshock_ini_unpacker.exe unpack \"target file\"\n    bioshock_ini_unpacker.exe pack \"target folder\"";
			Assert.Equal(usage, Run().TrimEnd());
			Assert.Equal(usage, Run("list", "Game.ibf").TrimEnd());
		}

		[Fact]
		public void Failures_print_their_message_and_stop()
		{
			// A missing archive must print a message naming the file instead of throwing out of
			// Main.
			Assert.Contains("nope.ibf", Run("unpack", "nope.ibf"));

			File.WriteAllBytes("Evil.ibf", Entry("ok.ini", "A=1").Concat(Entry(@"..\evil.ini", "bad")).ToArray());
			// ok.ini is extracted before the "..\" name is rejected, so the unpack stops midway.
			// It keeps the earlier file and writes nothing beside the archive.
			Assert.EndsWith("Entry name points outside the target folder: ..\\evil.ini", Run("unpack", "Evil.ibf").TrimEnd());
			Assert.Equal("A=1", File.ReadAllText(Path.Combine("Evil", "ok.ini")));
			Assert.False(File.Exists("evil.ini"));

			// A zero name-length byte fails the unpack, and the archive is closed again after it.
			File.WriteAllBytes("Zero.ibf", new byte[] { 0 });
			Assert.NotEmpty(Run("unpack", "Zero.ibf"));
			File.WriteAllBytes("Zero.ibf", new byte[0]);

			// A name too long for the length byte fails the pack and leaves no archive behind.
			Directory.CreateDirectory("Long");
			// 255 characters plus the terminator make 256, which does not fit in the single length
			// byte.
			File.WriteAllText(Path.Combine("Long", new string('x', 255)), "A=1");
			Assert.NotEmpty(Run("pack", "Long"));
			Assert.False(File.Exists("Long.IBF"));
		}

		[Fact]
		public void A_cut_archive_drops_the_partial_entry()
		{
			byte[] first = Entry("a.ini", "A=1");
			byte[] whole = first.Concat(Entry("b.ini", "[Engine]\nFullscreen=True")).ToArray();
			// Cut in the second entry's name, then in its content.
			foreach (int cut in new[] { first.Length + 5, whole.Length - 3 })
			{
				// The cut at first.Length + 5 lands inside b.ini's UTF-16 name, and the cut at
				// whole.Length - 3 drops the last three content bytes. Both must yield only a.ini.
				IBFItem[] items = new IBFParser().parse(new BinaryReader(new MemoryStream(whole, 0, cut)));
				Assert.Equal(new[] { "a.ini" }, items.Select(i => i.FileName));
				Assert.Equal("A=1", Encoding.ASCII.GetString(items[0].FileContent));
			}
		}
	}
}
