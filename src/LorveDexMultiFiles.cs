/*
 * Packs several files into one in-memory archive and saves it as a gzip file, optionally encrypted
 * with TripleDES, or loads such a file back. AddFile reads file bytes into the shared Files
 * collection under names relative to BasePath, and ExportFile and ExportAllFiles write those bytes
 * back to disk. WriteToGz serializes Files with BinaryFormatter, gzips the result, then encrypts
 * it when a password is given. ReadFromGz reverses these steps, needs the same password, and
 * replaces Files with what it reads. Deserialization goes through a binder that accepts only a
 * short list of types.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.VisualBasic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization;

namespace LorveDex
{
    public class LorveDexMultiFiles
    {
        /// <summary>
        /// One archive entry; FileName is both the lookup key for ExportFile and the relative
        /// output path for ExportAllFiles.
        /// </summary>
        [Serializable()]
        public class File
        {
            public string FileName;
            public byte[] Data;
        }

        /// <summary>
        /// Microsoft.VisualBasic Collection is 1-based, which is why the lookup loops below start
        /// at index 1.
        /// </summary>
        public Collection Files;
        /// <summary>
        /// Prefix stripped from names on add and export; with BasePath "C:\data\",
        /// "C:\data\a\b.txt" is stored as "a\b.txt", and "a\b.txt" is read from "C:\data\a\b.txt".
        /// </summary>
        public string BasePath;

        /// <summary>
        /// With BasePath empty every name starts with "", so names are stored exactly as given.
        /// </summary>
        public LorveDexMultiFiles()
        {
            Files = new Collection();
            BasePath = "";
        }

        public void AddFile(string pFileName)
        {
            string strFileName;
            string FilePath;
            if (pFileName.StartsWith(BasePath))
            {
                strFileName = pFileName.Substring(BasePath.Length);
                FilePath = pFileName;
            }
            else
            {
                strFileName = pFileName;
                FilePath = BasePath + pFileName;
            }
            int i;
            // Checks entries 1 to Count-1 only; the test below covers entry Count, because i
            // equals Count when no break happens.
            for (i = 1; i < Files.Count; i++)
            {
                if (((File)Files[i]).FileName == strFileName)
                    break;
            }

            // With an empty collection i is 1 and 1 <= 0 fails, so nothing is indexed; a name
            // already present is skipped without reloading.
            if (i <= Files.Count && ((File)Files[i]).FileName == strFileName)
                return;
            File tmp = new File();
            tmp.FileName = strFileName;
            // Data is sized to the file length and filled by a single Read.
            FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            tmp.Data = new byte[(int)fs.Length];
            fs.Read(tmp.Data, 0, (int)fs.Length);
            fs.Close();
            Files.Add(tmp);
        }

        public void ExportFile(string pFileName, string pDestination)
        {

            // supprimer le chemin du fichier s'il contient pBasePath au départ
            string filename;
            // Same name normalization as AddFile, so either form of a name finds the entry.
            if (pFileName.StartsWith(BasePath))
                filename = pFileName.Substring(BasePath.Length);
            else
            {
                filename = pFileName;
            }

            int i;
            for (i = 1; i < Files.Count; i++)
            {
                if (((File)Files[i]).FileName == filename)
                    break;
            }

            if (i <= Files.Count && ((File)Files[i]).FileName == filename)
            {
                var fs = new FileStream(pDestination, FileMode.Create);
                fs.Write(((File)Files[i]).Data, 0, ((File)Files[i]).Data.Length);
                fs.Close();
            }
            else
            {
                // Raised both when the collection is empty and when no entry matches.
                throw new Exception("Fichier " + pFileName + " introuvable dans l'archive LorveDexMultiFiles");
            }
        }

        public void ExportAllFiles(string pDestinationPath)
        {
            if (!Directory.Exists(pDestinationPath))
                Directory.CreateDirectory(pDestinationPath);
            // The trailing backslash stops "C:\outer" from passing the prefix test for "C:\out".
            string fullDestinationPath = Path.GetFullPath(pDestinationPath + @"\");
            // Each name is resolved first; with destination "C:\out", the name "..\x" resolves to
            // "C:\x", fails the prefix test and throws before anything is written for it.
            foreach (File tmp in Files)
            {
                // refus des noms qui sortent du répertoire de destination
                if (!Path.GetFullPath(pDestinationPath + @"\" + tmp.FileName).StartsWith(fullDestinationPath, StringComparison.Ordinal))
                    throw new Exception("Fichier " + tmp.FileName + " hors du répertoire " + pDestinationPath);

                // création des répertoires manquants
                if (tmp.FileName.Contains(@"\"))
                {
                    // Creates the folder part of a name such as "a\b.txt" before the file is
                    // opened.
                    var subpath = pDestinationPath + @"\" + tmp.FileName.Substring(0, tmp.FileName.LastIndexOf(@"\"));
                    if (!Directory.Exists(subpath))
                        Directory.CreateDirectory(subpath);
                }

                // FileMode.Create overwrites any existing file of that name.
                var fs = new FileStream(pDestinationPath + @"\" + tmp.FileName, FileMode.Create);
                fs.Write(tmp.Data, 0, tmp.Data.Length);
                fs.Close();
            }
        }

        public void WriteToGz(string pGzFileName, string EncryptPassword = "")
        {
            // sérialisation de Files (mémoire), résultat de bFiles
            MemoryStream ms = new MemoryStream();
            byte[] cFiles;
            BinaryFormatter formatter = new BinaryFormatter();
            // The whole Collection, entries included, becomes one byte stream.
            formatter.Serialize(ms, Files);
            // compression de bFiles: résultat dans bGzFiles par le stream persistant (fichier gz)
            cFiles = ms.ToArray();
            var resultat = new MemoryStream();

            // compression du buffer uniquement possible dans un stream persitant (fichier gz): écriture dans un tampon temporaire uniquement
            GZipStream cs = new GZipStream(resultat, CompressionMode.Compress);
            cs.Write(cFiles, 0, cFiles.Length);

            cs.Flush();
            // Closing the GZipStream writes the gzip trailer into resultat; ToArray before this
            // would return an incomplete archive.
            cs.Close();
            // serialisation du fichier compressé en mémoire
            cFiles = resultat.ToArray();

            if (EncryptPassword != "")
            {
                // MD5 in its default mode returns Base64 of 16 bytes, which is 24 characters, so
                // key is 24 bytes, a TripleDES key size; the 8-byte iv matches its block size.
                // ReadFromGz must build the same key and iv.
                string strChaine = LorveDex.MD5("¨$" + EncryptPassword + "¤ ");
                byte[] key, iv = new byte[] { 4, 8, 45, 54, 27, 192, 99, 28 };

                UTF8Encoding UTF8 = new UTF8Encoding();
                key = UTF8.GetBytes(strChaine);
                TripleDESCryptoServiceProvider tdsp = new TripleDESCryptoServiceProvider();
                ICryptoTransform ct = tdsp.CreateEncryptor(key, iv);
                var fs = new FileStream(pGzFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                var cs2 = new CryptoStream(fs, ct, CryptoStreamMode.Write);
                cs2.Write(cFiles, 0, cFiles.Length);
                // Writes the final padded block before the file is closed.
                cs2.FlushFinalBlock();

                // sauvegarde du fichier *.ixvinor-te (encrypté + compressé)
                fs.Close();
                cs2.Close();
                resultat.Close();
            }
            else
            {
                // sauvegarde du fichier *.ixvinor (juste compressé)
                var fs = new FileStream(pGzFileName, FileMode.Create);
                fs.Write(cFiles, 0, cFiles.Length);
                fs.Close();
            }
        }

        public void ReadFromGz(string pGzFileName, string DecryptPassword = "")
        {
            // lire le fichier dans un stream
            var fs = new FileStream(pGzFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            GZipStream cs = null;
            MemoryStream resultat = new MemoryStream();
            byte[] bGZ;
            int nbLu;
            try
            {
                if (DecryptPassword != "")
                {
                    string strChaine = LorveDex.MD5("¨$" + DecryptPassword + "¤ ");
                    byte[] key, iv = new byte[] { 4, 8, 45, 54, 27, 192, 99, 28 };
                    UTF8Encoding UTF8 = new UTF8Encoding();
                    // lire le fichier source vers bCompressed (mémoire)
                    bGZ = new byte[(int)fs.Length + 1];
                    // bGZ has one spare byte; only fs.Length bytes are passed to decryption below.
                    fs.Read(bGZ, 0, (int)fs.Length);
                    // decrypter
                    key = UTF8.GetBytes(strChaine);
                    TripleDESCryptoServiceProvider tdsp = new TripleDESCryptoServiceProvider();
                    ICryptoTransform ct = tdsp.CreateDecryptor(key, iv);
                    MemoryStream ms = new MemoryStream();
                    CryptoStream cs2 = new CryptoStream(ms, ct, CryptoStreamMode.Write);
                    cs2.Write(bGZ, 0, bGZ.Length - 1);
                    cs2.FlushFinalBlock();  // attention obligation de fermer (flush) le stream pour que GZIP puisse utiliser les  octets

                    // décompresser bGZ le résultat bUnCompressFiles
                    ms.Position = 0;
                    // ms was rewound to 0 so decompression starts at the first decrypted byte.
                    cs = new GZipStream(ms, CompressionMode.Decompress);
                    // Starting guess of 20 times the input size, for a 1000-byte input 20001
                    // bytes; ReadAllBytesFromStream doubles the buffer as needed and trims it, and
                    // nbLu is the real length.
                    bGZ = new byte[bGZ.Length * 20 + 1];
                    nbLu = LorveDex.ReadAllBytesFromStream(cs, ref bGZ);
                    cs2.Close();
                    cs.Close();
                }
                else
                {
                    // décompresser bGZ le résultat bUnCompressFiles
                    cs = new GZipStream(fs, CompressionMode.Decompress);
                    bGZ = new byte[(int)(fs.Length * 20) + 1];
                    nbLu = LorveDex.ReadAllBytesFromStream(cs, ref bGZ);
                    cs.Close();
                }
            }
            catch
            {
                // Closes the source file on any failure before rethrowing; Files is left unchanged
                // in that case.
                fs.Close();
                throw;
            }

            fs.Close();
            // bUnCompressFiles est maintenant rempli et trouve nbLu octets
            resultat.Write(bGZ, 0, nbLu);

            // on resérialise bUnCompressFiles qui a normalement les bons octets
            var formatter = new BinaryFormatter();
            // The binder restricts which types the stream may create.
            formatter.Binder = new DeserialiseBinderAssemblyInvariant();
            resultat.Position = 0;
            // Replaces Files wholesale, so entries added earlier are dropped.
            Files = (Collection)formatter.Deserialize(resultat);
        }




        // ATTENTION: Nécessaire pour que ne serialisation de s'occupe pas du nom de l'Assembly, 
        // on peut ainsi passer de la version debug à une version final sans pertes

        public sealed class DeserialiseBinderAssemblyInvariant : SerializationBinder
         {
            /// <summary>
            /// Resolves every type named in the stream; anything not matched below ends in a
            /// SerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type typeToDeserialise = null;

                // Si le type contient LORVEDEXMULTIFILES on force le type File local
                if(typeName.ToUpper().Contains("LORVEDEXMULTIFILES"))            
                {
                    typeToDeserialise = typeof(File); // récupérer le type lié à File, déjà défini liste Files de type Microsoft.VisualBasic.Collection
                                                      // Ici typeToDeserialise de type System.Type
                }
                else if (typeName == typeof(Collection).FullName)
                {
                    // Only the exact full name of Collection is accepted here.
                    typeToDeserialise = typeof(Collection);
                }
                else if (assemblyName.StartsWith("mscorlib,", StringComparison.Ordinal))
                {
                    // Built from the stream's own type and assembly names, then kept only if
                    // IsTypeAutorise accepts it.
                    typeToDeserialise = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                    if (typeToDeserialise != null && !IsTypeAutorise(typeToDeserialise))
                        typeToDeserialise = null;
                }

                if (typeToDeserialise == null)
                    throw new SerializationException("Type " + typeName + " non autorisé dans une archive LorveDexMultiFiles");

                return typeToDeserialise;
            }

            /// <summary>
            /// Unwraps arrays to their element type, so byte[] is judged as byte and accepted as a
            /// primitive.
            /// </summary>
            private static bool IsTypeAutorise(Type t)
            {
                while (t.IsArray)
                    t = t.GetElementType();
                return t.IsPrimitive || t == typeof(string) || t == typeof(object) || t.Namespace == "System.Globalization";
            }
        }
    }

}
