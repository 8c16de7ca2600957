// Stand-in for Topshelf: the HostFactory.Run, HostConfigurator, ServiceControl and HostControl members that
// ServiceBootstrapper and LicenseWindowsService call. It runs the service in the console until Ctrl+C or SIGTERM,
// and records the service it runs, and how it was started, for the ServiceController stand-in (stubs/ServiceController).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Topshelf
{
    public interface HostControl
    {
    }

    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    // Installing as a Windows service (run-as account, delayed start, recovery, display name) has no host here:
    // those calls are accepted and ignored.
    public class HostConfigurator
    {
        internal readonly Dictionary<string, Action<bool>> Switches = new Dictionary<string, Action<bool>>();
        internal Func<ServiceControl> ServiceFactory;
        internal string ServiceName = "service";

        public void AddCommandLineSwitch(string name, Action<bool> action) => Switches[name] = action;
        public void Service<T>(Func<T> factory) where T : class, ServiceControl => ServiceFactory = factory;
        public void SetServiceName(string name) => ServiceName = name;
        public void SetDisplayName(string name) { }
        public void RunAsLocalSystem() { }
        public void StartAutomaticallyDelayed() { }
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator());
    }

    public class ServiceRecoveryConfigurator
    {
        public void RestartService(int delayInMinutes) { }
    }

    public static class HostFactory
    {
        // Where running services are recorded: one file per service name holding the process id, then the
        // executable, the working directory and the arguments, one a line.
        private static readonly string RecordFolder = Path.Combine(Path.GetTempPath(), "topshelf-services");

        private class ConsoleHostControl : HostControl
        {
        }

        public static int Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);

            var args = Environment.GetCommandLineArgs().Skip(1).ToList();
            foreach (var (name, action) in configurator.Switches)
                if (args.Contains("-" + name) || args.Contains("--" + name))
                    action(true);

            var stopped = new ManualResetEventSlim();
            Action<PosixSignalContext> onSignal = context =>
            {
                context.Cancel = true;
                stopped.Set();
            };
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);

            var hostControl = new ConsoleHostControl();
            var service = configurator.ServiceFactory();
            var record = Path.Combine(RecordFolder, configurator.ServiceName);
            int exitCode;
            try
            {
                if (!service.Start(hostControl))
                    throw new Exception($"Service {configurator.ServiceName} did not start.");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return Environment.ExitCode = 1;
            }

            WriteRecord(record);
            stopped.Wait();
            try
            {
                exitCode = service.Stop(hostControl) ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                exitCode = 1;
            }
            // The record stays, as an installed service stays known to the service manager when stopped.
            return Environment.ExitCode = exitCode;
        }

        private static void WriteRecord(string record)
        {
            // Started through the dotnet host, the program's own dll is the first argument to pass again.
            var executable = Environment.ProcessPath;
            var args = Environment.GetCommandLineArgs();
            if (Path.GetFileNameWithoutExtension(executable) != "dotnet")
                args = args.Skip(1).ToArray();

            Directory.CreateDirectory(RecordFolder);
            File.WriteAllLines(record, new[] { Environment.ProcessId.ToString(), executable, Environment.CurrentDirectory }.Concat(args));
        }
    }
}
