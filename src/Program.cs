/*
 * Chooses at startup between the desktop app and a Windows service. In service mode the host reads
 * the saved configuration, turns each configured target into a target view model, hands them to
 * the monitor engine, and stops the engine again when the service stops. Progress and failures are
 * appended to a log file next to the executable.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using PacketlossMonitor.Models;
using PacketlossMonitor.Services;
using PacketlossMonitor.ViewModels;

namespace PacketlossMonitor
{
    /// <summary>
    /// Starts the window and tray, or with --headless the monitor engine alone as a Windows
    /// service (the About screen installs the exe that way).
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // The match is exact and case-sensitive, so any other spelling of the flag starts the
            // desktop app.
            if (args.Contains("--headless"))
            {
                // Run blocks until the service is stopped, so the return is reached only after the
                // service ends.
                ServiceBase.Run(new WindowsServiceHost());
                return;
            }

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }

    /// <summary>
    /// Windows Service entry point for the Packet Loss Monitor.
    ///
    /// Writes diagnostics to monitor.log alongside the executable.
    /// </summary>
    public class WindowsServiceHost : ServiceBase
    {
        private MonitorService? _monitorService;
        private readonly string _logPath;

        public WindowsServiceHost()
        {
            ServiceName    = "ContosoPktMon";
            CanStop        = true;
            CanPauseAndContinue = false;
            AutoLog        = true;
            // BaseDirectory is the executable's folder, so the log location does not depend on the
            // process working directory.
            _logPath       = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "monitor.log");
        }

        protected override void OnStart(string[] args)
        {
            Log("Service OnStart — initialising monitor engine");

            try
            {
                var configService = new ConfigService(null);
                var alertService  = new AlertService();
                var historyService= new HistoryService(null);

                _monitorService = new MonitorService(alertService, historyService);

                MonitorConfig loadedConfig = configService.Load();

                // A target without its own latency limit inherits the global one: LatencyMs null
                // with a global threshold of 150 gives 150, while a target value of 80 keeps 80.
                var targets = loadedConfig.Targets
                    .Select(t => new TargetViewModel
                    {
                        Name              = t.Name,
                        Host              = t.Host,
                        Description       = t.Description,
                        LatencyThresholdMs = t.LatencyMs ?? loadedConfig.Thresholds.LatencyMs
                    })
                    .ToList();

                _monitorService.Start(loadedConfig, targets);
                Log($"Monitor engine started — watching {targets.Count} target(s)");
            }
            catch (Exception ex)
            {
                Log($"OnStart FAILED: {ex}");
                // Stop leads to OnStop, where the engine is still null if a constructor threw
                // before it was assigned, hence the null-conditional call there.
                ExitCode = 1;
                Stop();
            }
        }

        protected override void OnStop()
        {
            Log("Service OnStop — shutting down monitor engine");
            _monitorService?.Stop();
            Log("Service stopped");
        }

        private void Log(string message)
        {
            try
            {
                var dir = Path.GetDirectoryName(_logPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [INFO] service: {message}{Environment.NewLine}");
            }
            catch { /* swallow log failures — don't crash the service over logging */ }
        }
    }
}
