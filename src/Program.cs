using System;
using System.Configuration;
using System.Windows.Forms;
using AccessLogic;
using log4net;
using log4net.Config;

namespace AccessTrackControlManager
{
    internal static class Program
    {
        /// <summary>
        /// Starts the manager: logging, the shared AccessTrack, the form with its TCP server and
        /// devices, and the poll of the request queues every pollSeconds.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            XmlConfigurator.Configure();
            ILog logger = LogManager.GetLogger("AccessTrack");
            AccessTrack acTrack = new AccessTrack();
            int tcpPort = Convert.ToInt32(ConfigurationManager.AppSettings["tcpPort"]);

            AccessControlManager form = new AccessControlManager(tcpPort, acTrack) { Text = "AccessTrack Control Manager" };

            Timer pollTimer = new Timer { Interval = Convert.ToInt32(ConfigurationManager.AppSettings["pollSeconds"]) * 1000 };
            pollTimer.Tick += (sender, e) =>
            {
                form.CheckCommands();
                form.CheckGrant();
                form.DeleteUsersFromDevices();
            };
            pollTimer.Start();

            logger.Info("AccessTrack Control Manager started");
            Application.Run(form);
        }
    }
}
