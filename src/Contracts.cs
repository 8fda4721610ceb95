/*
 * Declares the WCF data contract for one log entry and the two service contracts that carry it.
 * One contract is request-reply and the other is one-way. Both operations take the same Event plus
 * a separate logAgentId, so a single class can implement both interfaces with one LogEvent method.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using IM.Libraries.Contracts.DataContracts;

namespace IM.Libraries.Contracts.DataContracts
{
    /// <summary>
    /// One log entry as Log4NetAppender sends it to the logging service.
    /// </summary>
    [DataContract]
    public class Event
    {
        [DataMember] public string OriginalMessageTypeName { get; set; }
        [DataMember] public int LogAgentId { get; set; }
        [DataMember] public DateTime LogDateTime { get; set; }
        [DataMember] public EndPointDirection EndPointDirection { get; set; }
        [DataMember] public string EndPointUri { get; set; }
        [DataMember] public string EndPointName { get; set; }
        [DataMember] public string ProcessingUser { get; set; }
        [DataMember] public string ApplicationInterchangeId { get; set; }
        [DataMember] public Guid LocalInterchangeId { get; set; }
        [DataMember] public Guid ServiceInstanceActivityId { get; set; }
        [DataMember] public int EventNumber { get; set; }
        /// <summary>
        /// This has no initializer, so it stays null unless the sender sets it.
        /// </summary>
        [DataMember] public Dictionary<string, string> KeyValues { get; set; }
        [DataMember] public int LogStatusId { get; set; }
        [DataMember] public string LogText { get; set; }
        [DataMember] public string ProcessName { get; set; }
        [DataMember] public string ProcessingMachineName { get; set; }
        [DataMember] public string ProcessingModuleName { get; set; }
        [DataMember] public string ProcessingModuleType { get; set; }
        /// <summary>
        /// The tests read these bytes as the UTF-8 text of the logged message.
        /// </summary>
        [DataMember] public byte[] Message { get; set; }
    }

    /// <summary>
    /// Direction of the endpoint that an Event passed through.
    /// </summary>
    [DataContract]
    public enum EndPointDirection
    {
        /// <summary>
        /// None is the only member and holds value 0, so it is also what an unset EndPointDirection
        /// carries. Under [DataContract], only values marked [EnumMember] can be serialized.
        /// </summary>
        [EnumMember] None
    }
}

namespace IM.Libraries.Contracts.ServiceContracts
{
    /// <summary>
    /// The logging service, request-reply.
    /// </summary>
    [ServiceContract]
    public interface ILogApiService
    {
        /// <summary>
        /// The call returns only after the service has handled it, so service faults come back to
        /// the caller.
        /// </summary>
        [OperationContract]
        void LogEvent(Event logEvent, int logAgentId);
    }

    /// <summary>
    /// The logging service, one-way (queued).
    /// </summary>
    [ServiceContract]
    public interface ILogApiServiceOneWay
    {
        /// <summary>
        /// The caller does not wait for a reply, so faults raised while the service handles the
        /// entry do not reach it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void LogEvent(Event logEvent, int logAgentId);
    }
}
