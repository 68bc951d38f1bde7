/*
 * Sets up logging: the static constructor builds a temp-folder log path and inline log4net XML,
 * then calls Configure, which configures the Quatenix logger before loading that XML into log4net.
 */
using System.Text;
using System.IO;

namespace ElneRia.Log
{
    public static class Logger
    {
        private static string logFile;
        private static string log4netConfig;

        static Logger()
        {
            logFile = Path.Combine(System.IO.Path.GetTempPath(), "ElneRia.log");
            log4netConfig =
                    @"<?xml version='1.0' encoding='utf-8' ?>                                                                                                                                                                 
<configuration>
    <log4net>
    </log4net>
</configuration>
";
            Configure();
        }

        public static void Configure()
        {
            Quatenix.Log.Logger.Configure();

            // The XML string is fed to log4net as UTF-8 bytes in a memory stream, which is
            // disposed after log4net reads it.
            using (Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(log4netConfig)))
            {
                log4net.Config.XmlConfigurator.Configure(stream);
            }
        }
    }
}
