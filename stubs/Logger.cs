// Stand-in for the host program's base library (DataIO.Logger): class loggers that hand on to NLog.
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        private readonly NLog.Logger _logger;

        internal DAIOLogger(NLog.Logger logger)
        {
            _logger = logger;
        }

        public void Info(string message, params object[] args) => _logger.Info(message, args);

        public void Debug(string message) => _logger.Debug(message);
    }

    public static class DAIOLogManager
    {
        /// <summary>NLog's logger named after the class whose code calls this.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger(NLog.LogManager.GetLogger(new StackFrame(1, false).GetMethod().DeclaringType.FullName));
        }
    }
}
