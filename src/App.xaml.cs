/*
 * The program's start: loads the settings, restarts elevated when AlwaysAdmin asks for it, waits in
 * the tray when started with --startup, and otherwise shows the splash and then the main window.
 * The application ends only through MainWindow.CloseApp.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace FlexonForgeUltimate;

public partial class App : Application
{
    /// <summary>
    /// A declined elevation prompt leaves this process running unelevated. With --startup the main
    /// window is created, and so its tray icon, but not shown.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);var settings=SettingsStore.Load();
        if(settings.AlwaysAdmin&&!Environment.IsPrivilegedProcess)
        {
            try{Process.Start(new ProcessStartInfo(Environment.ProcessPath!,string.Join(" ",e.Args.Select(a=>"\""+a+"\""))){UseShellExecute=true,Verb="runas"});Shutdown();return;}
            catch(Win32Exception){}
        }
        if(e.Args.Contains("--startup",StringComparer.OrdinalIgnoreCase)){_=new MainWindow();return;}
        await new SplashWindow().RunAsync();new MainWindow().Show();
    }
}
