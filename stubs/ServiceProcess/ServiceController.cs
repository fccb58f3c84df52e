// Stand-in for the Windows service manager's ServiceController, which Mono on Linux does not implement.
// It knows the SQL Server services MSSQL$<instance> only: such a service runs while the SQL Server
// stand-in answers the SQL Browser for <instance>, and Start() starts that stand-in from this folder.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : Component
    {
        private readonly string instance;

        public ServiceController(string name)
        {
            instance = name.Substring(name.IndexOf('$') + 1);
            Refresh();
        }

        public ServiceControllerStatus Status { get; private set; }

        public void Refresh()
        {
            using (UdpClient browser = new UdpClient())
            {
                browser.Client.ReceiveTimeout = 1000;
                byte[] query = Encoding.ASCII.GetBytes("\x04" + instance + "\0");
                browser.Send(query, query.Length, new IPEndPoint(IPAddress.Loopback, 1434));
                try
                {
                    IPEndPoint from = null;
                    browser.Receive(ref from);
                    Status = ServiceControllerStatus.Running;
                }
                catch (SocketException)
                {
                    Status = ServiceControllerStatus.Stopped;
                }
            }
        }

        public void Start()
        {
            string server = Path.Combine(Path.GetDirectoryName(typeof(ServiceController).Assembly.Location), "SqlServerStandIn.exe");
            // Through sh, in the background and with its streams on /dev/null, so the service outlives
            // the caller and holds none of its pipes.
            Process.Start(new ProcessStartInfo("/bin/sh",
                string.Format("-c \"mono '{0}' {1} </dev/null >/dev/null 2>&1 &\"", server, instance))
            { UseShellExecute = false }).WaitForExit();
        }
    }
}
