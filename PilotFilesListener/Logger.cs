/*
 * Configures log4net lazily and hands out one shared logger named "CadFarmApp" through Instance.
 * InitLog adds a size-rolling file appender under CommonApplicationData\ASCON\CadFarmApp\Logs and
 * a console appender to the calling assembly's repository, then returns the named logger.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using System;
using System.IO;
using System.Reflection;

namespace PilotFilesListener
{
    public sealed class Logger
    {
        /// <summary>
        /// Lazy runs InitLog once, on the first access to Instance.
        /// </summary>
        private static readonly Lazy<ILog> InstanceHolder = new Lazy<ILog>(InitLog);

        public static ILog Instance => InstanceHolder.Value;

        public static ILog InitLog()
        {
            return InitLog("CadFarmApp");
        }

        public static ILog InitLog(string loggerName)
        {
            var fileAppender = new RollingFileAppender
            {
                AppendToFile = true,
                File = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ASCON", "CadFarmApp", "Logs", $"{loggerName}.log")
            };
            var layout = new PatternLayout("%date [%thread] %-5level [%logger{1}] %message%newline");
            var levelMatchFilter = new LevelMatchFilter {LevelToMatch = Level.All};
            levelMatchFilter.ActivateOptions();
            fileAppender.ImmediateFlush = true;
            fileAppender.AppendToFile = true;
            // Files roll by size, and at most 10 backups are kept.
            fileAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
            fileAppender.MaxSizeRollBackups = 10;
            fileAppender.DatePattern = "yyyy - MM - dd";
            // MinimalLock holds the file open only while writing, so other processes can open the
            // log between writes.
            fileAppender.LockingModel = new FileAppender.MinimalLock();
            fileAppender.ActivateOptions();
            fileAppender.Layout = layout;
            fileAppender.AddFilter(levelMatchFilter);
            fileAppender.Name = "RevitToIfcConverterAppender";

            // Each call adds both appenders to this repository again.
            var hierarchy = LogManager.GetRepository(Assembly.GetCallingAssembly());

            BasicConfigurator.Configure(hierarchy, fileAppender);

            var errorFilter = new LevelMatchFilter {LevelToMatch = Level.Error, AcceptOnMatch = true};
            errorFilter.ActivateOptions();

            var consoleAppender = new ConsoleAppender();
            consoleAppender.ActivateOptions();
            consoleAppender.Layout = layout;
            consoleAppender.AddFilter(errorFilter);
            // The error filter accepts Error events and DenyAllFilter rejects everything else, so
            // only Error-level messages reach the console.
            consoleAppender.AddFilter(new DenyAllFilter());

            BasicConfigurator.Configure(hierarchy, consoleAppender);

            return LogManager.GetLogger(loggerName);
        }
    }
}
