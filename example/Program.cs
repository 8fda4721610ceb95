using log4net;
using log4net.Config;

namespace IM.Example
{
    /// <summary>
    /// The host's part: configures log4net from App.config and logs each argument as one entry.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            ILog log = LogManager.GetLogger(typeof(Program));
            foreach (string arg in args)
            {
                log.Info(arg);
            }
        }
    }
}
