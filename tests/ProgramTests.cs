/*
 * These tests call the launcher's Main and its SplashForm through reflection, each from a fresh
 * settings folder that is named through XDG_CONFIG_HOME and with a node.exe symlink next to the
 * test binaries. The tests write the port setting and error file into that folder and either run
 * Main or start node themselves for the splash. RunClosingBoxes records every message box shown
 * during the run, so each test can assert on the exact boxes. Dispose stops leftover engines and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using DrameRen;
using Xunit;

namespace DrameRen.Tests
{
    // Each test runs the launcher against its own app-data folder and the stand-in engine (stubs/launcher.js).
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Program is not public, so it is looked up by name in SplashForm's assembly, and its Main
        /// and ReadConfiguredPort are called through reflection.
        /// </summary>
        private static readonly Type program = typeof(SplashForm).Assembly.GetType("DrameRen.Program");
        private static readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string nodeLink = Path.Combine(baseDir, "node.exe");
        private readonly string appDataDir;
        private readonly string errFile;

        public ProgramTests()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every test instance gets its
            // own folder and no port setting or error file leaks between tests.
            string configHome = Path.Combine(Path.GetTempPath(), "draveto-test-" + Guid.NewGuid().ToString("N"));
            // The variable is process-wide, so each new test instance replaces the value set by
            // the previous one.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            appDataDir = Path.Combine(configHome, "DRAVETO CRM");
            errFile = Path.Combine(appDataDir, "startup_error.txt");
            Directory.CreateDirectory(appDataDir);
            // -f replaces an existing entry, which restores the link after
            // MissingOrBrokenRuntimeIsReported deletes it or overwrites it with a text file.
            Shell("ln -sf \"$(command -v node)\" \"" + nodeLink + "\"");
        }

        public void Dispose()
        {
            // pkill -f matches full command lines that contain the launcher.js path, stopping
            // engines that Main left running; rm then removes the whole configHome folder, the
            // parent of appDataDir.
            Shell("pkill -f \"" + Path.Combine(baseDir, "launcher.js") + "\"; rm -rf \"" + Path.GetDirectoryName(appDataDir) + "\"");
        }

        private static void Shell(string command)
        {
            // The command is wrapped in single quotes, so it must contain none itself; the callers
            // use double quotes only.
            Process.Start(new ProcessStartInfo("sh", "-c '" + command + "'") { UseShellExecute = false }).WaitForExit();
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is read back and then
            // released for the caller to use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void WritePortSetting(string content)
        {
            File.WriteAllText(Path.Combine(appDataDir, ".env.production"), content);
        }

        // Runs the action on this thread; every message box it shows is read ("caption|text") and closed.
        private static List<string> RunClosingBoxes(Action action)
        {
            List<string> boxes = new List<string>();
            // This is the Windows Forms timer, so its ticks run on this thread's message loop,
            // which keeps pumping while the action shows a modal box or runs Application.Run.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate {
                // The open forms are copied into a list first, because closing a form changes
                // Application.OpenForms during the loop.
                foreach (Form form in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                {
                    // A form counts as a message box only if its type has a private msgbox_text
                    // field, and that field supplies the recorded text.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null && form.Visible)
                    {
                        boxes.Add(form.Text + "|" + text.GetValue(form));
                        form.Close();
                    }
                }
            };
            timer.Start();
            action();
            timer.Stop();
            return boxes;
        }

        private static void RunMain()
        {
            program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        private List<string> RunSplash(string nodeArguments)
        {
            Process proc = Process.Start(new ProcessStartInfo("node", nodeArguments) { UseShellExecute = false });
            try
            {
                // The splash gets a freshly released port with no listener, while the node process
                // started above is the engine it watches.
                return RunClosingBoxes(delegate { Application.Run(new SplashForm(proc, errFile, FreePort())); });
            }
            finally
            {
                // Kills the node process if the splash closed first, so no process outlives the
                // test.
                if (!proc.HasExited) proc.Kill();
            }
        }

        [Fact]
        public void LaunchStartsEngineAndClosesSplashWhenItsPortAnswers()
        {
            int port = FreePort();
            WritePortSetting("NODE_ENV=production\nPORT=" + port + "\n");
            // A successful launch must delete this leftover file, which is checked below.
            File.WriteAllText(errFile, "stale");
            Stopwatch watch = Stopwatch.StartNew();

            List<string> boxes = RunClosingBoxes(RunMain);

            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(9));
            Assert.Empty(boxes);
            Assert.False(File.Exists(errFile));
            using (TcpClient client = new TcpClient())
            {
                // Connect throws if nothing listens, so a clean return proves the engine serves on
                // the configured port.
                client.Connect(IPAddress.Loopback, port);
            }
        }

        [Fact]
        public void PortFallsBackTo3000()
        {
            MethodInfo read = program.GetMethod("ReadConfiguredPort", BindingFlags.NonPublic | BindingFlags.Static);
            // With no .env.production yet, the default is 3000; a missing key, a non-number and
            // zero must each give 3000 as well.
            Assert.Equal(3000, read.Invoke(null, new object[] { appDataDir }));
            foreach (string content in new string[] { "HOST=x\n", "PORT=abc\n", "PORT=0\n" })
            {
                WritePortSetting(content);
                Assert.Equal(3000, read.Invoke(null, new object[] { appDataDir }));
            }
        }

        [Fact]
        public void EngineFailureShowsTheErrorFileDetails()
        {
            // Holding this port open makes an engine configured with it fail to listen.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                WritePortSetting("PORT=" + ((IPEndPoint)taken.LocalEndpoint).Port + "\n");

                List<string> boxes = RunClosingBoxes(RunMain);

                Assert.Single(boxes);
                Assert.StartsWith("DRAVETO CRM — Errore di Avvio|listen EADDRINUSE", boxes[0]);
                Assert.EndsWith("\n\nDettagli salvati in: " + errFile, boxes[0]);
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void EngineFailureWithoutDetailsShowsTheExitCode()
        {
            // The error file holds a single header line and no details, so the box must report the
            // exit code instead.
            File.WriteAllText(errFile, "header only\n");

            List<string> boxes = RunSplash("-e \"process.exit(3)\"");

            Assert.Single(boxes);
            Assert.Contains("(codice 3)", boxes[0]);
        }

        [Fact]
        public void EngineExitingWithZeroClosesSplashWithoutBox()
        {
            Stopwatch watch = Stopwatch.StartNew();

            List<string> boxes = RunSplash("-e \"process.exit(0)\"");

            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(9));
            Assert.Empty(boxes);
        }

        [Fact]
        public void MissingOrBrokenRuntimeIsReported()
        {
            File.Delete(nodeLink);
            Assert.Equal(new List<string> { "DRAVETO CRM Errore|File node.exe non trovato in: " + baseDir }, RunClosingBoxes(RunMain));

            // The file now exists but cannot run, so a start error is expected instead of the
            // not-found message.
            File.WriteAllText(nodeLink, "not a program");
            List<string> boxes = RunClosingBoxes(RunMain);
            Assert.Single(boxes);
            Assert.StartsWith("DRAVETO CRM Errore|Errore di avvio: ", boxes[0]);
        }
    }
}
