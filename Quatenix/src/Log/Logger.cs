using log4net;

namespace Quatenix.Log
{
    /// <summary>
    /// Classe statica che configura il logging dell'applicazione tramite log4net.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Percorso del file di log.
        /// </summary>
        static string logFile;
        /// <summary>
        /// Configurazione log4net scritta in xml.
        /// </summary>
        static string log4netConfig;

        /// <summary>
        /// The one logger that every part writes through.
        /// </summary>
        public static readonly ILog Instance;

        /// <summary>
        /// The static constructor runs once, before any member is first used, so the path and the
        /// configuration are ready before anyone calls Configure.
        /// </summary>
        static Logger()
        {
            // The file name is fixed and lives in the user's temporary folder, so every run
            // appends to the same log.
            logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ElneRia.log");

            // The file path is inserted into the XML as a quoted attribute value, so it must not
            // contain an apostrophe or the document will not parse.
            log4netConfig = @"<?xml version='1.0' encoding='utf-8' ?>                                                                                                                                                                 
<configuration>
<log4net>
<appender name='DefaultFileAppender' 
type='log4net.Appender.FileAppender' >
<param name='File' value='" + logFile + @"' />
<param name='AppendToFile' value='true' />
<layout type='log4net.Layout.PatternLayout'>
<!--        <param name='Header' value='[Header]\r\n'/>
<param name='Footer' value='[Footer]\r\n'/>-->
<param name='ConversionPattern' value='%date{yyyy-MM-dd HH:mm:ss zz} %-5level [%class.%method]: %message%newline' />
</layout>
<filter type='log4net.Filter.LevelRangeFilter'>
<param name='LevelMin' value='DEBUG' />
<param name='LevelMax' value='FATAL' />
</filter>
</appender>

<root>
<level value='ALL' />
<appender-ref ref='DefaultFileAppender' />
</root>

</log4net>
</configuration>
";
            Configure();
            Instance = LogManager.GetLogger("ElneRia");
        }

        /// <summary>
        /// crea una nuova instanza basata su xml configuration del logger
        /// </summary>
        public static void Configure()
        {
            // XmlConfigurator reads from a stream, so the string is encoded as UTF-8 to match the
            // declared encoding. Calling Configure again applies the same settings again.
            using (var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(log4netConfig)))
            {
                log4net.Config.XmlConfigurator.Configure(stream);
            }
        }
    }
}
