/*
 * Converts between an IBF archive and a folder of loose files. unpack reads entries through parse
 * into Items, then writes each one into a folder named after the archive. pack collects a folder's
 * top-level files through scanFolder and writes them back in the same layout: a one-byte name
 * count, the UTF-16 name, two zero bytes, a 32-bit size, then the content. Both overwrite the
 * shared Items.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace bioshock_ini_unpacker
{
	public class IBFItem
	{
		public string FileName;
		public int FileSize;
		public byte[] FileContent;
		
		public IBFItem(string filename, int filesize, byte[] content)
		{
			FileName = filename;
			FileSize = filesize;
			FileContent = content;
		}
	}

	public class IBFParser
	{
		private string TargetFileName;
		private string TargetFolderName;
		public IBFItem[] Items;

		public IBFParser()
		{
		}

		public IBFItem[] parse(BinaryReader inFile)
		{
			int _fnSize = 0;
			string _fileName = null;
			int _fileSize = 0;
			byte[] _fileContent;
			ArrayList list = new ArrayList();
			Encoding utf16 = Encoding.GetEncoding("UTF-16");
			
			try {
				// The loop ends only at end of stream, and a truncated last entry is dropped,
				// because ReadBytes returns short instead of throwing.
				while(true)
				{
					// filename goes here.
					_fnSize = inFile.ReadByte();
					// The count includes the two-byte terminator, so a count of 5 reads 8 bytes
					// (four characters), then the next read skips the terminator.
					_fileName = utf16.GetString(inFile.ReadBytes((_fnSize-1)*2));
					inFile.ReadBytes(2);
					_fileSize = (int)inFile.ReadUInt32();
					_fileContent = inFile.ReadBytes(_fileSize);
					if(_fileContent.Length < _fileSize) throw new EndOfStreamException();
					
					list.Add(new IBFItem(_fileName, _fileSize, _fileContent));
				}
			} catch (EndOfStreamException) {}

			return((IBFItem[])list.ToArray(typeof(IBFItem)));
		}

		public void unpack(string TargetFileName)
		{
			this.TargetFileName = TargetFileName;
			BinaryReader inFile = new BinaryReader(File.OpenRead(TargetFileName));

			try {
				Items = parse(inFile);
			} finally {
				inFile.Close();
			}
			
			// The output folder is created in the current directory, named after the archive
			// without its extension.
			string baseDir = Path.GetFileNameWithoutExtension(TargetFileName);
			Directory.CreateDirectory(baseDir);
			// The trailing backslash keeps the prefix check from matching a sibling folder such as
			// Config2 when the base is Config.
			string basePath = Path.GetFullPath(baseDir).TrimEnd('\\') + @"\";
			foreach(IBFItem _TargetFile in Items)
			{
				Console.WriteLine(_TargetFile.FileName);
				string outPath = Path.GetFullPath(baseDir + @"\" + _TargetFile.FileName);
				if(!outPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				{
					throw new IOException("Entry name points outside the target folder: " + _TargetFile.FileName);
				}
				FileStream _outFile = File.Create(outPath);
				_outFile.Write(_TargetFile.FileContent, 0, _TargetFile.FileContent.Length);
				_outFile.Close();
			}
		}

		public void pack(string TargetFolderName)
		{
			Items = scanFolder(TargetFolderName);
			Encoding utf16 = Encoding.GetEncoding("UTF-16");
			
			// The archive takes the folder's last path segment plus .IBF, so C:\data\Config
			// becomes Config.IBF in the current directory.
			string[] folderPath = Path.GetFullPath(TargetFolderName).TrimEnd('\\').Split(@"\".ToCharArray());
			string targetFileName = folderPath[folderPath.Length-1] + ".IBF";
			
			BinaryWriter outFile = new BinaryWriter(File.Create(targetFileName));
			
			try {
				foreach(IBFItem item in Items)
				{
					// Byte.Parse throws once a name reaches 255 characters, because the count plus one
					// no longer fits in one byte; the half-written archive is then removed.
					outFile.Write(Byte.Parse((item.FileName.Length+1).ToString()));
					outFile.Write(utf16.GetBytes(item.FileName));
					outFile.Write((Byte)0x00);
					outFile.Write((Byte)0x00);
					outFile.Write((UInt32)item.FileSize);
					outFile.Write(item.FileContent);
				}
			} catch {
				outFile.Close();
				File.Delete(targetFileName);
				throw;
			}
			outFile.Close();
		}
				
		public IBFItem[] scanFolder(string TargetFolderName)
		{
			this.TargetFolderName = TargetFolderName;			
			
			ArrayList tmpList = new ArrayList();
			DirectoryInfo target = new DirectoryInfo(TargetFolderName);
			BinaryReader TargetReader;
			
			foreach(FileInfo _TargetFile in target.GetFiles())
			{
				TargetReader = new BinaryReader(_TargetFile.OpenRead());
				byte[] _fileContent = TargetReader.ReadBytes((int)_TargetFile.Length);
				TargetReader.Close();
				
				tmpList.Add(new IBFItem(_TargetFile.Name, (int)_TargetFile.Length, _fileContent));
			}
			
			return((IBFItem[])tmpList.ToArray(typeof(IBFItem)));
		}
	}
}
