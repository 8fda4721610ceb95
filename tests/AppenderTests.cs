/*
 * Tests the appender end to end. Each delivery test opens a Service on localhost:8740 at both
 * contract paths, logs through log4net and then waits for the recorded entries. Logger builds a
 * fresh repository on every call, so each test gets its own appender instance. LogOneEntryWith
 * runs the logging in a separate AppDomain because the IsOneWay setting comes from the
 * configuration file. The last test opens no Service, so the appender's call has nowhere to go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml;
using IM.Libraries.Contracts.DataContracts;
using IM.Libraries.Contracts.ServiceContracts;
using log4net;
using log4net.Config;
using log4net.Core;
using Xunit;

namespace IM.Tests
{
    /// <summary>
    /// Logs through log4net configured with the appender, against a service hosted here that keeps what it receives.
    /// </summary>
    public class AppenderTests
    {
        /// <summary>
        /// Logging service at the addresses of the test's App.config.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        public class Service : ILogApiService, ILogApiServiceOneWay, IDisposable
        {
            /// <summary>
            /// Received and Paths are appended together under lock(Received), so index i of each
            /// list describes the same call.
            /// </summary>
            public readonly List<Event> Received = new List<Event>();
            public readonly List<string> Paths = new List<string>();
            private readonly ServiceHost[] hosts;

            public Service()
            {
                // The constructor opens both hosts, so the port is bound before the test logs
                // anything. The using blocks close the hosts before the next Service reopens them.
                hosts = new[] { Open(typeof(ILogApiService), "LogApiService"), Open(typeof(ILogApiServiceOneWay), "LogApiServiceOneWay") };
            }

            private ServiceHost Open(Type contract, string path)
            {
                // Passing this instance requires InstanceContextMode.Single, which is set on the
                // class, and both hosts then share this one object and its lists.
                ServiceHost host = new ServiceHost(this, new Uri("http://localhost:8740/" + path));
                host.AddServiceEndpoint(contract, new BasicHttpBinding(), "");
                host.Open();
                return host;
            }

            public void LogEvent(Event logEvent, int logAgentId)
            {
                lock (Received)
                {
                    Received.Add(logEvent);
                    // This records a value such as "/LogApiServiceOneWay", which
                    // IsOneWayChoosesTheEndpoint compares.
                    Paths.Add(OperationContext.Current.IncomingMessageHeaders.To.AbsolutePath);
                }
            }

            public List<Event> Wait(int count)
            {
                // The count is polled under the lock for up to 10000 ms, and a timeout fails the
                // test. The live list is returned, so callers index only below count.
                Assert.True(SpinWait.SpinUntil(() => { lock (Received) return Received.Count >= count; }, 10000));
                return Received;
            }

            public void Dispose()
            {
                foreach (ServiceHost host in hosts)
                {
                    host.Close();
                }
            }
        }

        private static ILog Logger()
        {
            XmlDocument xml = new XmlDocument();
            // The appender is named by type and assembly, and level ALL lets both Info and Error
            // entries through.
            xml.LoadXml("<log4net><appender name='IM' type='IM.Log4NetAppender, IM.Log4NetAppender' />"
                + "<root><level value='ALL' /><appender-ref ref='IM' /></root></log4net>");
            // A new repository name on each call keeps appender instances from being shared;
            // "test" is the logger name.
            string name = Guid.NewGuid().ToString();
            XmlConfigurator.Configure(LogManager.CreateRepository(name), xml.DocumentElement);
            return LogManager.GetLogger(name, "test");
        }

        private static void LogOneEntry()
        {
            Logger().Info("entry");
        }

        /// <summary>
        /// The setting is read from the application's configuration file, so the entry is logged in an application
        /// domain of its own whose file holds the given IM.Log4Net.IsOneWay.
        /// </summary>
        private static void LogOneEntryWith(string isOneWay)
        {
            string file = Path.GetTempFileName();
            // The text matches only when the copied file says value="false" in exactly this form.
            // For example, isOneWay "yes" produces value="yes".
            File.WriteAllText(file, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("\"IM.Log4Net.IsOneWay\" value=\"false\"", "\"IM.Log4Net.IsOneWay\" value=\"" + isOneWay + "\""));
            AppDomain domain = AppDomain.CreateDomain(isOneWay, null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            // LogOneEntry runs inside the new domain, which reads the temporary configuration
            // file.
            domain.DoCallBack(LogOneEntry);
            AppDomain.Unload(domain);
            File.Delete(file);
        }

        [Fact]
        public void RequestReplyDeliversEachEntry()
        {
            using (Service service = new Service())
            {
                ILog log = Logger();
                Exception error = new InvalidOperationException("broken");
                // The non-ASCII text checks that Message survives a UTF-8 round trip.
                log.Info("Grüße");
                log.Error("second", error);
                // With a null message, an empty Message is expected.
                log.Error(null, error);
                List<Event> received = service.Wait(3);
                Assert.Equal("Grüße", Encoding.UTF8.GetString(received[0].Message));
                Assert.Equal(Level.Info.Value, received[0].LogStatusId);
                // LogText is expected to be empty without an exception and to equal the
                // exception's ToString() with one.
                Assert.Equal("", received[0].LogText);
                Assert.Equal("second", Encoding.UTF8.GetString(received[1].Message));
                Assert.Equal(Level.Error.Value, received[1].LogStatusId);
                Assert.Equal(error.ToString(), received[1].LogText);
                Assert.Equal("", Encoding.UTF8.GetString(received[2].Message));
                Assert.All(received, e => Assert.Equal("BasicHttpBinding_ILogApiService", e.EndPointName));
                // Entries from one logger are expected to share ApplicationInterchangeId, while
                // each entry gets its own LocalInterchangeId.
                Assert.Equal(received[0].ApplicationInterchangeId, received[1].ApplicationInterchangeId);
                Assert.NotEqual(received[0].LocalInterchangeId, received[1].LocalInterchangeId);
            }
        }

        /// <summary>
        /// "true" is expected to route to the one-way path, while "yes" is not taken as true and
        /// goes to the request-reply path.
        /// </summary>
        [Theory]
        [InlineData("true", "/LogApiServiceOneWay")]
        [InlineData("yes", "/LogApiService")]
        public void IsOneWayChoosesTheEndpoint(string isOneWay, string path)
        {
            using (Service service = new Service())
            {
                LogOneEntryWith(isOneWay);
                service.Wait(1);
                Assert.Equal(path, service.Paths[0]);
            }
        }

        [Fact]
        public void ValuesSetOnTheAppenderWinOverTheDefaults()
        {
            Guid id = Guid.NewGuid();
            // Each property is expected to reach its matching Event field. The two ID strings
            // become Guids, while ApplicationInterchangeId stays a string.
            Log4NetAppender appender = new Log4NetAppender
            {
                OriginalMessageType = "Order", EndPointName = "orders", EndPointUri = "queue://orders", LogStatusID = 7,
                LogText = "text", ProcessingUser = "user", ProcessName = "process", ProcessingMachineName = "machine",
                ProcessingModuleName = "module", ProcessingModuleType = "type", AppInterchangeIDStr = id.ToString(),
                LocInterchangeIDStr = id.ToString(), ServiceInstanceActivityIDStr = id.ToString(), LogAgentID = 3, EventNumber = 5
            };
            LoggingEvent entry = new LoggingEvent(typeof(AppenderTests), null, "test", Level.Info, "message", null);
            using (Service service = new Service())
            {
                appender.DoAppend(entry);
                Event e = service.Wait(1)[0];
                Assert.Equal(new object[] { "Order", "orders", "queue://orders", 7, "text", "user", "process", "machine", "module", "type", id.ToString(), id, id, 3, 5 },
                    new object[] { e.OriginalMessageTypeName, e.EndPointName, e.EndPointUri, e.LogStatusId, e.LogText, e.ProcessingUser, e.ProcessName,
                        e.ProcessingMachineName, e.ProcessingModuleName, e.ProcessingModuleType, e.ApplicationInterchangeId, e.LocalInterchangeId,
                        e.ServiceInstanceActivityId, e.LogAgentId, e.EventNumber });
            }
        }

        [Fact]
        public void DoAppendThrowsWhenTheServiceIsNotListening()
        {
            LoggingEvent entry = new LoggingEvent(typeof(AppenderTests), null, "test", Level.Info, "message", null);
            // No Service is open, so nothing listens on port 8740, and the failure is expected to
            // propagate out of DoAppend.
            Assert.Throws<EndpointNotFoundException>(() => new Log4NetAppender().DoAppend(entry));
        }
    }
}
