using System.IO;
using Xunit;

namespace POSUpdate.Tests
{
    public class JobTests
    {
        [Fact]
        public void WithoutApplicationXmlTheAddressFailureIsLoggedAndShown()
        {
            using (Till till = new Till())
            {
                File.Delete(Path.Combine(till.Install, "Application.xml"));
                till.Run(string.Empty, "OK");
                Assert.Contains("获取网址失败！", till.Log);
            }
        }
    }
}
