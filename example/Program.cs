// Example host of the Solve module: does the host application's part (MEF container over SolveBL
// and the stand-in host, AppCore as the main process, every IModuleInit initialised), then reads
// one command a line until "exit" or the end of input and prints what each job returns.
using System;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.Threading;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.Plugins;
using PELVOVANCareToolkit.ProgressBar;
using PELVOVANCareToolkit.Search;
using SolveAPI;
using SolveAPI.Entities;

namespace SolveExample
{
    /// <summary>
    /// Keeps the container, the Solve module and the latest run result in static fields so every
    /// command read by the loop in Main works on the same objects.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed once at start and again for any command word that matches no case in Execute.
        /// </summary>
        private const string Help = "commands: categories | run <category> <n> | option <n> | wait | cancel | release | clear | update"
            + " | vcc | vec | support | manual | pen | fdr | search <text> | admin-launch <program> [args] | admin-patches <priority> | exit";

        /// <summary>
        /// Built once in Main; Execute also resolves the progress data and the search providers
        /// from it, so it has to stay alive for the whole loop.
        /// </summary>
        private static CompositionContainer _container;
        private static ISolve _solve;
        /// <summary>
        /// Set by the completion callback of the latest run and read by option and clear; it is
        /// null until a run completes.
        /// </summary>
        private static SolveEventArgs _lastResult;
        /// <summary>
        /// Starts signalled, so wait and the final wait in Main return at once when nothing has
        /// been run; Run resets it and the completion callback sets it again.
        /// </summary>
        private static readonly ManualResetEvent _idle = new ManualResetEvent(true);

