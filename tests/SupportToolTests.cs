/*
 * Exercises the support-tool side of ISolve through TestHome. Advisor (OCA) file downloads come
 * from a LocalServer and are gated by a feature flag, a weekly stamp in registry.txt and audit
 * mode. Control Center and Easy Connect launch only as signed, installed programs. Support, manual
 * and pen visibility are read from per-language Contacts.xml files whose URLs are encrypted with
 * TestHome.Encrypt, and the tests also cover the flight data recorder and clearing post-run
 * options. Settings go through home.Set and fixtures through home.Write. Background work is
 * observed by polling with TestHome.WaitFor or by fixed sleeps before asserting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SolveAPI.Entities;
using Xunit;

namespace SolveBL.Tests
{
    public class SupportToolTests
    {
        /// <summary>
        /// {0} is a language tag such as en-US or fr-FR. The visibility checks read the file under
        /// this path.
        /// </summary>
        private const string Contacts = "ProgramData/PELVOVANCare/Contact/LangRegion/{0}/Contacts.xml";
        /// <summary>
        /// {0} is filled with "64" or "32" from the OS bitness so the single advisor matches the
        /// test machine's Arch.
        /// </summary>
        private const string NewAdvisors = "<Advisors><Advisor OS=\".*\" Arch=\"{0}\" Type=\"Advisor\" FileName=\"bt.msi\"><Category>Network</Category><Title>Bluetooth</Title></Advisor></Advisors>";

        [Fact]
        public void UpdatingTheAdvisorFileDownloadsItForTheModelAfterAWeek()
        {
            using (LocalServer server = new LocalServer())
            using (TestHome home = new TestHome())
            {
                // Only this path, carrying the model name PVN-T14A, is served, so a download
                // proves the module asked for the model's file.
                server.Files["/advisors/PVN-T14A.xml"] = System.Text.Encoding.UTF8.GetBytes(string.Format(NewAdvisors, Environment.Is64BitOperatingSystem ? "64" : "32"));
                home.Set("SelfHealServer", server.Url + "advisors");
                home.Write("ProgramData/PELVOVANCare/OCA.xml", "<Advisors />");
                // The stamp lies far in the past, so the weekly check is due. Success shows as
                // today's date written back into registry.txt and Bluetooth listed under Network.
                home.Write("registry.txt", "LastCheckForSonyAdvisorsUpdate=2026/01/01 10:00:00\n");

                home.Solve.UpdateOCAFiles();

                Assert.True(TestHome.WaitFor(() => File.ReadAllText(home.Path("registry.txt")).Contains(DateTime.Now.ToString("yyyy/MM/dd"))));
                Assert.Equal("Bluetooth", home.Entities("Network")[0].Name);
            }
        }

        [Fact]
        public void AdvisorFileUpdatesWaitForTheFeatureTheWeekAndUseTheFieldInAuditMode()
        {
            using (LocalServer server = new LocalServer())
            using (TestHome home = new TestHome())
            {
                server.Files["/advisors/PVN-T14A.xml"] = System.Text.Encoding.UTF8.GetBytes("<Advisors />");
                home.Set("SelfHealServer", server.Url + "advisors");
                // A Features value without the advisors flag makes no request. The next call has
                // the flag but a stamp only six days old, still under a week, so it makes none
                // either. The one-second sleep gives any background download time to reach
                // server.Requests.
                home.Set("Features", "Backstage");
                home.Solve.UpdateOCAFiles();
                home.Set("Features", "SonyAdvisors");
                home.Write("registry.txt", "LastCheckForSonyAdvisorsUpdate=" + DateTime.Now.AddDays(-6).ToString("yyyy/MM/dd HH:mm:ss") + "\n");
                home.Solve.UpdateOCAFiles();
                Thread.Sleep(1000);
                Assert.Empty(server.Requests);

                // Audit mode skips the week: one request arrives and OCA.xml is written. A second
                // call half a second later makes no new request. Today's date never reaches
                // registry.txt, so audit-mode downloads leave the stamp untouched.
                home.Set("AuditMode", "true");
                home.Solve.UpdateOCAFiles();
                Assert.True(TestHome.WaitFor(() => server.Requests.Count == 1 && File.Exists(home.Path("ProgramData/PELVOVANCare/OCA.xml"))));
                Thread.Sleep(500);
                home.Solve.UpdateOCAFiles();
                Thread.Sleep(1000);
                Assert.Single(server.Requests);
                Assert.DoesNotContain(DateTime.Now.ToString("yyyy/MM/dd"), File.ReadAllText(home.Path("registry.txt")));
            }
        }

        [Fact]
        public void ControlCenterAndEasyConnectLaunchOnlyWhenSignedAndInstalled()
        {
            using (TestHome home = new TestHome())
            {
                // ControlCenter gets a signed copy and EasyConnect is plain text. Both count as
                // installed, but only the signed one runs: VCCFinishEvent fires and ran.txt
                // records it, while VECFinishEvent stays unset after two seconds.
                home.WriteSignedProgram("ProgramFiles/PELVOVANCare/ControlCenter.exe");
                home.Write("ProgramFiles/PELVOVANCare/EasyConnect.exe", "unsigned");
                ManualResetEvent vccFinished = new ManualResetEvent(false);
                ManualResetEvent vecFinished = new ManualResetEvent(false);
                home.Solve.VCCFinishEvent += () => vccFinished.Set();
                home.Solve.VECFinishEvent += () => vecFinished.Set();

                Assert.True(home.Solve.IsVCCInstalled());
                home.Solve.LaunchVCC();
                Assert.True(vccFinished.WaitOne(20000));
                Assert.Contains("ControlCenter.exe", File.ReadAllText(home.Path("ran.txt")));

                Assert.True(home.Solve.IsVECInstalled());
                home.Solve.LaunchVEC();
                Assert.False(vecFinished.WaitOne(2000));
                // Pointing EasyConnectPath at a backslash path with no file behind it makes
                // IsVECInstalled false.
                home.Set("EasyConnectPath", "ProgramFiles\\Gone.exe");
                Assert.False(home.Solve.IsVECInstalled());
            }
        }

        [Fact]
        public void SupportUrlComesFromTheFirstValidContactsFileAndGetsTheModel()
        {
            using (TestHome home = new TestHome())
            {
                // Without any Contacts file, support is hidden.
                Assert.False(home.Solve.IsSupportVisible());
                // The en-US file has no usable section, so the lookup falls through to the
                // RegionDefaultLanguage, fr-FR. There the *model* token in the URL becomes
                // PVNT14A, the model name without its hyphen.
                home.Write(string.Format(Contacts, "en-US"), "<Contacts><Unknown /></Contacts>");
                home.Set("RegionDefaultLanguage", "fr-FR");
                home.Write(string.Format(Contacts, "fr-FR"), ContactsXml("eSupport.png", "http://127.0.0.1/fr/*model*"));
                Assert.True(home.Solve.IsSupportVisible());
                home.Solve.LaunchSupport();
                Assert.Contains("[browser] http://127.0.0.1/fr/PVNT14A", home.Output);

                // Once en-US holds a well-formed item it is used instead of fr-FR, and its image
                // decides visibility: news.png hides support, support_icon.png shows it.
                home.Write(string.Format(Contacts, "en-US"), ContactsXml("news.png", "http://127.0.0.1/news"));
                Assert.False(home.Solve.IsSupportVisible());
                home.Write(string.Format(Contacts, "en-US"), ContactsXml("support_icon.png", "http://127.0.0.1/us"));
                Assert.True(home.Solve.IsSupportVisible());
            }
        }

        [Fact]
        public void TheManualIsVisibleWhenOneOfItsPathsExists()
        {
            using (TestHome home = new TestHome())
            {
                // A Contacts file without a MyPELVOVAN Manual item keeps the manual hidden.
                home.Write(string.Format(Contacts, "en-US"), ContactsXml("support_icon.png", "http://127.0.0.1/us"));
                Assert.False(home.Solve.IsPELVOVANManualVisible());

                // The manual URL names Manual\Manual.exe, which does not exist yet, so the manual
                // stays hidden. Each source below is then set alone and cleared again: the
                // ManualFilePath setting, the launcher app path pointing at a real file, and the
                // relative path under ProgramFiles64.
                home.Write(string.Format(Contacts, "en-US"), ContactsXml("support_icon.png", "http://127.0.0.1/us", "Manual\\Manual.exe"));
                Assert.False(home.Solve.IsPELVOVANManualVisible());
                home.Set("ManualFilePath", "Manual.pdf");
                Assert.True(home.Solve.IsPELVOVANManualVisible());
                home.Set("ManualFilePath", "");

                home.Set("AppPath.PELVOVANManualLauncher", home.Write("Launcher/ManualLauncher.exe", "x"));
                Assert.True(home.Solve.IsPELVOVANManualVisible());
                home.Set("AppPath.PELVOVANManualLauncher", "");

                home.Write("ProgramFiles64/Manual/Manual.exe", "x");
                Assert.True(home.Solve.IsPELVOVANManualVisible());
            }
        }

        [Fact]
        public void PenSupportNeedsTheTroubleshooterSectionAndAPen()
        {
            using (TestHome home = new TestHome())
            {
                // Pen support needs both a TroubleshooterSection element in Contacts and
                // PenSupported=true; dropping either makes it false.
                home.Set("PenSupported", "true");
                home.Write(string.Format(Contacts, "en-US"), "<Contacts />");
                Assert.False(home.Solve.IsSupportPen());
                home.Write(string.Format(Contacts, "en-US"), "<Contacts><TroubleshooterSection /></Contacts>");
                Assert.True(home.Solve.IsSupportPen());
                home.Set("PenSupported", "false");
                Assert.False(home.Solve.IsSupportPen());
            }
        }

        [Fact]
        public void TheFlightDataRecorderRunsWhenSigned()
        {
            using (TestHome home = new TestHome())
            {
                // The unsigned recorder does not run, and its ProgramData folder is not created.
                // The signed copy runs and leaves both ran.txt and that folder.
                home.Write("ProgramFiles/PELVOVANCare/FDR/FlightDataRecorder.exe", "unsigned");
                home.Solve.RunFlightDataRecorder();
                Thread.Sleep(1000);
                Assert.False(Directory.Exists(home.Path("ProgramData/PELVOVANCare/FDR")));

                home.WriteSignedProgram("ProgramFiles/PELVOVANCare/FDR/FlightDataRecorder.exe");
                home.Solve.RunFlightDataRecorder();
                Assert.True(TestHome.WaitFor(() => File.Exists(home.Path("ran.txt")) && File.ReadAllText(home.Path("ran.txt")).Contains("FlightDataRecorder.exe")));
                Assert.True(Directory.Exists(home.Path("ProgramData/PELVOVANCare/FDR")));
            }
        }

        [Fact]
        public void ClearingThePostListEmptiesTheOptionsOfTheLastRun()
        {
            using (TestHome home = new TestHome())
            {
                // The last Input troubleshooter's run yields three post-run options. ClearPostList
                // empties that same collection, which the assert reads through the reference kept
                // in result.
                SolveEventArgs result = home.Run(home.Entities("Input").Last());
                Assert.Equal(3, result.PostRunOptions.Count);

                home.Solve.ClearPostList();

                Assert.Empty(result.PostRunOptions);
            }
        }

        /// <summary>
        /// Builds a Contacts document with an OnTheWeb/Web item holding the image name and the
        /// support URL, plus an optional MyPELVOVAN/Manual item. URL values are Base64 text from
        /// TestHome.Encrypt, so the code under test has to decrypt them.
        /// </summary>
        private static string ContactsXml(string image, string supportUrl, string manualUrl = null)
        {
            return "<Contacts><Section Key=\"OnTheWeb\"><Item Id=\"Web\"><Image Value=\"" + image + "\" /><Url Value=\"" + TestHome.Encrypt(supportUrl) + "\" /></Item></Section>"
                + (manualUrl == null ? string.Empty : "<Section Key=\"MyPELVOVAN\"><Item Id=\"Manual\"><Url Value=\"" + TestHome.Encrypt(manualUrl) + "\" /></Item></Section>")
                + "</Contacts>";
        }
    }
}
