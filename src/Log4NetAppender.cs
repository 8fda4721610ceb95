/*
 * Turns each log4net logging event into an Event data contract and sends it to a logging service
 * over a WCF channel that is built and closed again within the same call. DoAppend reads an
 * application setting to choose between two named endpoint configurations, one for the one-way
 * contract and one for the request/reply contract. It then fills each Event field from the
 * matching internal property when that is set, and otherwise from the LoggingEvent or the
 * environment. AppGuid supplies one lazily created Guid for the whole process, used for events
 * whose application interchange id does not parse, so all such events share one id. PromotedValues
 * and NameValue are small holders for a name and its key/value pairs.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using IM.Libraries.Contracts.DataContracts;
using IM.Libraries.Contracts.ServiceContracts;
using log4net.Appender;
using log4net.Core;
using System.Configuration;
using System.Reflection;
using System.Text;

namespace IM
{
    /// <summary>
    /// AppGuid Class is used when the ApplicationInterchangeId value can't be determined.
    /// </summary>
    internal static class AppGuid
    {
        /// <summary>
        /// Empty marks the value as not yet generated. The check and assignment run under syncRoot,
        /// so threads that race on first use all see the same Guid.
        /// </summary>
        private static Guid appGuid = System.Guid.Empty;
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Guid used in Log4NetAppender when no ApplicationInterchangeId can be determined
        /// </summary>
        internal static Guid Guid
        {
            get
            {
                lock (syncRoot)
                {
                    if (appGuid == System.Guid.Empty)
                    {
                        appGuid = System.Guid.NewGuid();
                    }
                    return appGuid;
                }
            }
        }
    }

    #region Internal Messaging Helper Classes

    /// <summary>
    /// Pairs a name with an array of NameValue entries; both fields start null and the setters
    /// accept any value, so readers must handle null.
    /// </summary>
    internal class PromotedValues
    {
        private string name = null;
        private NameValue[] nameValue = null;

        internal string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        internal NameValue[] NameValue
        {
            get
            {
                return nameValue;
            }
            set
            {
                nameValue = value;
            }
        }
    }

    /// <summary>
    /// One key/value string pair; both auto-properties default to null and are stored without
    /// checks.
    /// </summary>
    internal class NameValue
    {
        internal string keyName { get; set; }

        internal string keyValue { get; set; }
    }

    #endregion Internal Messaging Helper Classes

    /// <summary>
    /// log4net appender of the logging proxy service
    /// </summary>
    public class Log4NetAppender : IAppender
    {
        // Fields
        /// <summary>
        /// The IM appender name.
        /// </summary>
        internal const string IM_APPENDER_NAME = "IM.IMAppender";
        /// <summary>
        /// Starts as IM_APPENDER_NAME and keeps that value until the Name setter replaces it, for
        /// example from the appender name in log4net configuration.
        /// </summary>
        private string name = IM_APPENDER_NAME;
        private string m_originalMessageType;
        private int m_eventNumber;
        private string m_endPointName;
        private string m_endPointUri;
        /// <summary>
        /// Sent both as Event.LogAgentId and as the second argument of LogEvent, and copied even
        /// when it is 0.
        /// </summary>
        private int m_logAgentID;
        /// <summary>
        /// Only a value above 0 overrides the status; 0, the default, or a negative value makes
        /// DoAppend use the event's level value instead.
        /// </summary>
        private int m_logStatusID;
        private string m_logText;
        private string m_processingUser;
        private string m_moduleType;
        private string m_processName;
        private string m_processingMachineName;
        private string m_processingModuleType;
        private string m_logApiServiceURI;
        private string m_appInterchangeIDStr;
        private string m_locInterchangeIDStr;
        private string m_serviceInstActivityIDStr;
        private string m_processingModuleName;

        /// <summary>
        /// Each property overrides one Event field; for strings, null or empty means DoAppend
        /// derives the value instead, while EventNumber and LogAgentID are copied as they are.
        /// </summary>
        internal string OriginalMessageType { get { return m_originalMessageType; } set { m_originalMessageType = value; } }
        internal int EventNumber { get { return m_eventNumber; } set { m_eventNumber = value; } }
        internal string EndPointName { get { return m_endPointName; } set { m_endPointName = value; } }
        internal string EndPointUri { get { return m_endPointUri; } set { m_endPointUri = value; } }
        internal int LogAgentID { get { return m_logAgentID; } set { m_logAgentID = value; } }
        internal int LogStatusID { get { return m_logStatusID; } set { m_logStatusID = value; } }
        internal string LogText { get { return m_logText; } set { m_logText = value; } }
        internal string ProcessingUser { get { return m_processingUser; } set { m_processingUser = value; } }
        internal string ModuleType { get { return m_moduleType; } set { m_moduleType = value; } }
        internal string ProcessName { get { return m_processName; } set { m_processName = value; } }
        internal string ProcessingMachineName { get { return m_processingMachineName; } set { m_processingMachineName = value; } }
        internal string ProcessingModuleType { get { return m_processingModuleType; } set { m_processingModuleType = value; } }
        internal string LogApiServiceURI { get { return m_logApiServiceURI; } set { m_logApiServiceURI = value; } }
        internal string AppInterchangeIDStr { get { return m_appInterchangeIDStr; } set { m_appInterchangeIDStr = value; } }
        internal string LocInterchangeIDStr { get { return m_locInterchangeIDStr; } set { m_locInterchangeIDStr = value; } }
        internal string ServiceInstanceActivityIDStr { get { return m_serviceInstActivityIDStr; } set { m_serviceInstActivityIDStr = value; } }
        internal string ProcessingModuleName { get { return m_processingModuleName; } set { m_processingModuleName = value; } }

        /// <summary>
        /// There is nothing to release here, since DoAppend creates and closes its channel factory
        /// within each call and keeps no connection between events.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// Builds one Event from loggingEvent and this appender's properties and sends it
        /// synchronously on the logging thread, so a slow or unreachable service delays the caller
        /// that logged.
        /// </summary>
        public void DoAppend(LoggingEvent loggingEvent)
        {
            try
            {
                bool oneWayModeConnections = false;
                // A missing, empty or non-boolean value leaves the flag false and selects the
                // request/reply path; TryParse ignores case, so "TRUE" selects one-way while "1"
                // does not.
                bool.TryParse(ConfigurationManager.AppSettings["IM.Log4Net.IsOneWay"], out oneWayModeConnections);

                ChannelFactory<ILogApiService> channelFactory = null;
                ChannelFactory<ILogApiServiceOneWay> channelFactoryOneWay = null;
                ILogApiService logInterface = null;
                ILogApiServiceOneWay logInterfaceOneWay = null;

                if (oneWayModeConnections)
                {
                    // The name must match a client endpoint element in the application's
                    // configuration, or the constructor throws and the exception leaves the
                    // appender through the rethrow below.
                    channelFactoryOneWay = new ChannelFactory<ILogApiServiceOneWay>("NetMsmqBinding_ILogApiServiceOneWay");
                    logInterfaceOneWay = channelFactoryOneWay.CreateChannel();
                }
                else
                {
                    channelFactory = new ChannelFactory<ILogApiService>("BasicHttpBinding_ILogApiService");
                    logInterface = channelFactory.CreateChannel();
                }

                Dictionary<string, string> promotedValues = new Dictionary<string, string>();
                Event msg = new Event();
                if (!string.IsNullOrEmpty(m_originalMessageType))
                {
                    msg.OriginalMessageTypeName = m_originalMessageType;
                }
                else
                {
                    msg.OriginalMessageTypeName = "Unparsed Interchange";
                }
                msg.LogAgentId = m_logAgentID;
                // log4net stamps TimeStamp in local time; converting it to UTC gives the service
                // the same instant whatever the time zone of the logging machine.
                msg.LogDateTime = loggingEvent.TimeStamp.ToUniversalTime(); //Set Default time HERE
                msg.EndPointDirection = EndPointDirection.None;
                if (!string.IsNullOrEmpty(m_endPointUri))
                {
                    msg.EndPointUri = m_endPointUri;
                }
                else
                {
                    // With no configured URI, the caller's source file name from the event's
                    // location information is used; building that information walks the stack.
                    msg.EndPointUri = loggingEvent.LocationInformation.FileName;
                }

                if (!string.IsNullOrEmpty(m_endPointName))
                {
                    msg.EndPointName = m_endPointName;
                }
                else
                {
                    // Only one factory was created above, so exactly one of these branches sets
                    // the name, taken from the endpoint configuration that was loaded.
                    if (channelFactory != null)
                    {
                        msg.EndPointName = channelFactory.Endpoint.Name;
                    }
                    if (channelFactoryOneWay != null)
                    {
                        msg.EndPointName = channelFactoryOneWay.Endpoint.Name;
                    }
                }
                if (!string.IsNullOrEmpty(m_processingUser))
                {
                    msg.ProcessingUser = m_processingUser;
                }
                else
                {
                    msg.ProcessingUser = loggingEvent.UserName;
                }

                Guid appInterchangeID;
                // TryParse returns false on null, so an unset id falls back too; a parsed value is
                // normalized by ToString, so "{ABCDEF00-0000-0000-0000-000000000000}" is sent as
                // "abcdef00-0000-0000-0000-000000000000".
                if (Guid.TryParse(m_appInterchangeIDStr, out appInterchangeID))
                {
                    msg.ApplicationInterchangeId = appInterchangeID.ToString();
                }
                else
                {
                    msg.ApplicationInterchangeId = AppGuid.Guid.ToString();
                }

                Guid localInterchangeID;
                if (Guid.TryParse(m_locInterchangeIDStr, out localInterchangeID))
                {
                    msg.LocalInterchangeId = localInterchangeID;
                }
                else
                {
                    // Unlike the application id, a fresh Guid is made for every event, so events
                    // with no local id share none.
                    msg.LocalInterchangeId = Guid.NewGuid();
                }

                Guid serviceInstanceActivityID;
                if (Guid.TryParse(m_serviceInstActivityIDStr, out serviceInstanceActivityID))
                {
                    msg.ServiceInstanceActivityId = serviceInstanceActivityID;
                }
                else
                {
                    msg.ServiceInstanceActivityId = Guid.NewGuid();
                }

                msg.EventNumber = m_eventNumber;
                msg.KeyValues = promotedValues;
                // Example: with m_logStatusID left at 0 and an event logged at Error, LogStatusId
                // becomes Level.Error.Value, 70000.
                if (m_logStatusID > 0)
                {
                    msg.LogStatusId = m_logStatusID;
                }
                else
                {
                    msg.LogStatusId = loggingEvent.Level.Value;
                }
                if (!string.IsNullOrEmpty(m_logText))
                {
                    msg.LogText = m_logText;
                }
                else
                {
                    // The exception's ToString, message and stack trace included, becomes LogText,
                    // while the logged message itself goes into Message below; with neither an
                    // override nor an exception, LogText is empty.
                    if (loggingEvent.ExceptionObject != null)
                    {
                        msg.LogText = $"{loggingEvent.ExceptionObject}";
                    }
                    else
                    {
                        msg.LogText = "";
                    }
                }
                if (!string.IsNullOrEmpty(m_processName))
                {
                    msg.ProcessName = m_processName;
                }
                else
                {
                    // Example: Domain "Worker.exe" and thread name "7" give "Worker.exe, Thread
                    // [7]".
                    msg.ProcessName = loggingEvent.Domain + ", Thread [" + loggingEvent.ThreadName + "]";
                }
                if (!string.IsNullOrEmpty(m_processingMachineName))
                {
                    msg.ProcessingMachineName = m_processingMachineName;
                }
                else
                {
                    msg.ProcessingMachineName = System.Environment.MachineName;
                }
                if (!string.IsNullOrEmpty(m_processingModuleName))
                {
                    msg.ProcessingModuleName = m_processingModuleName;
                }
                else
                {
                    // GetEntryAssembly returns null when called from unmanaged code, such as some
                    // hosted processes, and the name is left empty then.
                    msg.ProcessingModuleName = System.Reflection.Assembly.GetEntryAssembly()?.ToString();
                }
                if (!string.IsNullOrEmpty(m_processingModuleType))
                {
                    msg.ProcessingModuleType = m_processingModuleType;
                }
                else
                {
                    // FullInfo holds the calling class, method, file and line as one string from
                    // the same location information used for EndPointUri.
                    msg.ProcessingModuleType = loggingEvent.LocationInformation.FullInfo;
                }
                // A null MessageObject, as when only an exception is logged, gives an empty message.
                msg.Message = Encoding.UTF8.GetBytes($"{loggingEvent.MessageObject}");

                // Exactly one of the two interfaces is non-null, matching the setting read at the
                // start of the call.
                if (logInterface != null)
                {
                    // The channel and its factory close only when LogEvent returns normally. An
                    // exception from the call skips that and propagates out of the appender.
                    logInterface.LogEvent(msg, msg.LogAgentId);
                    ((ICommunicationObject)logInterface).Close();
                    channelFactory.Close();
                }

                if (logInterfaceOneWay != null)
                {
                    // Same close order as the request/reply path: channel first, then its factory,
                    // and only after LogEvent returns.
                    logInterfaceOneWay.LogEvent(msg, msg.LogAgentId);
                    ((ICommunicationObject)logInterfaceOneWay).Close();
                    channelFactoryOneWay.Close();
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace and passes the exception to whatever
                // called DoAppend.
                throw;
            }
        }

        /// <summary>
        /// log4net identifies the appender by this name; the setter stores any value, null
        /// included.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
    }
}
