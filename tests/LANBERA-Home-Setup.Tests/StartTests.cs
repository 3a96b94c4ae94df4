using System;
using System.IO;
using Xunit;

namespace DeviceSetup.Tests
{
    public class StartTests
    {
        [Fact]
        public void InstallAndRestoreStopAtTheRiskNoticeUntilItsVersionIsAccepted()
        {
            Environment.SetEnvironmentVariable("LANBERA_TVBOX", null);
            string home = Run.NewHome();
            string report;
            Assert.Equal(3, Run.Program(home, out report, null, "--install", "10.0.0.2"));
            Assert.Contains(RiskNotice.GetText("body").Split('\n')[0], report);
            Assert.Contains("Required: --accept-risk=" + RiskNotice.Version, report);
            Assert.Equal(3, Run.Program(home, out report, null, "--restore", "10.0.0.2", "--accept-risk=0"));
            Assert.Equal(1, Run.Program(home, out report, null, "--restore", "10.0.0.2", "--accept-risk=" + RiskNotice.Version));
            Assert.DoesNotContain("Required: --accept-risk", report);
        }

        [Fact]
        public void LanguageChoiceIsSavedAndLoadedAgain()
        {
            string root = Run.NewHome();
            try
            {
                Localizer.LoadLanguage(root);
                Localizer.SaveLanguage("uk");
                Assert.Equal("uk", File.ReadAllText(Path.Combine(root, "language.txt")));
                Localizer.CurrentLanguage = "en";
                Localizer.LoadLanguage(root);
                Assert.Equal("uk", Localizer.CurrentLanguage);
                Assert.Equal("Продовжити", RiskNotice.GetText("continue"));
            }
            finally { Localizer.CurrentLanguage = "en"; }
        }
    }
}
