using System.IO;
using Xunit;

namespace POSUpdate.Tests
{
    public class RuleTests
    {
        [Fact]
        public void DecryptGivesBackWhatEncryptHid()
        {
            FrmMain form = new FrmMain(string.Empty);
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
            Assert.Equal("20120101", FrmMain.GetLocalSysParam("pos", "posVersion", "20120101", ini));
            Assert.NotEqual(0, FrmMain.SetLocalSysParam("pos", "posVersion", "V420130601", ini));
            Assert.Equal("V420130601", FrmMain.GetLocalSysParam("POS", "posversion", "20120101", ini));
            Assert.Equal("20120101", FrmMain.GetLocalSysParam("other", "posVersion", "20120101", ini));
            Assert.Equal("20120101", FrmMain.GetLocalSysParam("pos", "other", "20120101", ini));
            FrmMain.SetLocalSysParam("pos", "other", "1", ini);
            Assert.Equal("V420130601", FrmMain.GetLocalSysParam("pos", "posVersion", "20120101", ini));
            Assert.Equal("1", FrmMain.GetLocalSysParam("pos", "other", "20120101", ini));
            Directory.Delete(dir, true);
        }
    }
}
