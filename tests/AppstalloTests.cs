/*
 * Tests an Appstallo.exe release build under mono. Start writes a PowerShell module beside the EXE
 * and launches it from the temp folder with the module name and an extra argument. One theory
 * checks the module name, EXE path and working directory the script sees. The other expects
 * failing scripts to raise a window titled Appstallo, which xdotool closes with Return.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class AppstalloTests
{
    private static readonly string ExeDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Release/net48"));

    // Writes the module beside the EXE and starts it as a user would, from another folder.
    private static Process Start(string dir, string module, string body)
    {
        File.WriteAllText(Path.Combine(dir, module + ".ps1"), body);
        ProcessStartInfo psi = new ProcessStartInfo("mono");
        psi.ArgumentList.Add(Path.Combine(dir, "Appstallo.exe"));
        psi.ArgumentList.Add(module);
        psi.ArgumentList.Add("extra");
        psi.WorkingDirectory = Path.GetTempPath();
        return Process.Start(psi);
    }

    // The second EXE is a copy in a folder with a typographic apostrophe, which PowerShell reads as a quote too.
    [Theory]
    [InlineData("net48")]
    [InlineData("O’Brien")]
    public void RunsModuleWithoutDialog(string folder)
    {
        string dir = Path.GetFullPath(Path.Combine(ExeDir, "..", folder));
        // For net48 the path resolves back to ExeDir, so nothing is copied.
        if (dir != ExeDir)
        {
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(ExeDir))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            }
        }
        string output = Path.Combine(Path.GetTempPath(), "appstallo-run.txt");
        File.Delete(output);
        using (Process app = Start(dir, "runjob", "\"$env:APPSTALLO_MODULE|$env:APPSTALLO_EXE|$PWD\" > '" + output + "'"))
        {
            Assert.True(app.WaitForExit(60000));
        }
        // The script writes module, EXE path and PWD joined by bars, so PWD must equal the EXE
        // folder, not the temp folder.
        Assert.Equal("runjob|" + Path.Combine(dir, "Appstallo.exe") + "|" + dir, File.ReadAllText(output).Trim());
    }

    [Theory]
    [InlineData("Write-Error eins; Write-Error zwei")]
    [InlineData("throw 'kaputt'")]
    public void ErrorsShowDialog(string body)
    {
        using (Process app = Start(ExeDir, "errorjob", body))
        using (Process xdotool = Process.Start("xdotool", "search --sync --name Appstallo key Return"))
        {
            // xdotool --sync waits until the window exists; 60 seconds without it fails the test.
            Assert.True(xdotool.WaitForExit(60000), "no dialog");
            Assert.True(app.WaitForExit(30000));
        }
    }
}
