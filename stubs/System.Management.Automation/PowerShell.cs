// Stand-in for Windows PowerShell's System.Management.Automation, which Mono cannot load:
// Invoke hands the script to pwsh (PowerShell 7 on PATH) and brings its errors back.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management.Automation
{
    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    public class ErrorRecord
    {
        private readonly string message;

        public ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }

    public class PSDataStreams
    {
        public List<ErrorRecord> Error { get; } = new List<ErrorRecord>();
    }

    public class SessionStateProxy
    {
        internal StringBuilder Assignments { get; } = new StringBuilder();

        /// <summary>
        /// Each value is kept as its string form, so the script sees a string where the library
        /// would pass the object itself.
        /// </summary>
        public void SetVariable(string name, object value)
        {
            Assignments.Append("$" + name + "=" + PowerShell.Quote(Convert.ToString(value)) + ";");
        }
    }

    public class PowerShell : IDisposable
    {
        // Runs $s in pwsh's own runspace; a terminating error's message comes back on standard
        // error with exit code 1, otherwise each error record, ended by a NUL.
        private const string Host = "$p=[powershell]::Create('CurrentRunspace');"
            + "try{$p.AddScript($s).Invoke()}catch{[Console]::Error.Write($_.Exception.InnerException.Message);exit 1}"
            + "$p.Streams.Error|%{[Console]::Error.Write(\"$_`0\")}";
        private readonly StringBuilder script = new StringBuilder();

        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public bool HadErrors { get { return Streams.Error.Count > 0; } }

        // A single-quoted literal; PowerShell reads the typographic single quotes as quotes too.
        internal static string Quote(string text)
        {
            return "'" + Regex.Replace(text, "['\u2018-\u201B]", "$0$0") + "'";
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string text)
        {
            script.Append(text);
            return this;
        }

        /// <summary>
        /// Unlike the library's Invoke, which returns the pipeline output as a collection, this
        /// returns nothing and leaves output on the console; a null Runspace fails here, where the
        /// library would make its own.
        /// </summary>
        public void Invoke()
        {
            // The variables go in front of the script itself, where pwsh's own $PSScriptRoot and
            // $PSCommandPath would otherwise hide them.
            string text = Runspace.SessionStateProxy.Assignments.ToString() + script;
            string command = "$s=" + Quote(text) + ";" + Host;
            ProcessStartInfo psi = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -OutputFormat Text -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)));
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            using (Process pwsh = Process.Start(psi))
            {
                string errors = pwsh.StandardError.ReadToEnd();
                pwsh.WaitForExit();
                if (pwsh.ExitCode != 0) throw new RuntimeException(errors);
                foreach (string message in errors.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Streams.Error.Add(new ErrorRecord(message));
                }
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions
    {
        UseCurrentThread
    }

    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// The session state argument is ignored.
        /// </summary>
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public SessionStateProxy SessionStateProxy { get; } = new SessionStateProxy();

        /// <summary>
        /// This does nothing, unlike the library, where Open opens the runspace and changes its
        /// state.
        /// </summary>
        public void Open()
        {
        }

        public void Dispose()
        {
        }
    }
}
