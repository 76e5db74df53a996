/*
 * Tests what home.Run does with each kind of action: DTD advisor folders, post-run options read
 * from DTDResult.xml, prog, text, web and help actions, the not-listed entry, landing pages,
 * Windows packs and the calibration tool. The tests check the result codes, the options offered
 * after a run, the lines written to home.Output, the files left on disk and the state of the
 * External and UI locks.
 */
using System.IO;
using System.Linq;
using System.Threading;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.StateManager;
using SolveAPI.Entities;
using Xunit;

namespace SolveBL.Tests
{
    public class RunTests
    {
        /// <summary>
        /// DTD advisor folder used by the first two tests.
        /// </summary>
        private const string Advisor = "DTD/Storage/DiskCheck/";
        /// <summary>
        /// One visible item for each action type plus one hidden item, which must not be offered. A
        /// "*" in a text action becomes a line break in the shown message.
        /// </summary>
        private const string Results = "<Results>"
            + "<Item><visible>Visible</visible><name>Guide</name><desc>d</desc><action type=\"web\"><page>http://127.0.0.1/guide</page></action></Item>"
            + "<Item><visible>Visible</visible><name>Restore</name><desc>d</desc><action type=\"prog\"><fullPath>rstrui.exe</fullPath><args>/offline</args><startIn></startIn></action></Item>"
            + "<Item><visible>Visible</visible><name>Found</name><desc>d</desc><action type=\"text\"><text>Disk fine.*Nothing to do.</text></action></Item>"
            + "<Item><visible>Visible</visible><name>Help</name><desc>d</desc><action type=\"help\"><help>disk</help></action></Item>"
            + "<Item><visible>Visible</visible><name>HelpPage</name><desc>d</desc><action type=\"helpPath\"><help>mshelp://disk</help></action></Item>"
            + "<Item><visible>Hidden</visible><name>Hidden</name><desc>d</desc><action type=\"text\"><text>x</text></action></Item></Results>";

