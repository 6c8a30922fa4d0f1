/*
 * Relaunches itself elevated if the user is not an administrator, then runs a PowerShell script
 * embedded in its own assembly in an in-process runspace. The first command-line argument is the
 * module name, and it is passed along to the elevated instance. The program exposes its own path
 * and the module name to the script through process environment variables. It shows script errors
 * and unexpected exceptions in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Windows.Forms;

internal class AppstalloApp
{
    /// <summary>
    /// Checks whether the current process token is in the built-in Administrators role.
    /// </summary>
    private static bool IsAdmin()
    {
        WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns the embedded script text, or null when the resource is missing; Main treats null and
    /// empty alike.
    /// </summary>
    private static string ReadEmbeddedScript()
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream s = asm.GetManifestResourceStream("AppstalloEmbed.ps1"))
        {
            if (s == null) return null;
            // Honours a byte order mark if present and otherwise reads the stream as UTF-8.
            using (StreamReader reader = new StreamReader(s, true))
            {
                return reader.ReadToEnd();
            }
        }
    }

    [STAThread]
    private static void Main(string[] cliArgs)
    {
        string moduleName = (cliArgs != null && cliArgs.Length > 0) ? cliArgs[0] : "";

        if (!IsAdmin())
        {
            // Ohne Rechte: UAC-Anhebung anfordern, dann wieder diese EXE starten.
            try
            {
                string exe = Assembly.GetExecutingAssembly().Location;
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                psi.Arguments = "\"" + moduleName + "\"";
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception) { }
            // This instance ends whether or not the relaunch happened; if the elevation prompt is
            // declined, Process.Start throws and the catch ends silently.
            return;
        }

        try
        {
            string script = ReadEmbeddedScript();
            if (string.IsNullOrEmpty(script))
            {
                MessageBox.Show("Interne Ressource nicht gefunden.", "Appstallo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string exePath = Assembly.GetExecutingAssembly().Location;
            string exeDir = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory;
            // These are set before the runspace opens, so the script can read them through $env:.
            Environment.SetEnvironmentVariable("APPSTALLO_EXE", exePath, EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("APPSTALLO_MODULE", moduleName ?? "", EnvironmentVariableTarget.Process);
            // Makes relative paths in the script resolve against the exe's folder.
            Environment.CurrentDirectory = exeDir;

            InitialSessionState iss = InitialSessionState.CreateDefault();
            using (Runspace runspace = RunspaceFactory.CreateRunspace(iss))
            {
                // With UseCurrentThread the script runs on Main's STA thread, so any COM or UI
                // work in it gets a single-threaded apartment.
                runspace.ApartmentState = ApartmentState.STA;
                runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                runspace.Open();
                // Script text has no file behind it, so these variables make the script act as if
                // it were Appstallo.ps1 beside the exe.
                runspace.SessionStateProxy.SetVariable("PSScriptRoot", exeDir);
                runspace.SessionStateProxy.SetVariable("PSCommandPath", Path.Combine(exeDir, "Appstallo.ps1"));

                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddScript(script);
                    // Output is discarded; a terminating error throws and is shown by the outer
                    // catch.
                    ps.Invoke();

                    if (ps.HadErrors)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (ErrorRecord err in ps.Streams.Error)
                        {
                            // A separator goes only between records, so errors "A" and "B" give
                            // "A\n\nB".
                            if (!string.IsNullOrWhiteSpace(sb.ToString())) sb.Append("\n\n");
                            sb.Append(err.ToString());
                        }
                        string msg = sb.ToString();
                        if (string.IsNullOrWhiteSpace(msg)) msg = "Unbekannter PowerShell-Fehler.";
                        MessageBox.Show(msg, "Appstallo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fehler:\n\n" + ex.ToString(), "Appstallo", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
