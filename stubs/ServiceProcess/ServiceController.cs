// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController, whose Mono version throws).
// The host's services are read from $HOST_STANDIN_DIR/services.txt, one "Name Status" a line (Status as in
// ServiceControllerStatus: Running, Stopped, ...). A service that the file does not list does not exist.
using System.IO;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                string file = Path.Combine(Environment.GetEnvironmentVariable("HOST_STANDIN_DIR") ?? ".", "services.txt");
                foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                {
                    string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2 && string.Equals(parts[0], name, StringComparison.OrdinalIgnoreCase))
                    {
                        return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), parts[1], true);
                    }
                }
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            }
        }

        public string DisplayName
        {
            get { return name; }
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
