/*
 * Gives each test a private PC: a freshly wiped home folder seeded from the build output,
 * PELVOVANCARE_HOME pointing at it, captured console output, and a MEF container composed from the
 * Solve and AppCore assemblies. Test parallelization is off for the assembly because this
 * environment variable, Console.Out and AppCore's static initialization are process-wide. Module
 * Initialize runs only for the first home in a process; every home then resolves its own ISolve.
 * Helpers change settings, write plain, encrypted or signed files, run troubleshooters
 * synchronously and poll conditions. Dispose releases held locks and restores the console.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.Plugins;
using PELVOVANCareToolkit.StateManager;
using SolveAPI;
using SolveAPI.Entities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolveBL.Tests
{
    /// <summary>
    /// One test's PC: a fresh home folder with the shipped data, the module composed as the example
    /// host composes it, and what the stand-ins print.
    /// </summary>
    public sealed class TestHome : IDisposable
    {
        /// <summary>
        /// SHA-256 of a fixed phrase yields 32 bytes, an AES-256 key shared by Encrypt and
        /// WriteEncrypted.
        /// </summary>
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("PELVOVANCare stand-in key"));
        /// <summary>
        /// The process id keeps separate test processes from sharing folders.
        /// </summary>
        private static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solvebl-tests-" + Process.GetCurrentProcess().Id);
        /// <summary>
        /// Static, so module initialization happens once per process even though every test
        /// composes a new container.
        /// </summary>
        private static bool _modulesStarted;
        /// <summary>
        /// Path of the compiled, signed program; compiling and signing happen at most once per
        /// process.
        /// </summary>
        private static string _signedProgram;
        /// <summary>
        /// Taken before Console.SetOut so Dispose can put the real console back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();

        public TestHome()
        {
            // Folder ends in "/" so helpers build paths by plain concatenation; the previous
            // test's home is deleted first.
            Folder = System.IO.Path.Combine(Root, "home") + "/";
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            string data = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            CopyFolder(data + "DTD", Folder + "DTD");
            CopyFolder(data + "ProgramFiles", Folder + "ProgramFiles");
            File.Copy(data + "settings.txt", Folder + "settings.txt");
            Directory.CreateDirectory(Folder + "ProgramData/PELVOVANCare");
            Environment.SetEnvironmentVariable("PELVOVANCARE_HOME", Folder);
            // Synchronized because the code under test prints from background threads.
            Console.SetOut(TextWriter.Synchronized(_output));

            Container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(SolveMgr).Assembly), new AssemblyCatalog(typeof(AppCore).Assembly)));
            AppCore.Initialize(Container, VCHostProcess.CMDSHELL);
            // Later homes skip Initialize, so a test that needs to watch initialization calls it
            // itself.
            if (!_modulesStarted)
            {
                _modulesStarted = true;
                foreach (IModuleInit module in Container.GetExportedValues<IModuleInit>())
                {
                    module.Initialize();
                }
            }
            Solve = Container.GetExportedValue<ISolve>();
        }

        public string Folder { get; private set; }

        public CompositionContainer Container { get; private set; }

        public ISolve Solve { get; private set; }

        public string Output
        {
            get { return _output.ToString(); }
        }

        public void Set(string key, string value)
        {
            // Writes the key and value into this home's settings.txt through the host's own
            // writer.
            PELVOVANCareHost.Home.Write(Folder + "settings.txt", key, value);
        }

        public string Path(string relative)
        {
            // Backslashes become slashes, so Windows-style relatives such as "Manual\Manual.exe"
            // map onto this filesystem.
            return Folder + relative.Replace('\\', '/');
        }

        public string Write(string relative, string content)
        {
            string path = Path(relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public string WriteEncrypted(string relative, string content)
        {
            // Write creates the folder and an empty file, which the encrypted bytes then replace.
            string path = Write(relative, string.Empty);
            File.WriteAllBytes(path, EncryptBytes(Encoding.UTF8.GetBytes(content)));
            return path;
        }

        public static string Encrypt(string text)
        {
            return Convert.ToBase64String(EncryptBytes(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// A copy of a small Authenticode-signed program that appends its path and arguments to the home's ran.txt.
        /// </summary>
        public string WriteSignedProgram(string relative)
        {
            // The first call compiles a tiny program with CSharpCodeProvider. makecert then
            // creates a test certificate and key, cert2spc converts the certificate to SPC form,
            // and signcode signs the program; each tool must exit 0. Later calls skip all of this
            // and only copy the cached file, overwriting any file at the target.
            if (_signedProgram == null)
            {
                string folder = System.IO.Path.Combine(Root, "signing");
                Directory.CreateDirectory(folder);
                string exe = System.IO.Path.Combine(folder, "program.exe");
                CompilerParameters parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
                CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                    "class P { static int Main(string[] a) { System.IO.File.AppendAllText(System.Environment.GetEnvironmentVariable(\"PELVOVANCARE_HOME\") + \"ran.txt\", typeof(P).Assembly.Location + \" \" + string.Join(\" \", a) + \"\\n\"); return 0; } }");
                Assert.Empty(results.Errors);
                Tool(folder, "makecert", "-n CN=Test -sv key.pvk cert.cer");
                Tool(folder, "cert2spc", "cert.cer cert.spc");
                Tool(folder, "signcode", "-spc cert.spc -v key.pvk program.exe");
                _signedProgram = exe;
            }
            string path = Write(relative, string.Empty);
            File.Copy(_signedProgram, path, true);
            return path;
        }

        public TroubleshooterEntity[] Entities(string category)
        {
            return Solve.GetEntitiesForCategory(new TroubleshooterCategory(category));
        }

        public SolveEventArgs Run(TroubleshooterEntity troubleshooter, bool remove = false)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            SolveEventArgs result = null;
            Solve.ExecuteTroubleshooterAsync(troubleshooter, (sender, e) => { result = e; done.Set(); }, remove);
            // Waits up to 60 seconds for the callback, then pauses 100 ms before returning its
            // arguments.
            Assert.True(done.WaitOne(60000), "the run did not complete");
            Thread.Sleep(100);
            return result;
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms intervals, about 10 seconds, then checks once more
            // and returns that result, so false means the wait ran out.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public void Dispose()
        {
            // Releases this ISolve's lock and any UI lock still held, so the next test starts
            // unlocked, then restores the console and disposes the container.
            Solve.ReleaseMyLock();
            if (AppCore.StateManager.IsLocked(LockType.UI))
            {
                AppCore.StateManager.ReleaseLock(LockType.UI);
            }
            Console.SetOut(_console);
            Container.Dispose();
        }

        /// <summary>
        /// Output is a fresh random 16-byte IV followed by the ciphertext under Aes defaults (CBC
        /// with PKCS7 padding). The CryptoStream is disposed before ToArray so the final padded
        /// block is written.
        /// </summary>
        private static byte[] EncryptBytes(byte[] plain)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (MemoryStream stream = new MemoryStream())
                {
                    stream.Write(aes.IV, 0, 16);
                    using (CryptoStream crypto = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        crypto.Write(plain, 0, plain.Length);
                    }
                    return stream.ToArray();
                }
            }
        }

        private static void Tool(string folder, string tool, string arguments)
        {
            // Output is read to the end before WaitForExit so a full pipe cannot stall the tool.
            using (Process process = Process.Start(new ProcessStartInfo(tool, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static void CopyFolder(string source, string target)
        {
            // Each file keeps its path relative to source under target. File.Copy does not
            // overwrite, which works because the home was deleted first.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = target + file.Substring(source.Length);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }
    }
}