        [Fact]
        public void ADtdAdvisorRunsItsScriptAndOffersItsResultOptions()
        {
            using (TestHome home = new TestHome())
            {
                // The script, the encrypted result and the en-US label make the folder listable,
                // so it becomes the first Storage entity.
                home.WriteEncrypted(Advisor + "diag.enc", "WScript.Echo 1");
                home.WriteEncrypted(Advisor + "Result.en-US.Enc.xml", "<Result />");
                home.Write(Advisor + "mainUI.en-US.xml", "<Label><Name>Disk check</Name><Description>d</Description></Label>");
                home.Write(Advisor + "DTDResult.xml", Results);

                SolveEventArgs result = home.Run(home.Entities("Storage")[0]);

                Assert.Equal(SolveEventArgs.SOLVE_SUCESS, result.SolveResult);
                // Each option's action is its type followed by its fields joined with "|". The
                // hidden item is left out, and the empty startIn of the prog item leaves a
                // trailing "|".
                Assert.Equal(new[] { "web|http://127.0.0.1/guide", "prog|rstrui.exe|/offline|", "text|Disk fine.*Nothing to do.", "help|disk", "helpPath|mshelp://disk" },
                    result.PostRunOptions.Select(o => o.Action));
                // The script is expected to run as diag.vbs through cscript, with the arguments "0
                // en-US", from a batch file in the console session.
                Assert.Matches("\\[console session\\] \\S+\\.bat cscript\\.exe \"\\S+DiskCheck\\\\diag\\.vbs\" 0 en-US", home.Output);
                // Only these three files remain afterwards, so the decrypted script and
                // DTDResult.xml are removed after the run.
                Assert.Equal(new[] { "Result.en-US.Enc.xml", "diag.enc", "mainUI.en-US.xml" }, Directory.GetFiles(home.Path(Advisor)).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
                Assert.Contains("[metrics] Troubleshooter/DTDScript/", home.Output);
                // A successful run keeps the External lock and writes UploadNow=1 to the home's
                // registry file.
                Assert.True(AppCore.StateManager.IsLocked(LockType.External));
                Assert.Equal("UploadNow=1", File.ReadAllText(home.Path("registry.txt")).Trim());
            }
        }

        [Fact]
        public void PostRunOptionsOpenLaunchShowAndLeaveTheList()
        {
            using (TestHome home = new TestHome())
            {
                home.WriteEncrypted(Advisor + "diag.enc", "WScript.Echo 1");
                home.Write(Advisor + "DTDResult.xml", Results);
                // Built directly from the folder path, this entity needs no label file.
                SolveEventArgs result = home.Run(new TroubleshooterEntity("Disk", "", false, home.Path(Advisor).TrimEnd('/')));

                // Running an option removes it from the list: five options become four. The text
                // "Disk fine.*Nothing to do." is shown as two lines.
                SolveEventArgs text = home.Run(result.PostRunOptions[2], true);
                Assert.Equal(SolveEventArgs.SOLVE_SUCESS_SHOW_MESSAGE, text.SolveResult);
                Assert.Equal("Disk fine.\nNothing to do.", text.MessageToShow);
                Assert.Equal(4, text.PostRunOptions.Count);

                // A UI lock is taken to check that opening a web option releases it.
                AppCore.StateManager.RequestLock(this, LockType.UI);
                home.Run(result.PostRunOptions[0], true);
                Assert.Contains("[browser] http://127.0.0.1/guide", home.Output);
                Assert.False(AppCore.StateManager.IsLocked(LockType.UI));

                // With the web option gone, index 0 now holds the prog option for rstrui.
                home.Run(result.PostRunOptions[0], true);
                Assert.Matches("\\[console session\\] \\S+\\.bat rstrui\\.exe /offline", home.Output);
                // A bare program name is expected to resolve to a full path ending in
                // \msconfig.exe.
                home.Run(new TroubleshooterEntity("Config", "", false, "prog|msconfig||"));
                Assert.Contains("\\msconfig.exe\" ", home.Output);
                string vhd = home.WriteSignedProgram("ProgramFiles/VHD/vhd.exe");
                home.Set("VHDPath", vhd);
                // A prog path that does not exist but ends in vhd.exe falls back to the VHDPath
                // setting. The quotes around the argument are dropped, and the program starts in
                // the VHD folder.
                home.Run(new TroubleshooterEntity("Vhd", "", false, "prog|gone\\vhd.exe|\"check\"|"));
                Assert.Contains(".bat \"" + vhd + "\" check in " + Path.GetDirectoryName(vhd), home.Output);

                string program = home.WriteSignedProgram("ProgramFiles/Tool/tool.exe");
                // A signed program is actually started; its command line ends up in ran.txt.
                home.Run(new TroubleshooterEntity("Tool", "", false, "prog|" + program + "|one two|" + Path.GetDirectoryName(program)), true);
                Assert.Contains("tool.exe one two", File.ReadAllText(home.Path("ran.txt")));

                // In audit mode, after ClearPostList, only the support contact is offered. The
                // registry file is deleted first, so any new write would show.
                home.Set("AuditMode", "true");
                File.Delete(home.Path("registry.txt"));
                home.Solve.ClearPostList();
                SolveEventArgs last = home.Run(new TroubleshooterEntity("Found", "", false, "text|x"), true);
                Assert.Equal(new[] { "Contact PELVOVAN support" }, last.PostRunOptions.Select(o => o.Name));
                Assert.False(File.Exists(home.Path("registry.txt")));
            }
        }

        [Fact]
        public void ARunRefusedTheExternalLockLeavesLaterRunsFree()
        {
            using (TestHome home = new TestHome())
            {
                // While the test holds the External lock, the async run reports the status flag
                // cleared and never completes. After the lock is released, a later run succeeds.
                AppCore.StateManager.RequestLock(this, LockType.External);
                bool completed = false;
                home.Solve.ExecuteTroubleshooterAsync(new TroubleshooterEntity("Found", "", false, "text|x"), (sender, e) => completed = true, false);
                Assert.True(TestHome.WaitFor(() => home.Output.Contains("[status] external flag cleared")));
                Assert.False(completed);
                AppCore.StateManager.ReleaseLock(LockType.External);

                Assert.Equal(SolveEventArgs.SOLVE_SUCESS_SHOW_MESSAGE, home.Run(new TroubleshooterEntity("Found", "", false, "text|x")).SolveResult);
            }
        }

        [Fact]
        public void NotListedOffersTheCommonAdvisorsAndKeepsTheLock()
        {
            using (TestHome home = new TestHome())
            {
                // The last Storage entity is the not-listed entry. Its options carry the model and
                // the category's display name, URL-encoded as "Storage%20and%20media", and the
                // External lock stays held afterwards.
                SolveEventArgs result = home.Run(home.Entities("Storage").Last());

                Assert.Equal(new[] { "web|http://127.0.0.1:8080/backstage?model=PVNT14A", "web|http://127.0.0.1:8080/esupport?model=PVNT14A&search=Storage%20and%20media", "help|Storage" },
                    result.PostRunOptions.Select(o => o.Action));
                Assert.True(AppCore.StateManager.IsLocked(LockType.External));

                // With this feature switch, the Touch not-listed entry offers only these two
                // options. ReleaseMyLock then frees the External lock.
                home.Set("Features", "SonyAdvisors");
                Assert.Equal(new[] { "PELVOVAN eSupport", "Windows Help and Support" }, home.Run(home.Entities("Touch").Last()).PostRunOptions.Select(o => o.Name));
                home.Solve.ReleaseMyLock();
                Assert.False(AppCore.StateManager.IsLocked(LockType.External));
            }
        }

        [Fact]
        public void LandingPagesOpenTheirUrlOrTheFilledLocalPage()
        {
            using (TestHome home = new TestHome())
            {
                home.Write("ProgramData/PELVOVANCare/Contact/LangRegion/en-US/Contacts.xml",
                    "<Contacts><TroubleshooterSection UrlValue=\"" + TestHome.Encrypt("http://127.0.0.1/landing") + "\" ProductCode=\"true\">"
                    + "<Redirect>touch</Redirect><Category><Pen Link=\"Pen\" Sub=\"Tip\" /></Category></TroubleshooterSection></Contacts>");
                // The local landing page is filled in and written to this path before it is
                // opened.
                string temp = home.Path("ProgramData/PELVOVANCare/LocalPageTemp.htm");

                // Without a connection no page is written.
                home.Set("ConnectionAllowed", "false");
                home.Run(home.Entities("Touch")[0]);
                Assert.False(File.Exists(temp));
                home.Set("ConnectionAllowed", "true");

                home.Run(home.Entities("Touch")[0]);
                string page = File.ReadAllText(temp);
                // The page must carry the decrypted form action, the redirect, region, language
                // and culture codes, model, category, subcategory, this number, and "null" for the
                // serial.
                foreach (string value in new[] { "action=\"http://127.0.0.1/landing\"", "\"touch\"", "\"US\"", "\"en\"", "\"en-US\"", "\"PVN-T14A\"", "\"Pen\"", "\"Tip\"", "\"34123456\"", "name=\"Serial\" value=\"null\"" })
                {
                    Assert.Contains(value, page);
                }

                // A landing page without Sub leaves out the Subcategory field.
                home.Run(new TroubleshooterEntity("Screen", "", false, "LandingPage|Screen|"));
                Assert.DoesNotContain("Subcategory", File.ReadAllText(temp));

                // A landing page that carries its own URL opens it directly and logs it under
                // ConstantURLTroubleshooter.
                home.Run(new TroubleshooterEntity("Site", "", false, "LandingPage|Screen|http://127.0.0.1/screen"));
                Assert.Contains("[browser] http://127.0.0.1/screen", home.Output);
                Assert.Contains("[metrics] Troubleshooter/ConstantURLTroubleshooter/http://127.0.0.1/screen", home.Output);
            }
        }

        [Fact]
        public void WindowsPacksAndTheCalibrationToolAreLaunched()
        {
            using (TestHome home = new TestHome())
            {
                // Windows-style path to the networking pack under the home's Windows folder.
                string pack = home.Path("Windows") + "\\diagnostics\\system\\Networking\\DiagPackage.diagpkg";
                home.Run(new TroubleshooterEntity("Network", "", false, "WD|" + pack));
                Assert.Contains("[metrics] Troubleshooter/WindowsTroubleshooter/", home.Output);

                // Before CalibG4.exe exists, the ExtraExe action logs nothing; once it is written,
                // the run logs TouchCalibration.
                home.Run(new TroubleshooterEntity("Calibration", "", true, "ExtraExe|CalibG4.exe"));
                Assert.DoesNotContain("TouchCalibration", home.Output);
                home.Write("ProgramFiles/PELVOVANCare/TouchPen/CalibG4.exe", "tool");
                home.Run(new TroubleshooterEntity("Calibration", "", true, "ExtraExe|CalibG4.exe"));
                Assert.Contains("[metrics] Troubleshooter/ExtraTroubleshooter/TouchCalibration", home.Output);
            }
        }
    }
}
