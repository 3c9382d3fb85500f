// Stand-in for the Mars platform: its event and log service, writing to standard error.
using System;
using System.Collections.Generic;
using System.Text.Json;
using MarsFramework.Entities;
using MarsFramework.Interfaces;

namespace MarsFramework.Helpers
{
    /// <summary>
    /// Records log entries and events. The platform stores them; this stand-in writes one line
    /// each to standard error.
    /// </summary>
    public static class EventServiceHelper
    {
        #region Private Members
        private static readonly Dictionary<string, int> serviceIds = new Dictionary<string, int>();
        #endregion

        #region Public Methods
        /// <summary>
        /// Logs an exception against an event.
        /// </summary>
        public static void MakeLogEntry(string message, IEvent ev, Exception ex, string source)
        {
            Console.Error.WriteLine("{0}{1} [{2}] {3}: {4}", message, DescribeEvent(ev), source, ex?.GetType().FullName, ex?.Message);
        }

        /// <summary>
        /// Logs a payload, as JSON, against an event.
        /// </summary>
        public static void MakeLogEntry(string message, IEvent ev, string source, object payload, Severity severity)
        {
            Console.Error.WriteLine("{0}{1} [{2}] {3}: {4}", message, DescribeEvent(ev), source, severity, JsonSerializer.Serialize<object>(payload));
        }

        /// <summary>
        /// Saves an event.
        /// </summary>
        public static void CreateEvent(MMSEvent ev)
        {
            Console.Error.WriteLine("Event service {0} {1} {2:O} - {3:O}", ev.ServiceID, ev.Mode, ev.StartDateTime, ev.EndDateTime);
        }

        /// <summary>
        /// Gives each service code a number, 1, 2, 3… in the order the codes are first asked for.
        /// </summary>
        public static int GetServiceIdFromServiceCode(string serviceCode)
        {
            lock (serviceIds)
            {
                int serviceId;
                if (!serviceIds.TryGetValue(serviceCode, out serviceId))
                {
                    serviceId = serviceIds.Count + 1;
                    serviceIds.Add(serviceCode, serviceId);
                }
                return serviceId;
            }
        }
        #endregion

        #region Private Methods
        private static string DescribeEvent(IEvent ev)
        {
            return ev == null ? string.Empty : string.Format(" (event {0}, transaction {1})", ev.EventID, ev.TransactionID);
        }
        #endregion
    }
}
