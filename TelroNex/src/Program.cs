/*
 * Sets up logging to a log file beside the executable and to the console, then picks a mode from
 * how the process was started. When a user runs it with "--install" it registers and starts the
 * Windows service, and with "--uninstall" it stops the service if needed and unregisters it. With
 * any other arguments it runs the synchronization in the console until a key is pressed. When the
 * service control manager starts it, a Service wrapper goes to ServiceBase.Run, and that wrapper's
 * OnStart and OnStop forward to the same SynchronizationService class. The installer class
 * supplies the account, start mode and name that the install helper registers.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using LdapSynchronizationEngine;

namespace TelroNex
{
    public class Program
    {
        /// <summary>
        /// The installer, the Service wrapper and the ServiceController lookups all read this one
        /// value, so they always agree on the name.
        /// </summary>
        public const string ServiceName = "TelroNex";

        static void Main(string[] args)
        {
            // The log file is resolved against the assembly's own directory rather than the
            // current working directory, so the service and console modes write to the same file.
            var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Set up the Trace environment
            var traceSource =
                      new TraceSource("DefaultTrace");
            // Removes the default listener, so events reach only the listeners added below.
            traceSource.Listeners.Clear();
            try
            {
                // FileMode.Append keeps entries from earlier runs, and FileShare.ReadWrite lets
                // another process open the log while this one holds it.
                var textWriterTraceListener =
                    new TextWriterTraceListener(
                        new FileStream(
                            Path.Combine(assemblyLocation, "TelroNex.log"),
                            FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                textWriterTraceListener.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ProcessId | TraceOptions.ThreadId;
                // Information level lets Critical, Error, Warning and Information events through
                // and drops Verbose ones.
                traceSource.Switch = new SourceSwitch("defaultSwitch", "default switch");
                traceSource.Switch.Level = SourceLevels.Information;
                traceSource.Listeners.Add(textWriterTraceListener);
            }
            catch (Exception ex)
            {
                // If the file can't be opened, logging goes on with the console listener alone.
                // The error is written straight to the console because no listener exists yet.
                Console.WriteLine("Can not create log file. {0}", ex.ToString());
            }

            var cl = new ConsoleTraceListener();
            cl.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ProcessId | TraceOptions.ThreadId;
            traceSource.Switch = new SourceSwitch("defaultSwitch", "default switch");
            traceSource.Switch.Level = SourceLevels.Information;
            traceSource.Listeners.Add(cl);
            // With AutoFlush on, each TraceSource event is flushed as soon as it is written, so
            // the log file stays current.
            Trace.AutoFlush = true;


            // This is false when the service control manager launches the process, which sends
            // control to the else branch.
            if (Environment.UserInteractive)
            {
                // user is running the console application
                var command = string.Concat(args);
                switch (command)
                {
                    case "--install":
                        traceSource.TraceEvent(TraceEventType.Information, 8, "Install service");
                        // InstallHelper runs the assembly's RunInstaller-marked installers and
                        // throws on failure, so the service is started only after a successful
                        // install.
                        ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                        traceSource.TraceEvent(TraceEventType.Information, 8, "Start service");
                        var sc = new ServiceController(ServiceName);
                        sc.Start();
                        // Blocks until the service reports Running, so the process doesn't exit
                        // while startup is pending.
                        sc.WaitForStatus(ServiceControllerStatus.Running);
                        return;
                    case "--uninstall":
                        // Returns early when no service with this name is registered, so the
                        // Status query below runs only on an installed service.
                        if (!ServiceController.GetServices().Any(s => s.ServiceName == ServiceName))
                        {
                            traceSource.TraceEvent(TraceEventType.Information, 8, "Can not uninstall service. Service not installed.");
                            return;
                        }

                        var scUninstall = new ServiceController(ServiceName);
                        if (scUninstall.Status != ServiceControllerStatus.Stopped)
                        {
                            traceSource.TraceEvent(TraceEventType.Information, 8, "Stop service");
                            scUninstall.Stop();
                            scUninstall.WaitForStatus(ServiceControllerStatus.Stopped);
                        }

                        traceSource.TraceEvent(TraceEventType.Information, 8, "Uninstall service");
                        // "/u" switches InstallHelper to uninstall mode for the same assembly
                        // path.
                        ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                        return;
                }

                // Running application as console
                traceSource.TraceEvent(TraceEventType.Information, 8, "Start service in console mode");
                // Console mode builds the same class the service wrapper uses, so config loading
                // and the timer behave alike in both modes.
                var service = new SynchronizationService(traceSource);
                service.Start(args);

                Console.WriteLine("Press any key to stop...");
                Console.ReadKey(true);
                service.Stop();
            }
            else
            {
                traceSource.TraceEvent(TraceEventType.Information, 8, "Starting service...");
                // ServiceBase.Run blocks until the service has stopped, and the wrapper is
                // disposed afterwards.
                using (var service = new Service(traceSource))
                {
                    // running the desired parts of your logic .
                    ServiceBase.Run(service);
                }
            }

            // Reached after console or service mode ends. The install and uninstall paths return
            // earlier and never log this.
            traceSource.TraceEvent(TraceEventType.Information, 8, "Exit");
        }

        /// <summary>
        /// Adapts SynchronizationService to the service control manager by forwarding start and
        /// stop to it.
        /// </summary>
        public class Service : ServiceBase
        {
            private readonly SynchronizationService service;

            public Service(TraceSource traceSource)
            {
                // No automatic event log entries are written for start and stop, so the trace
                // source is the only record.
                AutoLog = false;
                CanHandlePowerEvent = true;
                CanPauseAndContinue = false;
                CanShutdown = true;
                this.ServiceName = Program.ServiceName;

                // A missing config file makes this constructor throw, so ServiceBase.Run is never
                // reached.
                service = new SynchronizationService(traceSource);
            }

            protected override void OnStart(string[] args)
            {
                service.Start(args);
            }

            protected override void OnStop()
            {
                service.Stop();
            }

        }
    }

    /// <summary>
    /// RunInstaller(true) is the marker that InstallHelper looks for when it installs or uninstalls
    /// the assembly.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class MyWindowsServiceInstaller : Installer
    {
        public MyWindowsServiceInstaller()
        {
            var serviceProcessInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //set the privileges
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.DisplayName = "TelroNex";
            // The service starts with the system as well as after "--install".
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            //must be the same as what was set in Service's constructor
            serviceInstaller.ServiceName = Program.ServiceName;

            this.Installers.Add(serviceProcessInstaller);
            this.Installers.Add(serviceInstaller);
        }
    }
}
