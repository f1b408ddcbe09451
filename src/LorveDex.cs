using System;
using Microsoft.VisualBasic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.VisualBasic.CompilerServices;
namespace LorveDex
{
	public class LorveDex
	{
		/// <summary>
		/// With pModeCompatible the UTF-8/Base64 branch is skipped: the hash is taken over
		/// Encoding.Default bytes and returned as 32 lowercase hex digits. Otherwise the 16-byte
		/// hash becomes a 24-character Base64 string, which the archive code uses as a 24-byte
		/// TripleDES key.
		/// </summary>
		public static string MD5(string pStr, bool pModeCompatible = false)
		{
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			byte[] bStr;
			byte[] bResult;
			if (pModeCompatible)
			{
				StringBuilder sb = new StringBuilder();
				bStr = Encoding.Default.GetBytes(pStr);
				bResult = md5.ComputeHash(bStr);
				md5.Clear();
				foreach (byte b in bResult)
				{
					// Conversion.Hex drops leading zeros, so bytes 0..15 get a "0" prefix to keep
					// two digits per byte (5 gives "05").
					if (b > 15) sb.Append(Conversion.Hex(b)); else
					{
						sb.Append("0");
						sb.Append(Conversion.Hex(b));
					}

				}

				return sb.ToString().ToLower();
			}
			else
			{
				bStr = Encoding.UTF8.GetBytes(pStr);
				bResult = md5.ComputeHash(bStr);
				md5.Clear();
				return Convert.ToBase64String(bResult);
			}
		}

