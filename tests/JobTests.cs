using System.Diagnostics;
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
                // Without Application.xml the updater has no server address; "OK" closes the error
                // dialog it shows.
                File.Delete(till.Installed("Application.xml"));
                till.Run(string.Empty, "OK");
                Assert.Contains("获取网址失败！", till.Log);
            }
        }

        [Fact]
        public void AnInstallAsNewAsTheServerStartsThePosProgramWithoutAsking()
        {
            using (Till till = new Till())
            {
                // With the installed program the same as the served one the versions match, so no
                // dialog appears (button null) and the zip is never fetched.
                File.Copy(till.Served("POS.net.exe"), till.Installed("POS.net.exe"), true);
                till.Serve();
                till.Run(string.Empty, null);
                Assert.Contains("POS机启动...", till.Log);
                Assert.True(Till.Shows("POS.net V420130601"));
                Assert.DoesNotContain("POSUpdate.zip", till.Requests);
            }
        }

        [Fact]
        public void ANewerVersionOnTheServerIsInstalledOnYesAndNotOnNo()
        {
            using (Till till = new Till())
            {
                till.Serve();
                // "No" keeps the installed V420130101 program, whose window then shows; the second
                // run answers "Yes" to the same offer.
                till.Run(string.Empty, "No");
                Assert.True(Till.Shows("POS.net V420130101"));
                Assert.DoesNotContain("POSUpdate.zip", till.Requests);
                till.Run(string.Empty, "Yes");
                AssertUpdated(till);
            }
        }

        [Fact]
        public void AnUnfinishedUpgradeRecordedInTheIniIsOfferedAgain()
        {
            using (Till till = new Till())
            {
                File.Copy(till.Served("POS.net.exe"), till.Installed("POS.net.exe"), true);
                // The program file already matches the server, but the ini records the older
                // V420130101, and this alone leads to the offer, the download and the update.
                File.WriteAllText(till.Installed("eShop4POS.ini"), "[pos]\r\nposVersion=V420130101\r\n");
                till.Serve();
                till.Run(string.Empty, "Yes");
                AssertUpdated(till);
            }
        }

        [Fact]
        public void TheServerAddressAsArgumentClosesThePosProgramAndUpdatesWithoutAsking()
        {
            using (Till till = new Till())
            {
                // Under Mono a managed program's process is named mono-sgen: a copy of sleep named POS.net stands for it.
                string posNet = Path.Combine(till.Dir, "POS.net");
                File.Copy("/bin/sleep", posNet);
                // The argument 60 keeps the copy running long enough for the updater, given the
                // server address as its argument, to find and close it.
                Process running = Till.Exec(posNet, "60", null);
                till.Serve();
                till.Run(till.Url, null);
                Assert.True(running.HasExited);
                AssertUpdated(till);
            }
        }

        [Fact]
        public void AVersionOrZipMissingOnTheServerFailsWithItsReason()
        {
            using (Till till = new Till())
            {
                File.Delete(till.Served("POS.net.exe"));
                till.Serve();
                till.Run(string.Empty, "OK");
                Assert.Contains("获取服务器最新版号失败！", till.Log);
                // Passing the address skips the version check and goes straight to the download,
                // which now gets a 404 that reaches the log.
                File.Delete(till.Served("POSUpdate.zip"));
                till.Run(till.Url, "OK");
                Assert.Contains("404", till.Log);
            }
        }

        /// <summary>
        /// An update means the zip was requested, the program now equals the served one, the
        /// running POSUpdate.exe was not replaced by the zip's copy, the ini holds the new version
        /// and the new program started.
        /// </summary>
        static void AssertUpdated(Till till)
        {
            Assert.Contains("GET POS/POSUpdate.zip", till.Requests);
            Assert.Equal(File.ReadAllBytes(till.Served("POS.net.exe")), File.ReadAllBytes(till.Installed("POS.net.exe")));
            Assert.NotEqual(File.ReadAllBytes(Path.Combine(till.Dir, "zip", "POSUpdate.exe")), File.ReadAllBytes(till.Installed("POSUpdate.exe")));
            Assert.Contains("posVersion=V420130601", File.ReadAllText(till.Installed("eShop4POS.ini")));
            Assert.True(Till.Shows("POS.net V420130601"));
        }
    }
}
