/*
 * Packs each file directly inside a folder into one gz archive, optionally password-protected,
 * then reads the archive back, prints each entry's name and size, and exports every entry to a
 * destination folder.
 */
using System;
using System.IO;

namespace LorveDex
{
	public class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("Example <folder> <archive> <destination> [password]");
				return;
			}

			string password = args.Length > 3 ? args[3] : "";
			LorveDexMultiFiles pack = new LorveDexMultiFiles();
			// BasePath ends in a backslash and AddFile gets bare file names, so entries are stored
			// relative to the folder.
			pack.BasePath = args[0] + @"\";
			foreach (string file in Directory.GetFiles(args[0]))
				pack.AddFile(Path.GetFileName(file));
			pack.WriteToGz(args[1], password);

			LorveDexMultiFiles archive = new LorveDexMultiFiles();
			archive.ReadFromGz(args[1], password);
			foreach (LorveDexMultiFiles.File tmp in archive.Files)
				Console.WriteLine(tmp.FileName + " : " + tmp.Data.Length + " octets");
			archive.ExportAllFiles(args[2]);
		}
	}
}
