// Stand-in for the Mars platform: the framework's event types that the adapter uses.
using System;
using MarsFramework.Entities;

namespace MarsFramework
{
    /// <summary>
    /// The state of an event.
    /// </summary>
    public enum Mode
    {
        Processing,
        Complete,
        Error
    }

    /// <summary>
    /// The severity of a log entry.
    /// </summary>
    public enum Severity
    {
        INFORMATION
    }
}

namespace MarsFramework.Interfaces
{
    /// <summary>
    /// An event the platform records for a request or for a provider call made on its behalf.
    /// </summary>
    public interface IEvent
    {
        Guid EventID { get; set; }
        Guid TransactionID { get; set; }
        int ServiceID { get; set; }
        string ClientName { get; set; }
        MMSEvent ParentEvent { get; set; }
        DateTime StartDateTime { get; set; }
        DateTime EndDateTime { get; set; }
        Mode Mode { get; set; }
    }
}

namespace MarsFramework.Entities
{
    /// <summary>
    /// The platform's event record.
    /// </summary>
    public class MMSEvent : Interfaces.IEvent
    {
        public Guid EventID { get; set; }
        public Guid TransactionID { get; set; }
        public int ServiceID { get; set; }
        public string ClientName { get; set; }
        public MMSEvent ParentEvent { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public Mode Mode { get; set; }
    }
}
