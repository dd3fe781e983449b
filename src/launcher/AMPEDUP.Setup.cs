/*
 * Runs one of several PowerShell scripts through the system Windows PowerShell and passes back its
 * result. If the assembly embeds a setup ZIP, the ZIP is extracted to a new temp folder and the
 * setup script runs from there. Otherwise the command-line flags pick a script beside the
 * executable. Console modes stream the child's output and return its exit code, setup mode reports
 * errors on failure, and the finally block deletes any extracted folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

internal static class Bootstrap
{
    private const string SetupResource = "AMPEDUP.Setup.zip";

    /// <summary>
    /// Doubles the trailing backslashes so the closing quote is not escaped when the argument is
    /// parsed, e.g. C:\Games\ becomes "C:\Games\\".
    /// </summary>
    private static string QuotePath(string path)
    {
        string trimmed = path.TrimEnd('\\');
        return "\"" + trimmed + new string('\\', (path.Length - trimmed.Length) * 2) + "\"";
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Stays null unless a payload was extracted, and the finally block relies on that.
        string extracted = null;
        try
        {
            string searchRoot = AppDomain.CurrentDomain.BaseDirectory;
            bool hasPayload;
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(SetupResource))
            {
                hasPayload = payload != null;
                if (hasPayload)
                {
                    // The "N" format gives 32 hex digits with no hyphens, so each run gets its own
                    // folder.
                    extracted = Path.Combine(Path.GetTempPath(), "AMPEDUP-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(extracted);
                    using (ZipArchive setup = new ZipArchive(payload, ZipArchiveMode.Read))
                        setup.ExtractToDirectory(extracted);
                    searchRoot = extracted;
                }
            }
            // With a payload, all three mode flags are false, so launcher flags are ignored.
            // Managed mode depends only on recomplauncher.json being in the base directory.
            bool managed = !hasPayload && File.Exists(Path.Combine(searchRoot, "recomplauncher.json"));
            bool prepare = !hasPayload && args.Length > 0 && args[0] == "--prepare";
            bool play = !hasPayload && args.Length == 1 && args[0] == "--play";
            // Prepare needs a managed install and exactly the form --prepare --game <path>.
            if (prepare && (!managed || args.Length != 3 || args[1] != "--game"))
                throw new ArgumentException("Use the Windows ZIP and pass --prepare --game <path>.");
            // Priority order: payload setup, then prepare, then play, then the interactive wizard.
            string script = hasPayload ? "setup-wizard.ps1" :
                prepare ? "prepare-for-launcher.ps1" :
                play ? "launch.ps1" : "launcher-wizard.ps1";
            string scriptPath = Path.Combine(searchRoot, script);
            if (!File.Exists(scriptPath))
                throw new FileNotFoundException("The launcher files are incomplete.", scriptPath);
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"WindowsPowerShell\v1.0\powershell.exe");
            ProcessStartInfo start = new ProcessStartInfo(powershell,
                "-NoProfile -ExecutionPolicy Bypass -STA -File \"" + scriptPath + "\"");
            start.WorkingDirectory = searchRoot;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            string trustedModules = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"WindowsPowerShell\v1.0\Modules");
            string programModules = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"WindowsPowerShell\Modules");
            // This replaces the inherited value, so the child searches only these two module
            // folders.
            start.EnvironmentVariables["PSModulePath"] = trustedModules + ";" + programModules;
            // Play can receive both -Managed and -Headless, but prepare never receives -Managed.
            if (prepare)
                start.Arguments += " -Game " + QuotePath(Path.GetFullPath(args[2]));
            else if (managed)
                start.Arguments += " -Managed";
            if (play)
                start.Arguments += " -Headless";
            if (prepare || play)
            {
                // Redirection lets the output be relayed line by line to this process's console
                // below.
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
            }
            if (hasPayload)
            {
                start.RedirectStandardError = true;
                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i];
                    if (arg == "-SelfTestNoShortcut")
                        start.Arguments += " " + arg;
                    else if (arg == "-SelfTestImage" || arg == "-SelfTestDestination" || arg == "-SelfTestDesktop")
                    {
                        // Each of these options takes the next argument, which is wrapped in plain
                        // quotes. A missing value, an embedded quote or a trailing backslash would
                        // break that quoting, so it is rejected.
                        if (++i >= args.Length || args[i].IndexOf('"') >= 0 || args[i].EndsWith("\\"))
                            throw new ArgumentException("Expected a full path for " + arg);
                        start.Arguments += " " + arg + " \"" + args[i] + "\"";
                    }
                    else throw new ArgumentException("Unknown setup argument: " + arg);
                }
            }
            using (Process process = Process.Start(start))
            {
                if (prepare || play)
                {
                    // Null Data marks the end of the stream.
                    process.OutputDataReceived += (sender, line) => { if (line.Data != null) Console.WriteLine(line.Data); };
                    process.ErrorDataReceived += (sender, line) => { if (line.Data != null) Console.Error.WriteLine(line.Data); };
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    return process.ExitCode;
                }
                if (hasPayload)
                {
                    // Reading to the end before waiting keeps the child from blocking on a full
                    // error pipe.
                    string errors = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        if (string.IsNullOrWhiteSpace(errors))
                            errors = "Setup stopped unexpectedly (exit code " + process.ExitCode + ").";
                        // Long error text is cut to 1800 characters for the message box.
                        if (errors.Length > 1800) errors = errors.Substring(0, 1800);
                        // A dialog appears only for a plain double-click run; runs with self-test
                        // arguments rely on the exit code alone.
                        if (args.Length == 0)
                            MessageBox.Show(errors, "AMPEDUP! setup failed",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return process.ExitCode;
                }
            }
            // Wizard modes return as soon as the script starts, without waiting for it.
            return 0;
        }
        catch (Exception ex)
        {
            if (args.Length == 0)
                MessageBox.Show(ex.Message, "AMPEDUP!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
                Console.Error.WriteLine(ex.Message);
            return 1;
        }
        finally
        {
            if (extracted != null)
            {
                // Deletion failures are ignored, e.g. when the child still holds files open, so
                // cleanup never replaces the exit code.
                try { Directory.Delete(extracted, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
