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
    }
}
