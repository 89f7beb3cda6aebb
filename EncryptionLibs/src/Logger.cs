/*
 * Configures log4net in code so that the root logger writes Info-level and higher events both to a
 * size-rolled file and to an in-memory buffer. Each call adds appenders to the root rather than
 * replacing existing ones.
 */
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Filter;
using log4net.Repository.Hierarchy;
using log4net.Layout;

namespace EncryptionLibs
{
    public class Logger
    {
        ///<summary>
        /// Initialize logger to print to a file on disk.
        ///</summary>
        /// <param name="fileName">Name of the file to print to.</param>
        public static void Setup(string fileName)
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();

            var patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%date [%thread] %-5level %logger - %message%newline";
            patternLayout.ActivateOptions();

            var roller = new RollingFileAppender();
            roller.AppendToFile = true;
            roller.File = fileName;
            roller.Layout = patternLayout;
            // Rolls by size at 1000 KB, keeping two older files, while the active file keeps its
            // given name.
            roller.MaxSizeRollBackups = 2;
            roller.MaximumFileSize = "1000KB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            roller.ActivateOptions();
            hierarchy.Root.AddAppender(roller);

            var memory = new MemoryAppender();
            memory.ActivateOptions();
            hierarchy.Root.AddAppender(memory);

            // Info threshold means Debug events are dropped even though the file is named
            // debug.log.
            hierarchy.Root.Level = Level.Info;
            // Marks the repository as configured so log4net does not treat it as unconfigured.
            hierarchy.Configured = true;
        }

    }
}