        private static void Main()
        {
            // One aggregate catalog spans the assembly holding SolveMgr and the one holding
            // AppCore, so exports from both are composed together.
            _container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(SolveBL.SolveMgr).Assembly),
                new AssemblyCatalog(typeof(AppCore).Assembly)));
            // AppCore gets the container and the host process kind before any module is started.
            AppCore.Initialize(_container, VCHostProcess.CMDSHELL);
            // Each module is started in turn; a throwing Initialize is printed and the loop goes
            // on, and IsInitialized is printed either way.
            foreach (IModuleInit module in _container.GetExportedValues<IModuleInit>())
            {
                try
                {
                    module.Initialize();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("module start: " + ex.Message);
                }
                Console.WriteLine("module initialised: " + module.IsInitialized);
            }
            // GetExportedValue throws unless exactly one ISolve export is found in the catalogs.
            _solve = _container.GetExportedValue<ISolve>();
            // Subscribed before any command runs, so launches made by vcc and vec report their end
            // on the console.
            _solve.VCCFinishEvent += () => Console.WriteLine("Control Center finished");
            _solve.VECFinishEvent += () => Console.WriteLine("Easy Connect finished");
            Console.WriteLine(Help);

            string line;
            // Stops at end of input, when ReadLine returns null, or at a trimmed line equal to
            // exit; an exception from a command is printed and the loop continues.
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
            {
                try
                {
                    // The trimmed line splits at its first space: "run X 2" gives command "run"
                    // and argument "X 2", and a line with no space gets an empty argument.
                    Execute(line.Trim().Split(new[] { ' ' }, 2)[0], line.Trim().Contains(" ") ? line.Trim().Substring(line.Trim().IndexOf(' ') + 1) : string.Empty);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            // Before returning, waits up to two minutes for a pending run to signal completion;
            // with no run pending the event is already set.
            _idle.WaitOne(TimeSpan.FromMinutes(2));
        }

        /// <summary>
        /// Dispatches one command word; entity and option numbers typed by the user are 1-based and
        /// lowered by one before indexing.
        /// </summary>
        private static void Execute(string command, string argument)
        {
            switch (command)
            {
                case "categories":
                    // Prints each category with its entities numbered from 1, the numbering that
                    // run expects.
                    foreach (TroubleshooterCategory category in _solve.GetCategories())
                    {
                        Console.WriteLine(category.Name);
                        int n = 0;
                        foreach (TroubleshooterEntity entity in _solve.GetEntitiesForCategory(category))
                        {
                            Console.WriteLine("  " + ++n + ". " + entity.Name + " [" + entity.Action + "]");
                        }
                    }
                    break;
                case "run":
                    string[] words = argument.Split(' ');
                    // First throws when no category name equals the first word exactly; the second
                    // word is the 1-based entity number, so "run X 3" takes index 2.
                    TroubleshooterCategory chosen = _solve.GetCategories().First(c => c.Name == words[0]);
                    Run(_solve.GetEntitiesForCategory(chosen)[int.Parse(words[1]) - 1], false);
                    break;
                case "option":
                    // Picks from the post-run options of the last completed run, 1-based, and
                    // passes true as the remove flag.
                    Run(_lastResult.PostRunOptions[int.Parse(argument) - 1], true);
                    break;
                case "wait":
                    // Blocks until the pending run's callback sets the event, or two minutes pass.
                    _idle.WaitOne(TimeSpan.FromMinutes(2));
                    break;
                case "cancel":
                    // The export is cast to the concrete ProgressData for its IsVisible and Cancel
                    // members; any other implementation makes this cast throw.
                    ProgressData progress = (ProgressData)_container.GetExportedValue<IProgressData>();
                    // Polls every 100 ms up to 100 times, about ten seconds, for the progress
                    // display to become visible, then cancels whether it appeared or not.
                    for (int i = 0; i < 100 && !progress.IsVisible; i++)
                    {
                        Thread.Sleep(100);
                    }
                    progress.Cancel();
                    break;
                case "release":
                    _solve.ReleaseMyLock();
                    // Reads the external lock state back from the state manager to show what the
                    // release left.
                    Console.WriteLine("external lock held: " + AppCore.StateManager.IsLocked(PELVOVANCareToolkit.StateManager.LockType.External));
                    break;
                case "clear":
                    _solve.ClearPostList();
                    // Counts the options held by the last result, printing 0 before any run has
                    // completed.
                    Console.WriteLine("post-run options: " + (_lastResult == null ? 0 : _lastResult.PostRunOptions.Count));
                    break;
                case "update":
                    _solve.UpdateOCAFiles();
                    Console.WriteLine("advisor file update requested");
                    break;
                case "vcc":
                    Console.WriteLine("Control Center installed: " + _solve.IsVCCInstalled());
                    _solve.LaunchVCC();
                    break;
                case "vec":
                    Console.WriteLine("Easy Connect installed: " + _solve.IsVECInstalled());
                    _solve.LaunchVEC();
                    break;
                case "support":
                    bool visible = _solve.IsSupportVisible();
                    Console.WriteLine("support visible: " + visible);
                    // Support is launched only when it is reported visible.
                    if (visible)
                    {
                        _solve.LaunchSupport();
                    }
                    break;
                case "manual":
                    Console.WriteLine("manual visible: " + _solve.IsPELVOVANManualVisible());
                    break;
                case "pen":
                    Console.WriteLine("pen supported: " + _solve.IsSupportPen());
                    break;
                case "fdr":
                    _solve.RunFlightDataRecorder();
                    Console.WriteLine("flight data recorder requested");
                    break;
                case "search":
                    foreach (ISearchProvider provider in _container.GetExportedValues<ISearchProvider>())
                    {
                        // Only whether each provider returns null is printed, not the results
                        // themselves.
                        Console.WriteLine("search results: " + (provider.Search(argument) == null ? "none" : "some"));
                    }
                    break;
                case "admin-launch":
                    // Splits the argument at its first space into a program and its argument
                    // string, which is empty when absent.
                    string[] parts = argument.Split(new[] { ' ' }, 2);
                    // Calls a new SolveWCF.Solve instance directly, outside the container and
                    // ISolve, with an empty third argument and true as the fourth.
                    Console.WriteLine("admin LaunchProgram: " + new SolveBL.SolveWCF.Solve().LaunchProgram(parts[0], parts.Length > 1 ? parts[1] : string.Empty, string.Empty, true));
                    break;
                case "admin-patches":
                    // The argument has to parse as an int priority; the current UI culture name
                    // goes along with it.
                    Console.WriteLine("admin GetPatchesByPriority: " + new SolveBL.SolveWCF.Solve().GetPatchesByPriority(int.Parse(argument), System.Globalization.CultureInfo.CurrentUICulture.Name));
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        /// <summary>
        /// Starts one troubleshooter asynchronously; the idle event stays reset until the
        /// completion callback has recorded the result, printed it and set the event, which is what
        /// wait and the end of Main block on.
        /// </summary>
        private static void Run(TroubleshooterEntity entity, bool remove)
        {
            _idle.Reset();
            Console.WriteLine("running " + entity.Name + " [" + entity.Action + "]");
            _solve.ExecuteTroubleshooterAsync(entity, (sender, e) =>
            {
                _lastResult = e;
                // Finds the code's name by matching it against the literal int constants of
                // SolveEventArgs, so 0 prints as "0 SOLVE_SUCESS"; a code with no matching
                // constant prints the number alone.
                FieldInfo code = typeof(SolveEventArgs).GetFields().FirstOrDefault(f => f.IsLiteral && (int)f.GetValue(null) == e.SolveResult);
                Console.WriteLine("SolveResult: " + e.SolveResult + (code == null ? string.Empty : " " + code.Name));
                Console.WriteLine("MessageToShow: " + e.MessageToShow);
                int n = 0;
                foreach (TroubleshooterEntity option in e.PostRunOptions)
                {
                    // Options are numbered from 1, so "option n" takes the n-th one.
                    Console.WriteLine("  option " + ++n + ". " + option.Name + " [" + option.Action + "]");
                }
                _idle.Set();
            }, remove);
        }
    }
}
