/*
 * Tests running OCA advisors, whose action is "OCA|" plus a file name or URL, through home.Run.
 * Each test pairs a LocalServer with a TestHome and points the DownloadServer setting at the
 * server. The tests cover where the download lands, the progress and lock output, each check that
 * ends a run early, and cancelling through the progress bar.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PELVOVANCareToolkit.ProgressBar;
using SolveAPI.Entities;
using Xunit;

namespace SolveBL.Tests
{
    public class OcaRunTests
    {
        /// <summary>
        /// Expected location of a downloaded wifi-fix.msi: under Update, in a folder named after
        /// the file without its extension.
        /// </summary>
        private const string Patch = "ProgramData/PELVOVANCare/Update/wifi-fix/wifi-fix.msi";

        [Fact]
        public void AnAdvisorIsDownloadedWithProgressUnderUpdate()
        {
            using (LocalServer server = new LocalServer())
            using (TestHome home = new TestHome())
            {
                // The bytes follow i mod 256, so a byte-by-byte compare catches chunks written out
                // of order. 300000 bytes span five server chunks.
                byte[] patch = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
                server.Files["/patches/wifi-fix.msi"] = patch;
                home.Set("DownloadServer", server.Url + "patches/");

                SolveEventArgs result = home.Run(Advisor("wifi-fix.msi"));

                Assert.Equal(patch, File.ReadAllBytes(home.Path(Patch)));
                Assert.Contains("[progress] 100%", home.Output);
                Assert.Contains("[status] external flag set", home.Output);
                Assert.Contains("[lock] External taken", home.Output);
                // The msi is plain bytes, and the run still ends with try-later even though the
                // file arrived whole.
                Assert.Equal(SolveEventArgs.SOLVE_WEB_FAILURE_TRY_LATER, result.SolveResult);

                server.Files["/patches/signed.exe"] = File.ReadAllBytes(home.WriteSignedProgram("signed.exe"));
                // Mono's WCF client throws in SolveAdminProxy.WaitForEvent; OnCompletedDownload swallows it.
                Assert.Equal(SolveEventArgs.SOLVE_SUCESS, home.Run(Advisor("signed.exe")).SolveResult);
            }
        }

        [Fact]
        public void AdvisorRunsStopOnConsentUacPowerSpaceAndDownloadFailures()
        {
            using (LocalServer server = new LocalServer())
            using (TestHome home = new TestHome())
            {
                server.Files["/patches/wifi-fix.msi"] = new byte[100000];
                home.Set("DownloadServer", server.Url + "patches/");
                TroubleshooterEntity advisor = Advisor("wifi-fix.msi");

                // Each setting is set to its failing value, checked, then restored, so only one
                // check fails at a time. With connections disallowed, the run reports success and
                // the server sees no request at all.
                home.Set("ConnectionAllowed", "false");
                Assert.Equal(SolveEventArgs.SOLVE_SUCESS, home.Run(advisor).SolveResult);
                Assert.Empty(server.Requests);
                home.Set("ConnectionAllowed", "true");

                // A user who is not an admin, with UAC off, gets the result that asks for UAC to
                // be turned on.
                home.Set("UserIsAdmin", "false");
                home.Set("UACEnabled", "false");
                Assert.Equal(SolveEventArgs.SOLVE_NEED_UAC_OPENNED, home.Run(advisor).SolveResult);
                home.Set("UACEnabled", "true");

                home.Set("PowerSource", "DC");
                Assert.Equal(SolveEventArgs.SOLVE_WEB_POWER_NOT_PLUGIN, home.Run(advisor).SolveResult);
                home.Set("PowerSource", "AC");

                // A HEAD length of 2^52 bytes exceeds any disk's free space, so the space check
                // fails before the download starts.
                server.HeadLength = 1L << 52;
                Assert.Equal(SolveEventArgs.SOLVE_WEB_SPACE_NOT_ENOUGH, home.Run(advisor).SolveResult);
                server.HeadLength = 0;

                home.Set("MeteredConnection", "true");
                Assert.Equal(SolveEventArgs.SOLVE_WEB_ON_A_PAY_CONNECTION, home.Run(advisor).SolveResult);
                home.Set("MeteredConnection", "false");

                // A file the server answers with 404 gives try-later and leaves no partial file
                // behind.
                Assert.Equal(SolveEventArgs.SOLVE_WEB_FAILURE_TRY_LATER, home.Run(Advisor("missing.msi")).SolveResult);
                Assert.False(File.Exists(home.Path("ProgramData/PELVOVANCare/Update/missing/missing.msi")));

                // Nothing is expected to listen on loopback port 1, so the connection fails and
                // the run reports no internet.
                home.Set("DownloadServer", "http://127.0.0.1:1/patches/");
                Assert.Equal(SolveEventArgs.SOLVE_WEB_NO_INTERNET, home.Run(advisor).SolveResult);
            }
        }

        [Fact]
        public void CancellingTheProgressBarStopsTheDownloadAndRemovesIt()
        {
            using (LocalServer server = new LocalServer())
            using (TestHome home = new TestHome())
            {
                // 2000000 bytes take 31 chunks at 100 ms each, about 3 seconds, so the cancel 300
                // ms after the bar appears lands mid-download.
                server.Files["/wifi-fix.msi"] = new byte[2000000];
                server.ChunkDelay = 100;
                // The cast reaches IsVisible, Cancel and Description, which the background thread
                // uses.
                ProgressData progress = (ProgressData)home.Container.GetExportedValue<IProgressData>();
                string description = null;
                // Polls until the bar shows, waits, then cancels and records the text the bar
                // shows after the cancel.
                new Thread(() =>
                {
                    while (!progress.IsVisible)
                    {
                        Thread.Sleep(20);
                    }
                    Thread.Sleep(300);
                    progress.Cancel();
                    description = progress.Description;
                }) { IsBackground = true }.Start();

                // A full URL as the file name is fetched as is, without the DownloadServer
                // setting.
                SolveEventArgs result = home.Run(Advisor(server.Url + "wifi-fix.msi"));

                Assert.Equal(SolveEventArgs.SOLVE_WEB_USER_CANCEL, result.SolveResult);
                // The description is set on the other thread, so the test waits for it before
                // checking it.
                TestHome.WaitFor(() => description != null);
                Assert.Contains("Cancelling the download...", description);
                Assert.False(File.Exists(home.Path(Patch)));
                Assert.False(Directory.Exists(home.Path("ProgramData/PELVOVANCare/Update/wifi-fix")));
            }
        }

        private static TroubleshooterEntity Advisor(string fileName)
        {
            // Builds an OCA entity; only the action's "OCA|" prefix and file name vary between
            // tests.
            return new TroubleshooterEntity("Wi-Fi advisor", "", true, "OCA|" + fileName);
        }
    }
}
