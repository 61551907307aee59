/*
 * Starts node.exe with launcher.js from the executable's folder as a hidden child process, then
 * shows a borderless splash window while that process starts up. Main deletes any previous startup
 * error file, reads the listening port from an env file in the app data folder, launches the
 * process and hands the process, error file path and port to SplashForm. The splash form's timer
 * closes the window when the port accepts a local connection, when the process exits, or after
 * about nine seconds. A nonzero exit code first shows an error built from the error file. Closing
 * the splash ends Application.Run and so Main, which never stops the child process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Net.Sockets;

namespace DrameRen
{
    public class SplashForm : Form
    {
        private Timer timer;
        /// <summary>
        /// Milliseconds counted as the sum of timer intervals, not measured time, so real time can
        /// run longer when ticks are delayed or blocked by the port probe.
        /// </summary>
        private int elapsed = 0;
        private Process nodeProc;
        private string startupErrFile;
        private int serverPort = 3000;
        private Label lblTitle;
        private Label lblSubtitle;
        private Label lblStatus;
        private Panel progressBar;

        public SplashForm(Process proc, string errFile, int port)
        {
            this.nodeProc = proc;
            this.startupErrFile = errFile;
            // Zero or negative ports fall back to 3000.
            this.serverPort = port > 0 ? port : 3000;

            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(420, 210);
            this.BackColor = Color.FromArgb(18, 18, 18);
            this.ShowInTaskbar = true;
            this.TopMost = true;

            lblTitle = new Label();
            lblTitle.Text = "DRAVETO CRM™";
            lblTitle.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(34, 197, 94); // draveto-green
            lblTitle.Location = new Point(32, 35);
            lblTitle.AutoSize = true;
            this.Controls.Add(lblTitle);

            lblSubtitle = new Label();
            lblSubtitle.Text = "Motore Locale 64-bit Sovrano • Architettura Blindata";
            lblSubtitle.Font = new Font("Segoe UI", 9, FontStyle.Regular);
            lblSubtitle.ForeColor = Color.FromArgb(160, 160, 160);
            lblSubtitle.Location = new Point(34, 70);
            lblSubtitle.AutoSize = true;
            this.Controls.Add(lblSubtitle);

            lblStatus = new Label();
            lblStatus.Text = "Inizializzazione ambiente locale protetto...";
            lblStatus.Font = new Font("Segoe UI", 8, FontStyle.Italic);
            lblStatus.ForeColor = Color.FromArgb(130, 130, 130);
            lblStatus.Location = new Point(34, 120);
            lblStatus.AutoSize = true;
            this.Controls.Add(lblStatus);

            progressBar = new Panel();
            progressBar.Size = new Size(354, 4);
            progressBar.Location = new Point(34, 145);
            progressBar.BackColor = Color.FromArgb(34, 197, 94);
            this.Controls.Add(progressBar);

            // With no window border, this draws a one-pixel frame; Width - 1 and Height - 1 keep
            // the right and bottom edges inside the drawable area.
            this.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(Color.FromArgb(45, 45, 45), 1)) {
                    e.Graphics.DrawRectangle(p, 0, 0, this.Width - 1, this.Height - 1);
                }
            };

            // Timer di monitoraggio del processo e della porta TCP (massimo 9 secondi)
            timer = new Timer();
            // With 150 ms steps, elapsed reaches 1050 at tick 7 and 1200 at tick 8, so the first
            // port probe happens on tick 8; the 9000 ms timeout is hit on tick 60.
            timer.Interval = 150;
            timer.Tick += delegate {
                elapsed += timer.Interval;

                // Controlla se il processo Node.js si è interrotto o ha restituito un errore
                if (nodeProc != null && nodeProc.HasExited)
                {
                    // The timer stops before the message box opens, because the modal box keeps
                    // processing messages and would otherwise let further ticks run this handler
                    // again.
                    timer.Stop();
                    // A clean exit closes the splash without any message.
                    if (nodeProc.ExitCode != 0)
                    {
                        // Hiding first keeps the TopMost splash from covering the error box.
                        this.Hide();
                        ShowStartupError(startupErrFile, nodeProc.ExitCode);
                    }
                    Close();
                    return;
                }

                // Verifica la apertura della porta TCP configurata per l'ascolto
                if (elapsed >= 1100 && IsLocalPortOpen(serverPort))
                {
                    timer.Stop();
                    Close();
                }
                // Sicurezza: timeout massimo di 9 secondi totali
                else if (elapsed >= 9000)
                {
                    // The timeout closes the splash without an error even if the port never
                    // opened.
                    timer.Stop();
                    Close();
                }
            };
            timer.Start();
        }

        private static bool IsLocalPortOpen(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult result = client.BeginConnect("127.0.0.1", port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(80));
                    if (success && client.Connected)
                    {
                        // Completes the asynchronous connect that BeginConnect started.
                        client.EndConnect(result);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Uses the error file's lines after the first as the message when they hold non-blank
        /// text. Otherwise it shows a generic message with the exit code. Read errors are ignored
        /// and also fall back to the generic text.
        /// </summary>
        private static void ShowStartupError(string errFile, int exitCode)
        {
            string msg = "Il motore locale di DRAVETO CRM si è arrestato in modo imprevisto (codice " + exitCode + ").\n\nControlla la cartella %APPDATA%\\DRAVETO CRM o contatta support@helpdesk.example.";
            try {
                if (File.Exists(errFile)) {
                    string[] lines = File.ReadAllLines(errFile, Encoding.UTF8);
                    if (lines.Length >= 2) {
                        string details = string.Join("\n", lines, 1, lines.Length - 1).Trim();
                        if (!string.IsNullOrEmpty(details)) {
                            msg = details + "\n\nDettagli salvati in: " + errFile;
                        }
                    }
                }
            } catch { }
            MessageBox.Show(msg, "DRAVETO CRM — Errore di Avvio", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static class Program
    {
        /// <summary>
        /// Returns the first PORT= line in .env.production whose value parses to a positive
        /// integer. For example, " PORT= 8080 " trims to "PORT= 8080", and Substring(5) gives "
        /// 8080", which becomes 8080. Lines with a bad value are skipped. The match is
        /// case-sensitive. A missing file or any read error gives 3000.
        /// </summary>
        private static int ReadConfiguredPort(string appDataDir)
        {
            try
            {
                string envPath = Path.Combine(appDataDir, ".env.production");
                if (File.Exists(envPath))
                {
                    foreach (string rawLine in File.ReadAllLines(envPath, Encoding.UTF8))
                    {
                        string line = rawLine.Trim();
                        if (line.StartsWith("PORT="))
                        {
                            int parsedPort;
                            if (int.TryParse(line.Substring(5).Trim(), out parsedPort) && parsedPort > 0)
                            {
                                return parsedPort;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return 3000;
        }

        /// <summary>
        /// Windows Forms needs the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string nodePath = Path.Combine(baseDir, "node.exe");
                string launcherPath = Path.Combine(baseDir, "launcher.js");

                if (!File.Exists(nodePath))
                {
                    MessageBox.Show("File node.exe non trovato in: " + baseDir, "DRAVETO CRM Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRAVETO CRM");
                string startupErrFile = Path.Combine(appDataDir, "startup_error.txt");

                // Pulisce file di errore precedenti
                try {
                    // Removing the old file keeps a previous run's error from being shown for this
                    // run.
                    if (File.Exists(startupErrFile)) File.Delete(startupErrFile);
                } catch { }

                int configuredPort = ReadConfiguredPort(appDataDir);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = nodePath;
                // Quoting the script path keeps a base folder that contains spaces as one
                // argument.
                psi.Arguments = "\"" + launcherPath + "\"";
                psi.WorkingDirectory = baseDir;
                // CreateNoWindow only has an effect when UseShellExecute is false.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                Process nodeProcess = Process.Start(psi);

                // Applicazione WinForms nativa
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                SplashForm splash = new SplashForm(nodeProcess, startupErrFile, configuredPort);
                Application.Run(splash);
            }
            catch (Exception ex)
            {
                // Any exception while finding, configuring or starting the process, or while
                // creating the form, ends here as a message box.
                MessageBox.Show("Errore di avvio: " + ex.Message, "DRAVETO CRM Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
