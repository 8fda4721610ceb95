// Stand-in for the logging service, a server outside this project (and, in one-way mode, for the
// MSMQ queue before it): hosts ILogApiService and ILogApiServiceOneWay over basicHttpBinding and
// writes one line to standard output for each entry that it receives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using IM.Libraries.Contracts.DataContracts;
using IM.Libraries.Contracts.ServiceContracts;

namespace IM.Stubs
{
    /// <summary>
    /// Shows the address, logAgentId and every field of each Event that arrives, the Message decoded as UTF-8.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class LogApiService : ILogApiService, ILogApiServiceOneWay
    {
        public void LogEvent(Event logEvent, int logAgentId)
        {
            IEnumerable<string> fields = typeof(Event).GetProperties().Select(p => p.Name + "=" + Format(p.GetValue(logEvent)));
            Console.WriteLine("at=" + OperationContext.Current.IncomingMessageHeaders.To + " logAgentId=" + logAgentId + " " + string.Join(" ", fields));
        }

        private static string Format(object value)
        {
            if (value is byte[] bytes)
            {
                return Encoding.UTF8.GetString(bytes);
            }
            if (value is Dictionary<string, string> keyValues)
            {
                return "{" + string.Join(", ", keyValues.Select(pair => pair.Key + "=" + pair.Value)) + "}";
            }
            return Convert.ToString(value);
        }

        /// <summary>
        /// Listens at baseAddress + "LogApiService" and, with a host of its own (Mono drops one-way
        /// calls to a second endpoint below the first), at baseAddress + "LogApiServiceOneWay",
        /// until Enter is pressed or standard input ends.
        /// </summary>
        private static void Main(string[] args)
        {
            string baseAddress = args.Length > 0 ? args[0] : "http://localhost:8733/";
            LogApiService service = new LogApiService();
            ServiceHost host = new ServiceHost(service, new Uri(baseAddress + "LogApiService"));
            host.AddServiceEndpoint(typeof(ILogApiService), new BasicHttpBinding(), "");
            ServiceHost hostOneWay = new ServiceHost(service, new Uri(baseAddress + "LogApiServiceOneWay"));
            hostOneWay.AddServiceEndpoint(typeof(ILogApiServiceOneWay), new BasicHttpBinding(), "");
            host.Open();
            hostOneWay.Open();
            Console.WriteLine("Listening at " + host.BaseAddresses[0] + " and " + hostOneWay.BaseAddresses[0] + "; Enter stops.");
            Console.ReadLine();
            hostOneWay.Close();
            host.Close();
        }
    }
}
