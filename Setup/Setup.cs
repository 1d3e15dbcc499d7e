/*
 * Installs a launcher for the current Windows user from a zip embedded in this executable, and
 * uninstalls it when the running file is named Uninstall.exe. Main reads the command-line switches
 * and chooses between the install window, the uninstall window and a silent test install. Install
 * unpacks the payload into a uniquely named staging folder and checks each file against a bundled
 * SHA-256 manifest. It then downloads and SHA-512-checks the Microsoft .NET runtime archives, and
 * swaps the staging folder into Target, keeping the previous install as a backup until the swap
 * succeeds. A marker file written into every install it creates is what both Install and Uninstall
 * require before they touch an existing folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

public static class Setup
{
    /// <summary>
    /// Names the install folder under LocalApplicationData\Programs and the per-user uninstall
    /// registry key, so Install and Uninstall must agree on it.
    /// </summary>
    static readonly string Product = "VIVI2RennenexLauncher";
    /// <summary>
    /// User data folder that Uninstall removes only when asked; its last path segment is checked
    /// again before deletion.
    /// </summary>
    static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VIVI2Rennenex");
    /// <summary>
    /// Not readonly, because test mode replaces it with the --dir argument before any install or
    /// uninstall work runs.
    /// </summary>
    static string Target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Product);
    static bool TestMode;
    static bool Silent;
    /// <summary>
    /// Presence of this file marks a folder as created by this setup; Install, its rollback and
    /// Uninstall all test for it before deleting or overwriting.
    /// </summary>
    static readonly string Marker = ".prilatix-installed";
    static string RuntimeCache;
    /// <summary>
    /// Progress sink for InstallRuntime; it starts as a no-op so silent runs need no UI, and
    /// ShowInstall replaces it with a UI-thread update.
    /// </summary>
    static Action<string> Update = text => { };

    /// <summary>
    /// Each row is {local file name, download URL, expected lowercase hex SHA-512}; InstallRuntime
    /// walks the rows in order and extracts both archives into the same dotnet folder.
    /// </summary>
    static readonly string[,] RuntimeFiles =
    {
        {
            "core-runtime.zip",
            "https://builds.dotnet.microsoft.com/dotnet/Runtime/8.0.33/dotnet-runtime-8.0.33-win-x64.zip",
            "ceb56fa91c15aa7c465db8cd42ee4e978589c58885cd1f164f8fcde7231ea15c3cfc0bcddb2e6b452238b3687a3e2bcb3683349b8b92a7172e03154ed280be67"
        },
        {
            "desktop-runtime.zip",
            "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/8.0.33/windowsdesktop-runtime-8.0.33-win-x64.zip",
            "30c33a48ee8f329d09067d7c89ba13aead9d996326e88d065ca36a691d8da6508b8692191e1b39e872d3139a1363581ffdfb34a32a3600fdc0195be63869d631"
        }
    };

    [STAThread]
    public static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Plain membership checks, so the switches may appear in any order.
        TestMode = args.Contains("--test-mode");
        Silent = args.Contains("--silent");
        int cache = Array.IndexOf(args, "--runtime-cache");
        // A runtime cache folder is honoured only in test mode; otherwise the archives are always
        // downloaded.
        if (TestMode && cache >= 0 && cache + 1 < args.Length) RuntimeCache = args[cache + 1];
        if (TestMode)
        {
            int dir = Array.IndexOf(args, "--dir");
            // Exit code 2 means test mode was asked for without a --dir value.
            if (dir < 0 || dir + 1 >= args.Length) return 2;
            Target = Path.GetFullPath(args[dir + 1]);
            // The test target must lie inside the Documents folder or the temp path, otherwise
            // Main exits with code 3 before anything is written.
            if (!(Target + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !Target.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) return 3;
        }

        try
        {
            // The registry UninstallString points at Uninstall.exe inside Target, so running that
            // copy takes this branch instead of installing.
            if (Path.GetFileName(Assembly.GetExecutingAssembly().Location).Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase)) return ShowUninstall();
            // Only the test-mode silent path skips the window; it never opens the launcher
            // afterwards.
            if (TestMode && Silent) { Install(false); return 0; }
            return ShowInstall();
        }
        catch (Exception ex)
        {
            // Any failure returns exit code 1, reported on stderr when silent and in a message box
            // otherwise.
            if (Silent) Console.Error.WriteLine(ex.Message);
            else MessageBox.Show(ex.Message, "PRILATIX RENNENEX · No se pudo completar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static Form Window(string title)
    {
        return new Form
        {
            Text = title, Width=610, Height=410, StartPosition=FormStartPosition.CenterScreen,
            BackColor=Color.FromArgb(3,9,26), ForeColor=Color.FromArgb(230,243,255),
            Font=new Font("Segoe UI",10), FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false
        };
    }

    private static Label Text(Form f, string text, int top, int size, Color color)
    {
        // Labels with a font size above 20 get a height of 55, all others 65; for example the
        // size-25 title gets 55 and the size-10 body text gets 65.
        var l = new Label{Text=text, Left=30, Top=top, Width=540, Height=size>20?55:65, Font=new Font("Segoe UI", size), ForeColor=color};
        f.Controls.Add(l); return l;
    }

    private static int ShowInstall()
    {
        using(var f = Window("Instalar PRILATIX RENNENEX BETA"))
        {
            Text(f, "PRILATIX RENNENEX BETA", 30, 25, Color.FromArgb(97,223,252));
            Text(f, "Instalación para tu usuario de Windows. No necesita permisos de administrador.\n\nEl launcher incluye Lite y Pro, descarga verificada y acceso Microsoft preparado. La sesión depende de la configuración oficial del servidor.", 100, 10, Color.FromArgb(169,188,210));
            var open = new CheckBox{Text="Abrir el launcher al finalizar", Checked=true, Left=30, Top=210, Width=500}; f.Controls.Add(open);
            var status = Text(f, "Se instalará en: " + Target, 246, 9, Color.FromArgb(169,188,210));
            var install = new Button{Text="Instalar", Left=410, Top=310, Width=145, Height=40, BackColor=Color.FromArgb(97,223,252), ForeColor=Color.Black, FlatStyle=FlatStyle.Flat};
            f.Controls.Add(install);
            // Install runs on a worker thread so the window keeps painting; on failure the message
            // is shown in the status label and the button is enabled again for a retry.
            install.Click += async (s,e) => {
                // BeginInvoke moves each progress message from the worker thread onto the UI
                // thread, and messages are dropped once the form is disposed.
                Update = text => { if(!f.IsDisposed) f.BeginInvoke(new Action(() => status.Text = text)); };
                install.Enabled = false;
                // Refresh paints the new status before the first await gives control back to the
                // message loop.
                status.Text = "Instalando y verificando archivos…"; f.Refresh();
                try {
                    await Task.Run(() => Install(open.Checked));
                    MessageBox.Show("Launcher instalado. Microsoft y las ediciones sin aprobar permanecen identificados como pendientes.", "PRILATIX RENNENEX");
                    f.Close();
                } catch(Exception ex) { status.Text = ex.Message; install.Enabled = true; }
            };
            // The exit code is 0 whether or not the user actually installed.
            f.ShowDialog(); return 0;
        }
    }

    private static int ShowUninstall()
    {
        using(var f = Window("Desinstalar PRILATIX RENNENEX BETA"))
        {
            Text(f, "Hasta la próxima aventura.", 30, 24, Color.FromArgb(97,223,252));
            Text(f, "Se eliminará el programa y sus accesos directos. Por defecto se conservan tus instancias, capturas y ajustes.\n\nCerrá el launcher y Minecraft antes de continuar.", 110, 10, Color.FromArgb(169,188,210));
            var remove = new CheckBox{Text="Eliminar también TODOS mis datos de PRILATIX (irreversible)", Checked=false, Left=30, Top=225, Width=535}; f.Controls.Add(remove);
            var button = new Button{Text="Desinstalar", Left=410, Top=310, Width=145, Height=40}; f.Controls.Add(button);
            button.Click += (s,e) => {
                // Removing data needs a second Yes confirmation; any other answer cancels the
                // whole uninstall, not only the data removal.
                if(remove.Checked && MessageBox.Show("¿Eliminar permanentemente tus mundos locales, capturas, ajustes y sesiones de PRILATIX?", "Eliminar datos", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)!=DialogResult.Yes) return;
                try { Uninstall(remove.Checked); MessageBox.Show("Programa retirado. " + (remove.Checked?"Se eliminaron los datos personales solicitados.":"Tus datos personales se conservaron."), "PRILATIX"); f.Close(); }
                catch(Exception ex){ MessageBox.Show(ex.Message); }
            };
            f.ShowDialog(); return 0;
        }
    }

    /// <summary>
    /// Walks from the path up to the drive root and throws if any existing ancestor is a reparse
    /// point, such as a junction or symbolic link. Folders that do not exist yet are skipped.
    /// </summary>
    private static void NoLinks(string path)
    {
        DirectoryInfo d = new DirectoryInfo(Path.GetFullPath(path));
        while (d != null)
        {
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("No se admite instalar o quitar el programa a través de enlaces/junctions.");
            d = d.Parent;
        }
    }

    private static void InstallRuntime(string stage)
    {
        string runtime = Path.Combine(stage, "dotnet");
        Directory.CreateDirectory(runtime);
        // Forces TLS 1.2 for the WebClient downloads below.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        for (int n = 0; n < RuntimeFiles.GetLength(0); n++)
        {
            string fileName = RuntimeFiles[n, 0];
            string downloaded = Path.Combine(stage, fileName);
            // In test mode the archive is copied from the cache instead, but it still goes through
            // the same SHA-512 check.
            if (TestMode && RuntimeCache != null) File.Copy(Path.Combine(RuntimeCache, fileName), downloaded);
            else using (var client = new WebClient())
            using (var input = client.OpenRead(RuntimeFiles[n, 1]))
            using (var output = File.Create(downloaded))
            {
                // A 128 KiB (131072-byte) read buffer.
                byte[] buffer = new byte[1 << 17];
                int read;
                long total = 0;
                var watch = Stopwatch.StartNew();
                long lastProgress = 0;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read); total += read;
                    // Progress is reported at most about every 250 ms, in whole megabytes; for
                    // example, 3,000,000 bytes shows as 2 MB.
                    if (watch.ElapsedMilliseconds - lastProgress > 250) { Update("Descargando runtime oficial de Microsoft: " + (total/1048576) + " MB"); lastProgress = watch.ElapsedMilliseconds; }
                }
            }
            // BitConverter yields "AB-CD-…", so dashes are removed and the text is lowercased to
            // match the stored hash format.
            using (var sha = System.Security.Cryptography.SHA512.Create())
            using (var file = File.OpenRead(downloaded))
                if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant() != RuntimeFiles[n, 2])
                    throw new IOException("El runtime de Microsoft no pasó la verificación SHA512.");
            using (var archive = ZipFile.OpenRead(downloaded))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are folder entries; folders are created as needed
                    // for the files instead.
                    if (entry.Name == "") continue;
                    string destination = Path.GetFullPath(Path.Combine(runtime, entry.FullName));
                    // The resolved path must stay under the runtime folder; an entry such as
                    // "..\x" resolves outside it and aborts the install.
                    if (!destination.StartsWith(runtime + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Runtime con ruta inválida.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    entry.ExtractToFile(destination, true);
                }
            }
            // The archive is deleted after extraction, so only the unpacked runtime remains in the
            // staging folder.
            File.Delete(downloaded);
        }
    }

    private static void EnsureClosed()
    {
        try
        {
            // Opening succeeds only while the launcher holds this named mutex; in that case the
            // IOException escapes, because only the not-found exception is caught.
            using (var mutex = Mutex.OpenExisting("Local\\VIVI2RennenexLauncher")) { }
            throw new IOException("Cerrá el launcher antes de instalar o desinstalar.");
        }
        catch (WaitHandleCannotBeOpenedException) { }
    }

    private static void Install(bool open)
    {
        EnsureClosed(); NoLinks(Target);
        // Refuses a non-empty target that lacks the marker, so folders this setup did not create
        // are never overwritten.
        if (Directory.Exists(Target) && Directory.EnumerateFileSystemEntries(Target).Any() && !File.Exists(Path.Combine(Target, Marker))) throw new IOException("La carpeta de instalación contiene archivos ajenos. No se modificará.");
        if (Process.GetProcessesByName("VIVI2Launcher").Length > 0) throw new IOException("Cerrá el launcher antes de actualizarlo.");
        // A new GUID suffix gives each attempt its own staging folder beside Target, on the same
        // volume, so the later Directory.Move is a rename.
        string stage = Target + ".staging-" + Guid.NewGuid().ToString("N");
        string backup = Target + ".previous";
        Directory.CreateDirectory(stage);
        bool replacing = false;
        try
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                if (stream == null) throw new IOException("Instalador incompleto.");
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    foreach (var entry in archive.Entries)
                    {
                        if (entry.Name == "") continue;
                        string destination = Path.GetFullPath(Path.Combine(stage, entry.FullName));
                        if (!destination.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Ruta de instalador inválida.");
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // Without the overwrite flag, so a duplicate entry name in the payload
                        // makes extraction throw.
                        entry.ExtractToFile(destination);
                    }
            }
            // Each manifest line is "hash", two spaces, then a relative path; each listed file
            // must resolve inside the staging folder and match its SHA-256.
            foreach (string line in File.ReadAllLines(Path.Combine(stage, "install-files.sha256")))
            {
                int split = line.IndexOf("  "); string expected=line.Substring(0, split), name=line.Substring(split + 2);
                string file=Path.GetFullPath(Path.Combine(stage,name));
                if(!file.StartsWith(stage+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Manifiesto inválido.");
                using(var sha=System.Security.Cryptography.SHA256.Create())
                using(var stream=File.OpenRead(file))
                    if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant()!=expected) throw new IOException("Integridad del instalador inválida.");
            }
            InstallRuntime(stage);
            // The marker is written only after every check has passed, so a half-built folder
            // never looks like a valid install.
            File.WriteAllText(Path.Combine(stage, Marker), "PRILATIX RENNENEX BETA 0.1.0");
            // A leftover backup from an earlier attempt stops the install before anything is
            // moved.
            if (Directory.Exists(backup)) throw new IOException("Existe una instalación anterior pendiente en " + backup + ". Revisala antes de continuar.");
            // The old install is moved aside rather than deleted so the catch block can restore
            // it.
            if (Directory.Exists(Target)) { Directory.Move(Target, backup); replacing = true; }
            Directory.Move(stage, Target);
            if (!TestMode)
            {
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"PRILATIX RENNENEX.lnk"));
                string menu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"PRILATIX RENNENEX");
                Directory.CreateDirectory(menu); Shortcut(Path.Combine(menu,"PRILATIX RENNENEX.lnk"));
                using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+Product))
                {
                    key.SetValue("DisplayName","PRILATIX RENNENEX BETA"); key.SetValue("DisplayVersion","0.1.0"); key.SetValue("Publisher","PRILATIX RENNENEX");
                    key.SetValue("InstallLocation",Target); key.SetValue("DisplayIcon",Path.Combine(Target,"Launch.exe")); key.SetValue("UninstallString","\""+Path.Combine(Target,"Uninstall.exe")+"\""); key.SetValue("NoModify",1); key.SetValue("NoRepair",1);
                }
            }
            // The backup is removed only after the move, shortcuts and registry entries have all
            // succeeded.
            if (replacing) Directory.Delete(backup, true);
            if(open && !TestMode) Process.Start(new ProcessStartInfo(Path.Combine(Target,"Launch.exe")){UseShellExecute=true,WorkingDirectory=Target});
        }
        catch
        {
            // Rollback deletes the new Target only if it carries the marker, and moves the backup
            // back only if Target is then gone.
            if (replacing && Directory.Exists(backup)) { if (Directory.Exists(Target) && File.Exists(Path.Combine(Target, Marker))) Directory.Delete(Target, true); if (!Directory.Exists(Target)) Directory.Move(backup, Target); }
            throw;
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }

    private static void Shortcut(string path)
    {
        // WScript.Shell is late-bound COM, so each call goes through InvokeMember instead of a
        // typed interface.
        Type t = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(t);
        object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[]{path});
        link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[]{Path.Combine(Target,"Launch.exe")});
        link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[]{Target});
        link.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[]{"PRILATIX RENNENEX BETA"});
        link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        // Releases both COM objects at once instead of waiting for finalization.
        Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
    }

    private static void Uninstall(bool removeData)
    {
        EnsureClosed(); NoLinks(Target);
        // Without the marker nothing is deleted, even if Target exists.
        if (!File.Exists(Path.Combine(Target,Marker))) throw new IOException("No se reconoce esta instalación; no se borrarán archivos.");
        if (Process.GetProcessesByName("VIVI2Launcher").Length > 0) throw new IOException("Cerrá el launcher antes de desinstalar.");
        if (!TestMode)
        {
            string desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"PRILATIX RENNENEX.lnk"); if(File.Exists(desktop)) File.Delete(desktop);
            string menu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"PRILATIX RENNENEX"); if(Directory.Exists(menu)) Directory.Delete(menu,true);
            // The false argument makes a missing uninstall key acceptable instead of an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+Product,false);
        }
        // Data removal happens before program files are deleted, and only after the link check and
        // a check that the folder's last segment is exactly the expected name.
        if(removeData) { NoLinks(Data); if(Path.GetFileName(Data)!="VIVI2Rennenex") throw new IOException("Ruta de datos inesperada."); if(Directory.Exists(Data)) Directory.Delete(Data,true); }
        string manifest = Path.Combine(Target,"install-files.sha256");
        // Only files listed in the manifest are deleted, each after its path is checked to stay
        // inside Target; files the user added elsewhere in Target are kept.
        foreach(string line in File.ReadAllLines(manifest)){ string name=line.Substring(line.IndexOf("  ")+2); string p=Path.GetFullPath(Path.Combine(Target,name)); if(!p.StartsWith(Target+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Ruta de desinstalación inválida."); if(File.Exists(p)) File.Delete(p); }
        File.Delete(manifest); File.Delete(Path.Combine(Target,Marker));
        // The runtime is not in the manifest, so its folder is removed as a whole.
        if(Directory.Exists(Path.Combine(Target,"dotnet"))) Directory.Delete(Path.Combine(Target,"dotnet"),true);
        // A child path is always longer than its parent's, so sorting by length deletes inner
        // folders first. A parent emptied that way, such as a\b once a\b\c is gone, is then
        // removed in the same pass.
        foreach(var d in Directory.GetDirectories(Target,"*",SearchOption.AllDirectories).OrderByDescending(d=>d.Length)) { if(!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
        // Target itself is kept if anything unlisted remains in it.
        if(!Directory.EnumerateFileSystemEntries(Target).Any()) Directory.Delete(Target);
    }
}
