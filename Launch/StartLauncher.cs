using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Lanzador minimo: no registra hotkeys, no lee audio y no conserva ventanas: solo inicia la app .NET.
public static class StartLauncher
{
    /// <summary>
    /// Wraps each argument in double quotes so paths and arguments containing spaces reach the
    /// program as single arguments. Backslashes before a quote, or at the end, are doubled.
    /// </summary>
    static string Quote(string s)
    {
        return "\"" + Regex.Replace(Regex.Replace(s, @"(\\*)""", "$1$1\\\""), @"(\\+)\z", "$1$1") + "\"";
    }

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string dotnet = Path.Combine(root, "dotnet", "dotnet.exe");
            if (!File.Exists(dotnet)) throw new IOException("Falta el runtime de Microsoft. Volvé a ejecutar el instalador de PRILATIX.");
            string arguments = Quote(Path.Combine(root, "VIVI2Launcher.dll"));
            foreach (string arg in args) arguments += " " + Quote(arg);

            ProcessStartInfo psi = new ProcessStartInfo(dotnet, arguments);
            psi.WorkingDirectory = root;
            // Must stay false, since environment variables and CreateNoWindow only apply when the
            // shell is not used.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // .NET necesita saber dónde está su runtime embebido.
            psi.EnvironmentVariables["DOTNET_ROOT"] = Path.Combine(root, "dotnet");
            // Does not wait, so 0 means started, not the program's own exit code.
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "PRILATIX SKYMON");
            return 1;
        }
    }
}
