using System.IO;
using System.ServiceProcess;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using pGina.Service.Impl;

namespace pGina.Service.ServiceHost
{
    /// <summary>
    /// The Windows service named "pGina", which runs the audit subsystem.
    /// </summary>
    public class AuditHostService : ServiceBase
    {
        private AuditService m_auditService;

        public AuditHostService()
        {
            ServiceName = "pGina";
        }

        protected override void OnStart(string[] args)
        {
            m_auditService = new AuditService();
            m_auditService.Start();
        }

        protected override void OnStop()
        {
            m_auditService?.Stop();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            ConfigureLogging();
            ServiceBase.Run(new AuditHostService());
        }

        /// <summary>
        /// Logs to the console (seen when the service runs in the foreground) and to service.log
        /// in the log folder beside the audit files.
        /// </summary>
        private static void ConfigureLogging()
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            var console = new ConsoleAppender { Layout = layout };
            console.ActivateOptions();
            var file = new FileAppender
            {
                File = Path.Combine(AuditConfiguration.GetLogsFolderPath(), "service.log"),
                AppendToFile = true,
                Layout = layout
            };
            file.ActivateOptions();
            BasicConfigurator.Configure(console, file);
        }
    }
}
