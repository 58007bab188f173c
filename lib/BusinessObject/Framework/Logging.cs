/*
 * Holds one shared logger named eRARules and two helpers: LogMessage logs at Info level and
 * LogException at Error level, each passing the exception along.
 */
using System;
using log4net;

namespace cyviRix.Framework.Util
{
	public static class Logging
	{
		public static readonly ILog MyLogger = LogManager.GetLogger("eRARules");

		public static void LogMessage(ILog logger, string message, Exception ex) => logger.Info(message, ex);

		public static void LogException(ILog logger, string message, Exception ex) => logger.Error(message, ex);
	}
}
