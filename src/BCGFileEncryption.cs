/*
 * Signs and checks BCG archives, which are zip files, by storing an encrypted list of per-entry
 * MD5 hashes in an entry named by Resources.SignFileName. SignFile copies every other entry into a
 * temporary zip while building 'name:hash' lines. It encrypts those lines with Rijndael, using a
 * key and IV that both come from one key string, adds the result as the signature entry, and swaps
 * the temporary zip in for the original, keeping a backup. Check decrypts that entry with its own
 * key string and requires that every other entry appears in the list with its current hash and
 * that every listed name still exists. GetPythonVersion reads a version entry from the same
 * archive. The private helpers wrap their failures in BCGFileEncryptionException, so the
 * COM-visible methods report problems through errorMessage and a false result instead of throwing.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using torneTec.RealTimeTesting.RealTimeTestManagerServer.BelsaVel.Properties;

namespace torneTec.RealTimeTesting.RealTimeTestManagerServer.BelsaVel
{
    /// <summary>
    /// This class contains the methods to check and to sign a BCG file.
    /// </summary>
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [ComVisible(true), ComDefaultInterface(typeof(IBcgFileEncryption))]
    public class BCGFileEncryption : IBcgFileEncryption
    {
        #region BCGFileEncryption

        /// <summary>
        /// Initializes a new instance of the <see cref="BCGFileEncryption"/> class.
        /// </summary>
        public BCGFileEncryption()
        {
        }

        #endregion BCGFileEncryption

        # region Private Fields

        /// <summary>
        /// the KeySize of RijndaelManaged
        /// </summary>
        private const int keySize = 256;
        
        /// <summary>
        /// the BlockSize of RijndaelManaged.
        /// </summary>
        private const int blockSize = 256;

        /// <summary>
        /// For converting a byte array to a hex string
        /// </summary>
        private static char[] hexDigits = {
                '0', '1', '2', '3', '4', '5', '6', '7',
                '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'};

        # endregion Private Fields

        #region IBcgFileEncryption Members

        /// <summary>
        /// Checks a BCG file.
        /// </summary>
        /// <param name="bcgFileName">the BCG file name</param>
        /// <param name="fullKey">the private key</param>
        /// <param name="errorMessage">an error message</param>
        /// <returns>a value indicating whether the function succeeded</returns>
        public bool Check(string bcgFileName, string fullKey, out string errorMessage)
        {
            // errorMessage stays empty on success; every failure path below sets it and returns
            // false rather than letting an exception escape.
            errorMessage = "";
            ZipFile zipFile = null;
            Stream inputStream = null;
            StreamReader sr = null;

            try
            {
                if (File.Exists(bcgFileName))
                {
                    // The archive is opened read-only with FileShare.Read, so other readers are
                    // not blocked; the finally block closes it on every path.
                    zipFile = new ZipFile(new FileStream(bcgFileName, FileMode.Open, FileAccess.Read, FileShare.Read));

                    // Without the signature entry the archive counts as unsigned, which is
                    // reported apart from a signature mismatch.
                    ZipEntry zipEntry = zipFile.GetEntry(Resources.SignFileName);

                    if (zipEntry == null)
                    {
                        errorMessage = string.Format(Resources.BcgFileNotSigned, bcgFileName);
                        return false;
                    }

                    inputStream = zipFile.GetInputStream(zipEntry);
                    sr = new StreamReader(inputStream);
                    String md5String = sr.ReadToEnd();
                    // The key derived from fullKey reproduces SignFile's lines only when fullKey
                    // and the signing key string give the same 16 characters after truncation and
                    // padding; otherwise decryption throws, caught below, or yields lines that
                    // will not match.
                    string[] currentBCGFileMD5 = DecryptString(md5String, fullKey);

                    bool itemFound;

                    // First pass: every entry except the signature must appear in the list with
                    // its current hash, so an added or altered entry fails the check.
                    foreach (ZipEntry item in zipFile)
                    {
                        itemFound = false;
                        if (item.Name != zipEntry.Name)
                        {
                            // The line is rebuilt in the same 'name:lowercase hex MD5' form
                            // SignFile wrote, so a plain string comparison is enough.
                            string singleMD5String = item.Name + ":" + GenerateMD5forZipEntry(zipFile, item);
                            for (int i = 0; i < currentBCGFileMD5.Length; i++)
                            {
                                if (currentBCGFileMD5[i].Equals(singleMD5String))
                                {
                                    itemFound = true;
                                    break;
                                }
                            }

                            if (!itemFound)
                            {
                                errorMessage = string.Format(Resources.SignedWrong, bcgFileName);
                                return false;
                            }
                        }
                    }

                    // Second pass: catches entries that were signed but have since been removed
                    // from the archive.
                    foreach (string signedMD5 in currentBCGFileMD5)
                    {
                        // The name is cut at the last colon because the hex hash holds none while
                        // a name might, e.g. 'a:b.py:<32 hex digits>' gives 'a:b.py'. FindEntry
                        // with ignoreCase false needs the exact case, and a line without a colon
                        // makes Substring throw, ending in the general catch.
                        if (zipFile.FindEntry(signedMD5.Substring(0, signedMD5.LastIndexOf(':')), false) < 0)
                        {
                            errorMessage = string.Format(Resources.SignedWrong, bcgFileName);
                            return false;
                        }
                    }

                    // Reached only when both passes succeed; an archive holding just a signature
                    // with an empty list also passes.
                    return true;
                }
                else
                {
                    errorMessage = string.Format(Resources.NoBcgFileFound, bcgFileName);
                    return false;
                }
            }
            catch (BCGFileEncryptionException err)
            {
                // The helpers always wrap the cause as InnerException, so its message is appended
                // for detail.
                errorMessage = err.Message + Resources.ReturnLine + err.InnerException.Message + Resources.ReturnLine + bcgFileName;
                return false;
            }
            catch (CryptographicException err)
            {
                errorMessage = err.Message;
                return false;
            }
            catch (Exception err)
            {
                errorMessage = err.Message + Resources.ReturnLine + bcgFileName;
                return false;
            }
            finally
            {
                // The reader is closed first, then its entry stream, then the archive, so nothing
                // outlives the ZipFile it reads from.
                if (sr != null)
                {
                    sr.Close();
                }
                if (inputStream != null)
                {
                    inputStream.Close();
                }
                if (zipFile != null)
                {
                    zipFile.Close();
                }
            }
        }

        /// <summary>
        /// Writes to the event log.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="message">The message.</param>
        /// <param name="ex">the exception info</param>
        public static void WriteToEventLog(string source, string message, Exception ex)
        {
            string eventDetails = message;
            if (ex != null)
            {
                // Only the stack trace is appended, not the exception's message, so callers must
                // put any message they need into message.
                eventDetails += System.Environment.NewLine + ex.StackTrace;
            }
            if (!System.Diagnostics.EventLog.SourceExists(source))
            {
                // A missing source is registered under the Application log; registering a source
                // needs administrative rights.
                System.Diagnostics.EventLog.CreateEventSource(source, "Application");
            }
            using (System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog())
            {
                eventLog.Source = source;
                eventLog.WriteEntry(eventDetails);
            }
        }

        /// <summary>
        /// Signs a BCG file.
        /// </summary>
        /// <param name="bcgFileName">the BCG file name</param>
        /// <param name="publicKey">the public key</param>
        /// <param name="errorMessage">an error message</param>
        /// <returns>a value indicating whether the function succeeded</returns>
        public bool SignFile(string bcgFileName, string publicKey, out string errorMessage)
        {
            errorMessage = "";
            string publicString = "";
            string md5, tempFileName = null, currentName;
            ZipFile zipFile = null;
            ZipOutputStream outputStream = null;

            try
            {
                if (File.Exists(bcgFileName))
                {
                    StringBuilder tFile = new StringBuilder();
                    // The temporary copy is named after the original with a trailing 't' in the
                    // temp folder, e.g. 'x.bcg' becomes '<temp>x.bcgt'. Path.GetTempPath ends with
                    // a separator, so plain concatenation works.
                    tFile.AppendFormat("{0}{1}t", Path.GetTempPath(), Path.GetFileName(bcgFileName));

                    tempFileName = tFile.ToString();

                    zipFile = new ZipFile(new FileStream(bcgFileName, FileMode.Open, FileAccess.Read, FileShare.Read));
                    // FileMode.Create overwrites any temporary file of the same name left from an
                    // earlier run.
                    outputStream = new ZipOutputStream(new FileStream(tempFileName, FileMode.Create)); 
                    foreach (ZipEntry item in zipFile)
                    {
                        // An existing signature entry is dropped, so re-signing replaces it
                        // instead of hashing and copying it.
                        if (item.Name != Resources.SignFileName)
                        {
                            // Each line is 'name:hash' with a lowercase hex MD5. Lines are joined
                            // with Resources.ReturnLine, which DecryptString later splits on.
                            md5 = item.Name + ":" + GenerateMD5forZipEntry(zipFile, item);

                            publicString += md5 + Resources.ReturnLine;

                            Stream inputStream = zipFile.GetInputStream(item);

                            // Passing the source entry reuses its name and metadata for the copy;
                            // the data is streamed through a 4 KB buffer.
                            outputStream.PutNextEntry(item);

                            StreamUtils.Copy(inputStream, outputStream, new byte[4096]);

                            outputStream.CloseEntry();
                            inputStream.Close();
                        }
                    }

                    // The whole list is encrypted in one call, and the result is uppercase hex
                    // text, so turning it into entry bytes does not depend on the code page.
                    md5 = EncryptString(publicString, publicKey);
                    ZipEntry ent = new ZipEntry(Resources.SignFileName);

                    // The signature entry is written last, after all copied entries.
                    outputStream.PutNextEntry(ent);
                    byte[] buffer = ZipConstants.ConvertToArray(md5);
                    outputStream.Write(buffer, 0, buffer.Length);
                    outputStream.CloseEntry();

                    // Both archives must be closed before the files are moved; nulling them keeps
                    // the finally block from closing them twice.
                    outputStream.Close();
                    outputStream = null;

                    zipFile.Close();
                    zipFile = null;

                    tFile = new StringBuilder();
                    // The original is kept in the temp folder with Resources.BackupExt appended.
                    // An older backup of that name is deleted first because File.Move fails when
                    // the target exists.
                    tFile.AppendFormat("{0}{1}{2}", Path.GetTempPath(), Path.GetFileName(bcgFileName), Resources.BackupExt);

                    currentName = tFile.ToString();
                    if (File.Exists(currentName))
                    {
                        File.Delete(currentName);
                    }
                    // The original must be moved away before the signed copy can take its name.
                    File.Move(bcgFileName, currentName);
                    File.Move(tempFileName, bcgFileName);

                    return true;
                }
                else
                {
                    errorMessage = string.Format(Resources.NoBcgFileFound, bcgFileName);
                    return false;
                }
            }
            catch (BCGFileEncryptionException err)
            {
                errorMessage = err.Message + Resources.ReturnLine + err.InnerException.Message;
                return false;
            }
            catch (CryptographicException err)
            {
                errorMessage = err.Message;
                return false;
            }
            catch (Exception err)
            {
                errorMessage = err.Message;
                return false;
            }
            finally
            {
                if (outputStream != null)
                {
                    outputStream.Close();
                }
                if (zipFile != null)
                {
                    zipFile.Close();
                }
                // After a successful move the temporary file no longer exists; this removes a
                // partial copy left when a step before the moves failed.
                if (File.Exists(tempFileName))
                {
                    File.Delete(tempFileName);
                }
            }
        }

        /// <summary>
        /// Gets the version of Python.
        /// </summary>
        /// <param name="bcgFileName">the BCG file name</param>
        /// <param name="pythonVersion">the version number of Python</param>
        /// <param name="errorMessage">an error message</param>
        /// <returns>a value indicating whether the function succeeded</returns>
        public bool GetPythonVersion(string bcgFileName, out string pythonVersion, out string errorMessage)
        {
            // Callers see '2.4' whenever the method returns false, since pythonVersion is
            // overwritten only on success.
            pythonVersion = "2.4";
            errorMessage = "";
            ZipFile zipFile = null;
            Stream inputStream = null;
            StreamReader sr = null;

            try
            {
                if (File.Exists(bcgFileName))
                {
                    zipFile = new ZipFile(new FileStream(bcgFileName, FileMode.Open, FileAccess.Read, FileShare.Read));

                    ZipEntry zipEntry = zipFile.GetEntry(Resources.VersionFileName);

                    if (zipEntry == null)
                    {
                        errorMessage = string.Format(Resources.BcgFileHasNoVersion, bcgFileName);
                        return false;
                    }

                    inputStream = zipFile.GetInputStream(zipEntry);
                    sr = new StreamReader(inputStream);
                    String version = sr.ReadToEnd();

                    // Takes everything after the second space, e.g. 'Python version 2.5' gives
                    // '2.5' (spaces at 6 and 14, start 15). With fewer than two spaces IndexOf
                    // yields -1, so the start is 0 and the whole text is returned; trailing line
                    // breaks are kept.
                    pythonVersion = version.Substring((version.IndexOf(" ", version.IndexOf(" ") + 1)) + 1);
                    return true;
                }
                else
                {
                    errorMessage = string.Format(Resources.NoBcgFileFound, bcgFileName);
                    return false;
                }
            }
            catch (BCGFileEncryptionException err)
            {
                errorMessage = "Error: " + err.Message + Resources.ReturnLine + err.InnerException.Message + Resources.ReturnLine + bcgFileName;
                return false;
            }
            catch (CryptographicException err)
            {
                errorMessage = err.Message;
                return false;
            }
            catch (Exception err)
            {
                errorMessage = "Error: " + err.Message + Resources.ReturnLine + bcgFileName;
                return false;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
                if (inputStream != null)
                {
                    inputStream.Close();
                }
                if (zipFile != null)
                {
                    zipFile.Close();
                }
            }
        }
        #endregion IBcgFileEncryption Members

        #region Private Methods

        /// <summary>
        /// Generates the MD5 for zip entry.
        /// </summary>
        /// <param name="zipFile">the zip file</param>
        /// <param name="zipEntry">the zip entry</param>
        /// <returns>a string</returns>
        private static string GenerateMD5forZipEntry(ZipFile zipFile, ZipEntry zipEntry)
        {
            Stream entryStream = null;
            MemoryStream outputStream = new MemoryStream();

            try
            {
                entryStream = zipFile.GetInputStream(zipEntry);

                // The entry is decompressed fully into memory before hashing, so memory use grows
                // with the entry's size.
                StreamUtils.Copy(entryStream, outputStream, new byte[1024]);

                MD5 md = new MD5CryptoServiceProvider();
                // The digest is returned as lowercase hex through ByteArrayToHexString; 16 bytes
                // give 32 characters.
                return ByteArrayToHexString(md.ComputeHash(outputStream.GetBuffer()));
            }
            catch (CryptographicException err)
            {
                // Every failure, cryptographic or not, becomes a BCGFileEncryptionException with
                // the cause as InnerException, which the public methods' catch blocks read.
                throw new BCGFileEncryptionException(Resources.CannotCreateMd5, err); 
            }
            catch (Exception err)
            {
                throw new BCGFileEncryptionException(Resources.CannotCreateMd5, err);
            }
            finally
            {
                if (outputStream != null)
                {
                    outputStream.Close();
                }
                if (entryStream != null)
                {
                    entryStream.Close();
                }
            }
        }

        /// <summary>
        /// Gets key by the key string
        /// </summary>
        /// <param name="keyString">key string</param>
        /// <returns>a byte array</returns>
        private static Byte[] GetKeyByKeyString(string keyString)
        {
            try
            {
                // The key string is forced to exactly 16 characters, and UTF-16 encoding turns
                // them into 32 bytes, the 256 bits that keySize and blockSize call for.
                int strLen = 16;

                if (keyString.Length > strLen)
                {
                    keyString = keyString.Substring(0, strLen);
                }

                if (keyString.Length < strLen)
                {
                    // E.g. 'abc' becomes 'abc' plus 13 '#' characters. A longer string keeps only
                    // its first 16 characters, so strings sharing that prefix give the same key.
                    keyString = keyString.PadRight(strLen, '#');
                }

                // A null keyString fails on Length and comes back as a BCGFileEncryptionException.
                return (Encoding.Unicode.GetBytes(keyString));
            }
            catch (CryptographicException err)
            {
                throw new BCGFileEncryptionException(Resources.KeyByKeyString, err); 
            }
            catch (Exception err)
            {
                throw new BCGFileEncryptionException(Resources.KeyByKeyString, err);
            }
        }

        /// <summary>
        /// Gets the IV by key string
        /// </summary>
        /// <param name="keyString">key string</param>
        /// <returns>a byte array</returns>
        private static Byte[] GetIVByKeyString(string keyString)
        {
            // The IV is the same 32 bytes as the key, which fits because a 256-bit block needs a
            // 32-byte IV.
            return (GetKeyByKeyString(keyString));
        }

        /// <summary>
        /// encrypts a string
        /// </summary>
        /// <param name="keyString">the key string</param>
        /// <param name="inputString">the string that should encrypt</param>
        /// <returns>the encrypt string</returns>
        private static string EncryptString(string inputString, string keyString)
        {
            MemoryStream inputStream = null;
            MemoryStream outStream = null;
            CryptoStream outputStream = null;

            try
            {
                string cipherString = "";
                byte[] key;
                byte[] initVector;
                byte[] memoryStreamBytes;
                int data;

                key = GetKeyByKeyString(keyString);
                initVector = GetIVByKeyString(keyString);

                RijndaelManaged myRijndaelManaged = new RijndaelManaged();

                // Both sizes are set to 256 bits to match the 32-byte key and IV given to
                // CreateEncryptor.
                myRijndaelManaged.BlockSize = blockSize;
                myRijndaelManaged.KeySize = keySize;

                // The plaintext is encoded as UTF-16, so DecryptString must decode with
                // Encoding.Unicode as well.
                inputStream = new MemoryStream(Encoding.Unicode.GetBytes(inputString));
                outStream = new MemoryStream();

                outputStream = new CryptoStream(outStream, 
                    myRijndaelManaged.CreateEncryptor(key, initVector),
                    CryptoStreamMode.Write);

                // Bytes go through the encryptor one at a time; the CryptoStream collects them
                // into 32-byte blocks.
                while ((data = inputStream.ReadByte()) != -1)
                {
                    outputStream.WriteByte((byte)data);
                }

                // Closing the CryptoStream first writes the final padded block. ToArray still
                // works on a closed MemoryStream, so reading afterwards gets the whole cipher
                // text.
                outputStream.Close();
                outStream.Close();
                inputStream.Close();

                memoryStreamBytes = outStream.ToArray();

                foreach (byte item in memoryStreamBytes)
                {
                    // Each byte becomes two uppercase hex digits, so the text is twice the cipher
                    // length, e.g. 32 bytes give 64 characters.
                    cipherString += item.ToString("X2");
                }


                return cipherString;

            }
            catch (CryptographicException err)
            {
                throw new BCGFileEncryptionException(Resources.EncryptStringRes, err); 
            }
            catch (Exception err)
            {
                throw new BCGFileEncryptionException(Resources.EncryptStringRes, err);
            }
        }

        /// <summary>
        /// decrypts a string
        /// </summary>
        /// <param name="keyString">the key string</param>
        /// <param name="inputString">the string that should decrypt</param>
        /// <returns>an array, it contains the MD5 strings</returns>
        private static string[] DecryptString(string inputString, string keyString)
        {
            MemoryStream inputStream = null;
            MemoryStream outStream = null;
            CryptoStream cryptoStream = null;

            try
            {
                string plainString = "";
                byte[] key;
                byte[] initVector;
                byte[] memoryStreamBytes;
                int data;

                key = GetKeyByKeyString(keyString);
                initVector = GetIVByKeyString(keyString);

                RijndaelManaged myRijndaelManaged = new RijndaelManaged();

                myRijndaelManaged.BlockSize = blockSize;
                myRijndaelManaged.KeySize = keySize;

                inputStream = new MemoryStream();
                outStream = new MemoryStream();

                // The text is read two characters at a time as one hex byte, in either case. An
                // odd length makes Substring throw, which is wrapped below.
                for (int i = 0; i < inputString.Length; i = i + 2)
                {
                    inputStream.WriteByte(byte.Parse(inputString.Substring(i, 2), System.Globalization.NumberStyles.AllowHexSpecifier));
                }

                // Writing left the position at the end; without this rewind the decryptor would
                // read nothing.
                inputStream.Position = 0;

                cryptoStream = new CryptoStream(inputStream, 
                    myRijndaelManaged.CreateDecryptor(key, initVector),
                    CryptoStreamMode.Read);

                // Reading to the end makes the CryptoStream decrypt the last block and strip its
                // padding. A wrong key or altered text may throw CryptographicException here.
                while ((data = cryptoStream.ReadByte()) != -1)
                {
                    outStream.WriteByte((byte)data);
                }

                cryptoStream.Close();
                outStream.Close();
                inputStream.Close();

                memoryStreamBytes = outStream.ToArray();
                plainString = Encoding.Unicode.GetString(memoryStreamBytes);

                string[] separators = new string[] {Resources.ReturnLine};

                // RemoveEmptyEntries drops the empty piece after the trailing separator SignFile
                // appends, so only 'name:hash' lines remain; an empty list gives an empty array.
                return plainString.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            }
            catch (CryptographicException err)
            {
                throw new BCGFileEncryptionException(Resources.DecryptString, err); 
            }
            catch (Exception err)
            {
                throw new BCGFileEncryptionException(Resources.DecryptString, err);
            }
        }

        /// <summary>
        /// Converts a byte array to a hex string
        /// </summary>
        /// <param name="bytes">the byte array</param>
        /// <returns>a hex string</returns>
        private static String ByteArrayToHexString(byte[] bytes)
        {
            try
            {
                // Two characters per byte, high nibble first, e.g. 0xAB (171) gives 171>>4 = 10,
                // 'a', and 171&0xF = 11, 'b'.
                char[] arr = new char[bytes.Length * 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    int val = bytes[i];
                    arr[i * 2] = hexDigits[val >> 4];
                    arr[(i * 2) + 1] = hexDigits[val & 0xF];
                }
                return new String(arr);
            }
            catch (CryptographicException err)
            {
                throw new BCGFileEncryptionException(Resources.ByteArrayToHexString, err); 
            }
            catch (Exception err)
            {
                throw new BCGFileEncryptionException(Resources.ByteArrayToHexString, err);
            }
        }

        #endregion Private Methods
    }
}
