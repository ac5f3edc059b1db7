/*
 * Tests the library's sign, check, version and log jobs against small zip archives built in a
 * fresh temp folder. Each test builds archives with MakeArchive, which records their paths.
 * Dispose uses those paths to delete the folder and the backup copies that SignFile is expected to
 * leave in the temp directory, named as the archive name plus ".bs". ReadEntry reads one entry
 * back as text for the assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using torneTec.RealTimeTesting.RealTimeTestManagerServer.BelsaVel;
using Xunit;

namespace Tests
{
    public class BCGFileEncryptionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so a GUID-named folder per instance gives every test
        /// its own empty folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly List<string> archives = new List<string>();
        private readonly IBcgFileEncryption encryption = new BCGFileEncryption();

        public BCGFileEncryptionTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            foreach (string archive in archives)
            {
                // Backups sit directly in the temp directory, not in the folder, so they are
                // removed one by one. An unsigned archive has no backup, and File.Delete does
                // nothing when the file is missing.
                File.Delete(Path.GetTempPath() + Path.GetFileName(archive) + ".bs");
            }
        }

        /// <summary>Makes a zip file of entry names and texts, given in turn.</summary>
        private string MakeArchive(params string[] namesAndTexts)
        {
            // MakeArchive("a", "x", "b", "y") gives entries a and b holding "x" and "y", because
            // each even index is a name and the next index is its text.
            string fileName = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".bcg");
            archives.Add(fileName);
            // Disposing the ZipOutputStream finishes the archive and closes the file, so it is
            // complete on disk before the path is returned.
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(fileName)))
            {
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    byte[] text = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
                    zip.PutNextEntry(new ZipEntry(namesAndTexts[i]));
                    zip.Write(text, 0, text.Length);
                }
            }
            return fileName;
        }

        private static string ReadEntry(string fileName, string entryName)
        {
            // The archive is opened afresh on each read, so it reflects what the library last
            // wrote to disk.
            using (ZipFile zip = new ZipFile(fileName))
            using (StreamReader reader = new StreamReader(zip.GetInputStream(zip.GetEntry(entryName))))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void SignFileAddsTheSignatureAndKeepsTheOldFile()
        {
            string fileName = MakeArchive("main.py", "print(1)", "data.txt", "hello");
            // These bytes are taken before signing so the ".bs" backup can be compared with the
            // unsigned archive.
            byte[] oldFile = File.ReadAllBytes(fileName);
            string errorMessage;

            Assert.True(encryption.SignFile(fileName, "secret", out errorMessage));

            Assert.Equal("", errorMessage);
            // The backup path is built the same way Dispose builds it.
            Assert.Equal(oldFile, File.ReadAllBytes(Path.GetTempPath() + Path.GetFileName(fileName) + ".bs"));
            Assert.Equal("print(1)", ReadEntry(fileName, "main.py"));
            Assert.Equal("hello", ReadEntry(fileName, "data.txt"));
            Assert.NotEmpty(ReadEntry(fileName, "Signature.pubkey"));
            // Checking with the same key ties signing and checking together.
            Assert.True(encryption.Check(fileName, "secret", out errorMessage), errorMessage);
        }

        [Fact]
        public void SignFileSignsEntriesThatMoveInTheNewFile()
        {
            // the old signature is left out, so every entry after it sits elsewhere in the signed file
            string fileName = MakeArchive("Signature.pubkey", "stale", "main.py", "print(1)", "data.txt", "hello");
            string errorMessage;

            // The stale signature must not make signing fail.
            Assert.True(encryption.SignFile(fileName, "secret", out errorMessage), errorMessage);
            Assert.True(encryption.Check(fileName, "secret", out errorMessage), errorMessage);
        }

        [Fact]
        public void CheckRejectsAWrongKeyAndChangedAddedOrRemovedEntries()
        {
            string signed = MakeArchive("main.py", "print(1)", "data.txt", "hello");
            string errorMessage;
            Assert.True(encryption.SignFile(signed, "secret", out errorMessage), errorMessage);
            string signature = ReadEntry(signed, "Signature.pubkey");
            // The genuine signature is copied into archives that differ from the signed one by one
            // changed, added or removed entry, so each Check reads a valid signature over
            // different content.
            string changed = MakeArchive("main.py", "print(2)", "data.txt", "hello", "Signature.pubkey", signature);
            string added = MakeArchive("main.py", "print(1)", "data.txt", "hello", "new.py", "", "Signature.pubkey", signature);
            string removed = MakeArchive("main.py", "print(1)", "Signature.pubkey", signature);

            // A wrong key fails at decryption before any hash is compared, which is why its
            // message differs from the three content cases.
            Assert.False(encryption.Check(signed, "other key", out errorMessage));
            Assert.StartsWith("Error in DecryptString", errorMessage);
            Assert.False(encryption.Check(changed, "secret", out errorMessage));
            Assert.Equal("Md5 value has been changed.", errorMessage);
            Assert.False(encryption.Check(added, "secret", out errorMessage));
            Assert.Equal("Md5 value has been changed.", errorMessage);
            Assert.False(encryption.Check(removed, "secret", out errorMessage));
            Assert.Equal("Md5 value has been changed.", errorMessage);
        }

        [Fact]
        public void CheckRejectsAnUnsignedFile()
        {
            string fileName = MakeArchive("main.py", "print(1)");
            string errorMessage;

            Assert.False(encryption.Check(fileName, "secret", out errorMessage));
            // An archive without Signature.pubkey is expected to fail with a message naming the
            // file.
            Assert.Equal("File '" + fileName + "' is not signed.", errorMessage);
        }

        [Fact]
        public void GetPythonVersionReadsTheTextAfterTheSecondSpace()
        {
            string pythonVersion, errorMessage;

            // Given "Python version 2.5", the expected result is "2.5", the text after the second
            // space.
            Assert.True(encryption.GetPythonVersion(MakeArchive("Version.pubkey", "Python version 2.5"), out pythonVersion, out errorMessage));
            Assert.Equal("2.5", pythonVersion);

            string fileName = MakeArchive("main.py", "print(1)");
            // Without a Version.pubkey entry the call fails but still sets pythonVersion to "2.4".
            Assert.False(encryption.GetPythonVersion(fileName, out pythonVersion, out errorMessage));
            Assert.Equal("2.4", pythonVersion);
            Assert.Equal("File '" + fileName + "' has no version.", errorMessage);
        }

        [Fact]
        public void EveryJobRejectsAMissingFile()
        {
            // The file is never created, so all three jobs must fail with the same message.
            string fileName = Path.Combine(folder, "missing.bcg");
            string expected = "File '" + fileName + "' does not exist.";
            string pythonVersion, errorMessage;

            Assert.False(encryption.SignFile(fileName, "secret", out errorMessage));
            Assert.Equal(expected, errorMessage);
            Assert.False(encryption.Check(fileName, "secret", out errorMessage));
            Assert.Equal(expected, errorMessage);
            Assert.False(encryption.GetPythonVersion(fileName, out pythonVersion, out errorMessage));
            Assert.Equal(expected, errorMessage);
        }

        [Fact]
        public void WriteToEventLogWritesTheMessageAndStackTrace()
        {
            // Mono's EventLog reads this variable, and "local:" plus a path makes it store entries
            // as files under the test folder, where the test can read them back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            Exception error;
            // Throwing and catching gives the exception a stack trace, since one that is only
            // constructed has none.
            try
            {
                throw new InvalidOperationException();
            }
            catch (InvalidOperationException err)
            {
                error = err;
            }

            BCGFileEncryption.WriteToEventLog("BcgTests", "signed test.bcg", error);

            string written = "";
            // All subfolders are searched because the layout under the folder is left to the event
            // log.
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                written += File.ReadAllText(file);
            }
            // The log text must hold the message, a newline, then the stack trace.
            Assert.Contains("signed test.bcg" + Environment.NewLine + error.StackTrace, written);
        }
    }
}
