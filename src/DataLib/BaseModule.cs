/*
 * Base for a module that listens on one KioskRemoting connection: the constructor keeps the
 * connection and a log4net logger, and hooks the derived class's OnModuleRevice to the
 * connection's ReceiveMessage event.
 */
using Kiosk.Remoting;
using KMSEntityLib.SystemEnum;
using log4net;

namespace DataLib
{
    /// <summary>
    /// 各Module的基底：持有遠端連線並接收其訊息
    /// </summary>
    public abstract class BaseModule
    {
        protected KioskRemoting mConnection;
        private ILog logger;

        protected BaseModule(KioskRemoting conn, ILog logger)
        {
            mConnection = conn;
            this.logger = logger;
            // The handler is attached before the derived constructor body runs, so a message can
            // reach the override early.
            conn.ReceiveMessage += OnModuleRevice;
        }

        protected abstract Module CurrentModule { get; }

        protected abstract void OnModuleRevice(object sender, KioskRemoting.ReceiveMessageEventArgs args);

        protected void LogInfo(object message)
        {
            logger.Info(message);
        }

        protected void LogError(object message)
        {
            logger.Error(message);
        }
    }
}
