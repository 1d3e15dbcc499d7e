/*
 * Runs the WPF app in one of three modes chosen by command-line flags. It can render the main
 * window to a PNG, run runtime verification and set the exit code, or launch normally. A normal
 * launch is guarded by a session-wide named mutex so only one launcher opens. Unhandled dispatcher
 * exceptions show a message and are marked handled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
namespace Prilatix.Launcher;
public partial class App : System.Windows.Application {
/// <summary>
/// Held in a field so ownership lasts until OnExit disposes it.
/// </summary>
Mutex? mutex;
protected override async void OnStartup(StartupEventArgs e) {
base.OnStartup(e);
DispatcherUnhandledException += (s,a) => { System.Windows.MessageBox.Show("Ocurrió un error. Cerrá el launcher y volvé a abrirlo. No se modificó tu cuenta.","PRILATIX SKYMON"); a.Handled = true; };
if (e.Args.Contains("--render-preview")) {
var idx = Array.IndexOf(e.Args, "--render-preview");
// The window is never shown, so layout is measured and arranged by hand at 1100×760 before
// rendering.
try { var w = new MainWindow(); var root = (FrameworkElement)w.Content; root.Measure(new(1100,760)); root.Arrange(new(0,0,1100,760)); root.UpdateLayout(); var rtb=new RenderTargetBitmap(1100,760,96,96,System.Windows.Media.PixelFormats.Pbgra32); rtb.Render(root); var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(rtb)); using var fs=System.IO.File.Create(e.Args[idx+1]); encoder.Save(fs); }
catch(Exception ex){ System.IO.File.WriteAllText(e.Args[idx+1]+".error.txt", ex.ToString()); }
Shutdown(); return; }
if (e.Args.Contains("--verify-runtime")) {
var idx=Array.IndexOf(e.Args, "--verify-runtime");
try { await RuntimeVerification.Run(e.Args[idx+1]); Environment.ExitCode = 0; }
catch (Exception ex) { System.IO.File.WriteAllText(System.IO.Path.Combine(e.Args[idx+1],"runtime-error.txt"), ex.ToString()); Environment.ExitCode=1; }
Shutdown(); return;
}
// created is false when another instance in this session already owns the mutex.
mutex = new Mutex(true, @"Local\VIVI2RennenexLauncher", out var created);
if (!created) {
System.Windows.MessageBox.Show("El launcher ya está abierto.", "PRILATIX");
Shutdown();
return;
}
new MainWindow().Show();
}
protected override void OnExit(ExitEventArgs e) { mutex?.Dispose(); base.OnExit(e); }
}
