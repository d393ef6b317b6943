using HomeworkGate.Core;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;

using static HomeworkGate.Installer;

namespace HomeworkGate;

internal static class Program
{
  // The server to talk to, which an environment variable can point somewhere else.
  public static string Server=>
    Environment.GetEnvironmentVariable("HG_SERVER")?? "https://api.study-lock.example";

  [STAThread]
  private static int Main(string[] args)
  {
    Application.EnableVisualStyles();
    var places= Places.Default();
    var mode= args.FirstOrDefault()?? "";

    // Crashes are written down, so they can be seen rather than guessed at.
    using var telemetry= StartTelemetry(places, service: mode== "--service");
    // Disposed here too, because the process ends before the using at Main's end would run.
    AppDomain.CurrentDomain.UnhandledException+= (_, e) =>
    {
      places.Log($"crashed: {e.ExceptionObject}", LogLevel.Critical);
      telemetry?.Dispose();
    };
    Application.ThreadException+= (_, e)=> places.Log($"unhandled: {e.Exception}", LogLevel.Error);
    // Marked observed, so the failure is logged rather than taken further.
    TaskScheduler.UnobservedTaskException+= (_, e)=> { places.Log($"unobserved task: {e.Exception}", LogLevel.Error); e.SetObserved(); };

    return Run(args, places, mode);
  }

  /// <summary>
  /// Where the build’s signals go, and how much is written down locally even without anywhere to send it.
  /// </summary>
  private static ILoggerFactory?StartTelemetry(Places places, bool service)
  {
    try
    {
      var metadata= typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .ToDictionary(a=> a.Key, a=> a.Value?? "");
      var process= service? "homework-gate-windows-lock": "homework-gate-windows";
      var version= typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion.Split('+')[0]?? "";

      // The server this device was set up for, where there is one yet. A device being set up has none, so the environment variable keeps working.
      var server= Device.Load(places)?.Server;
      var opt= new TelemetryOptions(
        metadata.GetValueOrDefault("OTEL_EXPORTER_OTLP_ENDPOINT", ""),
        metadata.GetValueOrDefault("OTEL_EXPORTER_OTLP_HEADERS", ""),
        process,
        version,
        InstallId.Get(places),
        Telemetry.EnvironmentFor(server, Environment.GetEnvironmentVariable("HG_SERVER")),
        Telemetry.Arch());

      // Each process keeps its own held folder, so the service and the tray don't share one.
      var held= Path.Combine(places.Root, "otlp", process);
      var factory= Telemetry.Start(opt, held);
      places.Logger= factory?.CreateLogger("homework-gate");
      if (factory!= null) places.Log($"telemetry: started, {Telemetry.Held(held)} held", LogLevel.Information);
      return factory;
    }
    catch (Exception e) { places.Log($"telemetry didn't start: {e.Message}", LogLevel.Warning); return null; }
  }

  private static int Run(string[] args, Places places, string mode)
  {
    switch (mode)
    {
      case "--install":
        // The id of the process that started setup, handed over on the command line.
        if (int.TryParse(args.ElementAtOrDefault(2), out var launcher)) LauncherId= launcher;
        Application.Run(new SetupForm(places, args.ElementAtOrDefault(1)?? $"{Environment.UserName}’s laptop"));
        // The window closes itself when it succeeds, so closing is not the success signal.
        return SetupForm.Succeeded? 0: 1;
      case "--uninstall":
        // Without administrator rights, the same mode starts again elevated; a declined prompt
        // throws Win32Exception and this returns quietly.
        if (!IsAdministrator())
        {
          try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--uninstall")
                 { UseShellExecute= true, Verb= "runas" }); }
          catch (System.ComponentModel.Win32Exception) { }
          return 0;
        }
        Uninstall(places);
        MessageBox.Show("Homework Gate is removed from this computer.", "Homework Gate");
        return 0;
      case "--unlock-now":
        if (!IsAdministrator())
        {
          try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--unlock-now")
                 { UseShellExecute= true, Verb= "runas" }); }
          catch (System.ComponentModel.Win32Exception) { }
          return 0;
        }
        UnlockNow();
        MessageBox.Show("The lock is off on this computer until it restarts.", "Homework Gate");
        return 0;
      case "--update":
        return Updater.RunAsync(places).GetAwaiter().GetResult();
      case "--after-update":
        return Updater.AfterUpdateAsync(places).GetAwaiter().GetResult();
      case "--service":
        // Blocks until the service stops.
        ServiceBase.Run(new LockService(places));
        return 0;
      case "--tray":
        // Only one tray runs at a time; a second one waits a little for the first to go, then gives up.
        using (var runs= new Mutex(false, "Local\\HomeworkGateTray"))
        {
          try { if (!runs.WaitOne(TimeSpan.FromSeconds(15))) return 0; }
          catch (AbandonedMutexException) { } // the last one stopped without saying goodbye, which is not a reason to stop opening
          Application.Run(new TrayContext(places));
        }
        return 0;
      default:
        var existing= Device.Load(places);
        // Both are required: a device whose uninstall failed part-way may have one without the other, and installing again puts the rest back.
        if (existing!= null && File.Exists(InstalledExe))
        {
          StartTray();
          Application.Run(new StatusForm(places, existing));
          return 0;
        }
        return SetUpThenTray();
    }
  }

  // An install without an administrator can't put the lock where the child's account can't take it off. So setup goes through one UAC prompt, and then the signed-in user is left with a tray running as them, which is what opening the app from the Start menu would have given.
  public static int SetUpThenTray()
  {
    // The user name is taken here, before elevation, since the elevated process may run as another
    // account.
    var setup= new ProcessStartInfo(Environment.ProcessPath!,
      $"--install \"{Environment.UserName}’s laptop\" {Environment.ProcessId}")
    { UseShellExecute= true, Verb= "runas" };
    try
    {
      using var p= Process.Start(setup)!;
      p.WaitForExit();
      // A failed setup passes its exit code on and starts no tray.
      if (p.ExitCode!= 0) return p.ExitCode;
    }
    catch (System.ComponentModel.Win32Exception)
    {
      MessageBox.Show("Setup needs permission to add the Homework Gate printer. Run it again and choose Yes.", "Homework Gate");
      return 1;
    }
    StartTray();
    return 0;
  }

  private static bool IsAdministrator() =>
    new WindowsPrincipal(WindowsIdentity.GetCurrent())
      .IsInRole(WindowsBuiltInRole.Administrator);

  /// <summary>
  /// Started directly rather than through the shell, so it runs as the same user as this process.
  /// </summary>
  public static void StartTray() =>
    // Runs the exe that is installed rather than whichever copy this one happens to be, so reopening after a download doesn't leave the startup entry pointing at the folder it came from.
    Process.Start(new ProcessStartInfo(
      File.Exists(InstalledExe)? InstalledExe: Environment.ProcessPath!, "--tray")
    { UseShellExecute= false });
}