		public static void FileCompress(string NomFichierACompresser, string NomFichierCompresse)
		{
			GZipStream gs = null;
			FileStream fs = null;
			FileStream fs2 = null;
			// lecture du fichier a compresser
			fs = new FileStream(NomFichierACompresser, FileMode.Open, FileAccess.Read, FileShare.Read);
			// The array is one byte longer than the file and only the file length is written
			// below. Convert.ToInt32 throws OverflowException for files over int.MaxValue bytes.
			byte[] b = new byte[(Convert.ToInt32(fs.Length)) + 1];
			fs.Read(b, 0, b.Length);
			// écriture du fichier compressé
			try
			{
				// CreateNew throws if the destination already exists. The source stream is closed
				// before rethrowing.
				fs2 = new FileStream(NomFichierCompresse, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
			}
			catch
			{
				fs.Close();
				throw;
			}
			gs = new GZipStream(fs2, CompressionMode.Compress);

			gs.Write(b, 0, b.Length - 1);

			// on ferme les streams
			if (fs is object)
				fs.Close();
			// gs must close before fs2 so the gzip trailer reaches the file. Closing gs also
			// closes fs2.
			if (gs is object)
				gs.Close();
			if (fs2 is object)
				fs2.Close();
		}

		public static void FileDecompress(string sArchiveFile, string sDecompressedFile)
		{
			GZipStream gs = null;
			FileStream fs = null;
			FileStream fs2 = null;
			fs = new FileStream(sArchiveFile, FileMode.Open, FileAccess.Read, FileShare.Read);

			// on decompresse
			gs = new GZipStream(fs, CompressionMode.Decompress);

			// redimension autamatique du tableau de byte (en fonction de la taille du fichier compressé à lire) */
			byte[] b;
			int NbLu;
			FileInfo f = new FileInfo(sArchiveFile);
			// First guess is 20 times the archive size plus one (1,000 bytes gives 20,001).
			// ReadAllBytesFromStream grows or trims it as needed.
			b = new byte[(Convert.ToInt32(f.Length) * 20) + 1];
			NbLu = ReadAllBytesFromStream(gs, ref b);

			// écriture du fichier décompressé dans un fichier
			try
			{
				fs2 = new FileStream(sDecompressedFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
			}
			catch
			{
				fs.Close();
				throw;
			}
			// Only NbLu bytes are valid, since the buffer has been trimmed to the decompressed
			// length.
			fs2.Write(b, 0, NbLu);

			// on ferme les streams
			if (fs is object)
				fs.Close();
			if (gs is object)
				gs.Close();
			if (fs2 is object)
				fs2.Close();
		}

		public static void StrToGzFile(ref string pStr, string pDestinationFile, string EncryptPassword = "")
		{
			// UTF-16 little-endian. GzFileToStr decodes with the same encoding, so the two must
			// change together.
			UnicodeEncoding Encoder = new UnicodeEncoding();
			Byte[] byteString = Encoder.GetBytes(pStr);
			BytesToGzFile(ref byteString, pDestinationFile, EncryptPassword);
		}

		public static void BytesToGzFile(ref byte[] pBytes, string pDestinationFile, string EncryptPassword = "")
		{
			Encoding ISOEncoding = Encoding.GetEncoding("ISO-8859-1");

			byte[] uncompressedBytes = pBytes;
			GZipStream cs = null;
			if (EncryptPassword == "")
			{
				FileStream fs = null;
				// FileMode.Create overwrites an existing destination, unlike FileCompress.
				fs = new FileStream(pDestinationFile, FileMode.Create, FileAccess.Write, FileShare.Read);
				cs = new GZipStream(fs, CompressionMode.Compress);
				cs.Write(uncompressedBytes, 0, uncompressedBytes.Length);
				if (cs is object)
					cs.Close();
				if (fs is object)
					fs.Close();
			}
			else
			{
				string strChaine = MD5("¨$" + EncryptPassword + "¤ ");
				byte[] key;
				byte[] iv = new byte[] { 4, 8, 45, 54, 27, 192, 99, 28 }; // 8 octets
																		  // stream mémoire vers lequel on va d'abord FGZIP
				MemoryStream ms = new MemoryStream();
				// Data is gzipped first and then encrypted. GzFileToBytes decrypts and then
				// decompresses, so the order must stay mirrored.
				cs = new GZipStream(ms, CompressionMode.Compress);
				cs.Write(uncompressedBytes, 0, uncompressedBytes.Length);
				cs.Flush();
				// Closing cs writes the gzip trailer into ms. It must come before ms.ToArray or
				// the archive is truncated.
				cs.Close();
				uncompressedBytes = ms.ToArray();
				// Encrytion du flux uncompressedBytes que ms reçoit à travers cs
				key = ISOEncoding.GetBytes(strChaine);
				TripleDESCryptoServiceProvider tdsp = new TripleDESCryptoServiceProvider();
				ICryptoTransform ct = tdsp.CreateEncryptor(key, iv);
				FileStream fs = new FileStream(pDestinationFile, FileMode.Create, FileAccess.Write, FileShare.Read);
				CryptoStream cs2 = new CryptoStream(fs, ct, CryptoStreamMode.Write);
				cs2.Write(uncompressedBytes, 0, uncompressedBytes.Length);
				// Writes the final padded block. Without it the file ends short and decryption
				// fails.
				cs2.FlushFinalBlock();

				// Envoi du résultat vers le fichier de destination
				fs.Close();
				cs2.Close();
				ms.Close();
			}
		}

		public static byte[] GzFileToBytes(string pSourceFile, string DecryptPassword = "")
		{
			GZipStream cs = null;
			FileStream fs = null;
			try
			{
				Encoding ISOEncoding = Encoding.GetEncoding("ISO-8859-1");
				byte[] bDecompressed;
				if (DecryptPassword == "")
				{
					fs = new FileStream(pSourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);

					// on decompresse
					cs = new GZipStream(fs, CompressionMode.Decompress);

					// redimension autamatique du tableau de byte (en fonction de la taille du fichier compressé à lire) */
					FileInfo fi;
					fi = new FileInfo(pSourceFile);
					// Same 20x starting size as FileDecompress. The returned array is trimmed to
					// the real length.
					bDecompressed = new byte[(Convert.ToInt32(fi.Length) * 20) + 1];
					ReadAllBytesFromStream(cs, ref bDecompressed);

					// on ferme les streams
					if (fs is object)
						fs.Close();
					if (cs is object)
						cs.Close();
					return bDecompressed;
				}
				else
				{
					// on charge le fichier en memoire
					string strChaine = MD5("¨$" + DecryptPassword + "¤ ");
					byte[] key, bSourceFile;
					byte[] iv = new byte[] { 4, 8, 45, 54, 27, 192, 99, 28 }; // 8 octets
					key = ISOEncoding.GetBytes(strChaine);
					fs = new FileStream(pSourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
					bSourceFile = new byte[(int)fs.Length + 1];
					// The array has one spare byte, so only Length - 1 bytes are passed to the
					// decryptor.
					fs.Read(bSourceFile, 0, (int)fs.Length);
					// Décryption du flux uncompressedBytes que ms reçoit à travers cs
					TripleDESCryptoServiceProvider tdsp = new TripleDESCryptoServiceProvider();
					ICryptoTransform ct = tdsp.CreateDecryptor(key, iv);
					MemoryStream ms = new MemoryStream();
					CryptoStream cs2 = new CryptoStream(ms, ct, CryptoStreamMode.Write);
					cs2.Write(bSourceFile, 0, bSourceFile.Length - 1);
					cs2.FlushFinalBlock(); // terminer le flux

					// on lit les bytes uncryptés dans le stream cs2 (memStream) pour les passer en gzip à travers le stream cs (gzstream)
					ms.Position = 0;
					cs = new GZipStream(ms, CompressionMode.Decompress);
					// A two-byte start is enough because ReadAllBytesFromStream raises it to at
					// least 4096.
					bSourceFile = new byte[2];
					ReadAllBytesFromStream(cs, ref bSourceFile);
					cs2.Close();
					cs.Close();
					// on ferme les streams
					if (fs is object)
						fs.Close();
					return bSourceFile;
				}
			}
			catch (Exception exc)
			{
				// Records the exception in the Visual Basic Err state before closing the streams
				// and rethrowing.
				ProjectData.SetProjectError(exc);
				// on ferme les streams
				if (fs is object)
					fs.Close();
				if (cs is object)
					cs.Close();
				throw;
			}
		}

		public static string GzFileToStr(string pSourceFile, string DecryptPassword = "")
		{
			UnicodeEncoding Encoder = new UnicodeEncoding();
			return Encoder.GetString(GzFileToBytes(pSourceFile, DecryptPassword));
		}


		// Méthode pour récupérer le contenu d'un fichier qui vient d'être décompressé avec GZIP
		internal static int ReadAllBytesFromStream(GZipStream stream, ref byte[] buffer)
		{
			// offset and totalCount always hold the same value.
			int offset = 0; // Position sur le tableau dans laquelle il faut commencer à lire
			int totalCount = 0; // Taille totale des données lues depuis le fichier GZip
			int bytesRead = 0;  // Taille des données lues à chaque itération
			// Each Read asks for 4096 bytes at offset, so at least 4096 free bytes must follow
			// offset.
			if (buffer.Length < 4096)
				Array.Resize(ref buffer, 4096); // redimension du tableau d'octets en lecture s'il est trop petit (permet un chargement automatique avec la fonction Length pour connaitre la taille des octets)
			while (true)
			{
				// Définir la taille du bloc de lecture
				bytesRead = stream.Read(buffer, offset, 4096);
				if (bytesRead == 0)
				{
					// On sort si la taille de la lecture est 0 (fin du fichier, plus d'octets)
					break;
				}

				// Doubling keeps that 4096-byte margin. For example, with 4096 bytes and a full
				// first read, offset is 4096 and the array becomes 8192.
				offset += bytesRead;
				totalCount += bytesRead;
				// redimension du tableau d'octets s'il est trop petit pour la taille ajoutée
				if (buffer.Length < offset + 4096)
					Array.Resize(ref buffer, 2 * buffer.Length);
			}

			// redimension du tableau en fonction du nb d'octets total dans la variable totalCount
			Array.Resize(ref buffer, totalCount);
			// The buffer now has exactly totalCount bytes; an empty stream gives a zero-length
			// array.
			return totalCount;
		}
	}
}
