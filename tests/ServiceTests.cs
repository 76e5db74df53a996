/*
 * Drives the Solve module's service layer inside a fresh TestHome and checks it through real child
 * processes, files and settings. The module is initialized under two host-process settings. The
 * Solve service launches programs and filters an XML patch catalog. The search provider is checked
 * for its help and browser launches, and the static SolveCommonFunc checks run against files, free
 * disk space and toggled settings. TestHome points PELVOVANCARE_HOME at a new folder and captures
 * Console output, so assertions read what the code under test printed from home.Output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.Plugins;
using PELVOVANCareToolkit.Search;
using SolveBL.SolveWCF;
using Xunit;

namespace SolveBL.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Under VCHostProcess.None the module initializes but prints no host line. Re-initializing
        /// AppCore with CMDSHELL and then calling Initialize again registers SolveHost, so the
        /// order of the two AppCore.Initialize calls decides which branch is tested.
        /// </summary>
        [Fact]
        public void ModuleStartHostsTheAdminServiceInTheMainProcess()
        {
            using (TestHome home = new TestHome())
            {
                IModuleInit module = home.Container.GetExportedValues<IModuleInit>().Single();
                AppCore.Initialize(home.Container, VCHostProcess.None);
                module.Initialize();
                Assert.True(module.IsInitialized);
                Assert.DoesNotContain("SolveHost", home.Output);

                AppCore.Initialize(home.Container, VCHostProcess.CMDSHELL);
                module.Initialize();
                Assert.Contains("[wcf] host registered: SolveHost", home.Output);
                Assert.True(AppCore.WcfHosts.HasOpenHost);
            }
        }

        [Fact]
        public void TheAdminServiceLaunchesProgramsAndFindsPatchesByPriority()
        {
            using (TestHome home = new TestHome())
            {
                Solve service = new Solve();
                string program = home.WriteSignedProgram("ProgramFiles/Tool/tool.exe");
                // The signed copy appends its own path and arguments to ran.txt, so "tool.exe now"
                // proves both the launch and that the argument was passed through.
                Assert.True(service.LaunchProgram(program, "now", string.Empty, true));
                Assert.Contains("tool.exe now", File.ReadAllText(home.Path("ran.txt")));
                // A path with no file behind it yields false rather than an exception.
                Assert.False(service.LaunchProgram(home.Path("ProgramFiles/Tool/gone.exe"), string.Empty, string.Empty, true));
                // The shell writes 200000 bytes of output. It runs on a task with a 30-second
                // bound, so a launch that blocks on a large child output shows up as a failed
                // assert instead of a hung test run.
                Task<bool> chatty = Task.Run(() => service.LaunchProgram("/bin/sh", "-c \"head -c 200000 /dev/zero\"", string.Empty, true));
                Assert.True(chatty.Wait(30000) && chatty.Result);

                // No SelfHealCatalog setting exists yet, so priority 0 finds nothing.
                Assert.False(service.GetPatchesByPriority(0, "en-US"));
                // Patch A is Critical with an empty Language, and B is Recommended for ja-JP.
                // Traced through the asserts below: 0 with en-US finds A, so an empty language
                // matches any language. Priority 1 finds nothing. Priority 2 fails for en-US but
                // succeeds for ja-JP, so B needs its language to match.
                home.Set("SelfHealCatalog", home.Write("ProgramData/PELVOVANCare/SelfHealCatalog.xml",
                    "<Patches><Patch Title=\"A\" Priority=\"Critical\" Language=\"\" /><Patch Title=\"B\" Priority=\"Recommended\" Language=\"ja-JP\" /></Patches>"));
                Assert.True(service.GetPatchesByPriority(0, "en-US"));
                Assert.False(service.GetPatchesByPriority(1, "en-US"));
                Assert.False(service.GetPatchesByPriority(2, "en-US"));
                Assert.True(service.GetPatchesByPriority(2, "ja-JP"));
            }
        }

        [Fact]
        public void SearchAsksWindowsHelpAndTheESupportSite()
        {
            using (TestHome home = new TestHome())
            {
                // A shell script named helppane logs its arguments to ran.txt. The bin folder is
                // put first on PATH so the provider's help launch resolves to this script. The
                // finally block restores PATH for the rest of the process.
                string helpPane = home.Write("bin/helppane", "#!/bin/sh\necho \"helppane $*\" >> \"$PELVOVANCARE_HOME/ran.txt\"\n");
                Process.Start("chmod", "+x " + helpPane).WaitForExit();
                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", home.Path("bin") + ":" + path);
                ISearchProvider search = home.Container.GetExportedValue<ISearchProvider>();
                try
                {
                    // A blank query returns null and opens help at its home page. The launch is
                    // not awaited, hence WaitFor before reading ran.txt.
                    Assert.Null(search.Search("  "));
                    TestHome.WaitFor(() => File.Exists(home.Path("ran.txt")) && File.ReadAllText(home.Path("ran.txt")).Contains("-home"));
                    Assert.Equal("helppane -home", File.ReadAllText(home.Path("ran.txt")).Trim());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }

                // With PATH restored, a real query is only logged as "[help] 1:touch screen".
                // Without the ESupportSearch feature, no browser line is printed.
                Assert.Null(search.Search("touch screen"));
                Assert.Contains("[help] 1:touch screen", home.Output);
                Assert.DoesNotContain("[browser]", home.Output);

                // Enabling ESupportSearch adds a browser launch with the query URL-encoded, the
                // space becoming %20.
                home.Set("Features", "ESupportSearch");
                search.Search("touch screen");
                Assert.Contains("[browser] http://esupport.example/find/touch%20screen", home.Output);
            }
        }

        [Fact]
        public void CommonFunctionsCheckExitCodesCrcDiskPowerAndUac()
        {
            using (TestHome home = new TestHome())
            {
                // The child's exit code comes back as the result.
                Assert.Equal(3, SolveCommonFunc.GetEixtCodeFromProgram("/bin/sh", "-c \"exit 3\"", string.Empty, true));
                // 200000 bytes of output followed by exit 4 must still return 4 within the
                // 30-second bound.
                Task<int> chatty = Task.Run(() => SolveCommonFunc.GetEixtCodeFromProgram("/bin/sh", "-c \"head -c 200000 /dev/zero; exit 4\"", string.Empty, true));
                Assert.True(chatty.Wait(30000) && chatty.Result == 4);
                // With the last argument false the result is 0 even though the shell exits 3.
                Assert.Equal(0, SolveCommonFunc.GetEixtCodeFromProgram("/bin/sh", "-c \"exit 3\"", string.Empty, false));
                // A program that does not exist also gives 0 rather than throwing.
                Assert.Equal(0, SolveCommonFunc.GetEixtCodeFromProgram(home.Path("gone"), string.Empty, string.Empty, true));

                // The expected checksum is passed as a decimal string. One higher fails, and a
                // missing file gives false.
                string file = home.Write("check.txt", "123456789");
                Assert.True(SolveCommonFunc.IsCRCSame(file, "3421780262"));
                Assert.False(SolveCommonFunc.IsCRCSame(file, "3421780263"));
                Assert.False(SolveCommonFunc.IsCRCSame(home.Path("gone"), "3421780262"));

                // One byte fits; 1L << 40 bytes (1 TiB) is expected to exceed the test machine's
                // free space.
                Assert.True(SolveCommonFunc.IsHDDSpaceEnough(1));
                Assert.False(SolveCommonFunc.IsHDDSpaceEnough(1L << 40));

                // The default settings count as plugged in; PowerSource=DC turns the result false.
                Assert.True(SolveCommonFunc.IsPlugInPowerCord());
                home.Set("PowerSource", "DC");
                Assert.False(SolveCommonFunc.IsPlugInPowerCord());

                // True only when UACEnabled is false and UserIsAdmin is false together; either one
                // alone keeps it false.
                Assert.False(SolveCommonFunc.IsUACDisableUnderGuestUser());
                home.Set("UACEnabled", "false");
                Assert.False(SolveCommonFunc.IsUACDisableUnderGuestUser());
                home.Set("UserIsAdmin", "false");
                Assert.True(SolveCommonFunc.IsUACDisableUnderGuestUser());
            }
        }
    }
}
