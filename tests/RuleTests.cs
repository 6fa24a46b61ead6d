/*
 * Unit tests that call FrmMain's helpers and UnZipClass directly, without a server or dialogs:
 * string encryption round trips, reading and writing the ini, the version comparison and the
 * unpacking of the update zip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace POSUpdate.Tests
{
    public class RuleTests
    {
        [Fact]
        public void DecryptGivesBackWhatEncryptHid()
        {
            FrmMain form = new FrmMain(string.Empty);
            // Round trips mixed Chinese and ASCII text; an empty string maps to an empty string
            // both ways.
            Assert.Equal("思迅eShop商业4", form.Decrypt(form.Encrypt("思迅eShop商业4")));
            Assert.Equal(string.Empty, form.Encrypt(string.Empty));
            Assert.Equal(string.Empty, form.Decrypt(string.Empty));
        }

        [Fact]
        public void TheIniKeepsWhatIsWrittenAndGivesTheDefaultForWhatIsNot()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string ini = dir + "\\eShop4POS.ini";
            // The ini file does not exist yet, so the default is returned.
            Assert.Equal("20120101", FrmMain.GetLocalSysParam("pos", "posVersion", "20120101", ini));
            // A nonzero result means the write succeeded.
            Assert.NotEqual(0, FrmMain.SetLocalSysParam("pos", "posVersion", "V420130601", ini));
            // Section and key are matched case-insensitively: "POS" and "posversion" find what was
            // written as "pos" and "posVersion".
            Assert.Equal("V420130601", FrmMain.GetLocalSysParam("POS", "posversion", "20120101", ini));
            Assert.Equal("20120101", FrmMain.GetLocalSysParam("other", "posVersion", "20120101", ini));
            Assert.Equal("20120101", FrmMain.GetLocalSysParam("pos", "other", "20120101", ini));
            // Adding a second key to the section must leave the first key's value in place.
            FrmMain.SetLocalSysParam("pos", "other", "1", ini);
            Assert.Equal("V420130601", FrmMain.GetLocalSysParam("pos", "posVersion", "20120101", ini));
            Assert.Equal("1", FrmMain.GetLocalSysParam("pos", "other", "20120101", ini));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CheckVersionFindsTheServerNewerOnlyForAGreaterNumber()
        {
            FrmMain form = new FrmMain(string.Empty);
            // CheckVersion is not public, so it is reached by reflection; Invoke would wrap a
            // thrown exception, so the false results below show that bad input gives false rather
            // than throwing.
            MethodInfo check = typeof(FrmMain).GetMethod("CheckVersion", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<string, string, bool> newer = (server, local) => (bool)check.Invoke(form, new object[] { server, local });
            // The server's 420130601 beats the local 320130101, so the server is newer. Equal or
            // smaller numbers, a non-numeric "V4X" and a null server version all give false.
            Assert.True(newer("V420130601", "V320130101"));
            Assert.False(newer("V420130101", "V420130101"));
            Assert.False(newer("V420130101", "V420130601"));
            Assert.False(newer("V4X", "V420130101"));
            Assert.False(newer(null, "V420130101"));
        }

        [Fact]
        public void UnZipKeepsPosUpdateDropsTheFirstFolderAndSkipsEntriesOutsideTheFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string install = Path.Combine(dir, "install");
            Directory.CreateDirectory(install);
            File.WriteAllText(Path.Combine(install, "POSUpdate.exe"), "installed");
            string zipFile = Path.Combine(dir, "POSUpdate.zip");
            using (ZipArchive zip = new ZipArchive(File.Create(zipFile), ZipArchiveMode.Create))
            {
                // Entries at the root, two under POS with a backslash and a slash as separator,
                // and one whose path climbs out of the target folder.
                foreach (string name in new[] { "POS.net.exe", "POSUpdate.exe", "POS\\a.txt", "POS/b.txt", "x/../../outside.txt" })
                {
                    using (StreamWriter entry = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        entry.Write(name);
                    }
                }
            }
            UnZipClass.UnZip(zipFile, install, string.Empty);
            Assert.Equal("POS.net.exe", File.ReadAllText(Path.Combine(install, "POS.net.exe")));
            // POSUpdate.exe already in the folder keeps its content and is not overwritten by the
            // zip's copy.
            Assert.Equal("installed", File.ReadAllText(Path.Combine(install, "POSUpdate.exe")));
            // The leading POS folder is dropped for both separators, so the files land directly in
            // install.
            Assert.Equal("POS\\a.txt", File.ReadAllText(Path.Combine(install, "a.txt")));
            Assert.Equal("POS/b.txt", File.ReadAllText(Path.Combine(install, "b.txt")));
            // From install, x/../../ would resolve to dir, so that entry must not be written
            // there.
            Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
            Directory.Delete(dir, true);
        }
    }
}
