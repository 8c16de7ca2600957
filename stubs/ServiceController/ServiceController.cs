// Stand-in for System.ServiceProcess.ServiceController: the Windows service manager is a host these machines lack.
// A service is known by the record the Topshelf stand-in (stubs/Topshelf) writes while it runs: the process id, then
// the executable, the working directory and the arguments, one a line.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : ComponentModel.Component
    {
        private readonly string record;

        public ServiceController(string name)
        {
            record = Path.Combine(Path.GetTempPath(), "topshelf-services", name);
        }

        public ServiceControllerStatus Status => IsAlive() ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        // Starts the service once, the way it was last started; a service never recorded cannot be started.
        public void Start()
        {
            var lines = File.ReadAllLines(record);
            var arguments = string.Join(" ", lines.Skip(3).Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            Process.Start(new ProcessStartInfo(lines[1], arguments) { WorkingDirectory = lines[2], UseShellExecute = false });
        }

        private bool IsAlive()
        {
            if (!File.Exists(record)) return false;
            try
            {
                return !Process.GetProcessById(int.Parse(File.ReadAllLines(record)[0])).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
