// Replacement for the Util.Util event manager library, which is not in this repository: events go
// to the log.
using System;

namespace Util.Util
{
    public enum EventCategory
    {
        ERROR,
        HARDWARE
    }

    public enum StatusCode
    {
        ERROR,
        SENSOR_TIMEOUT_ERROR,
        SENSOR_STATIC_ENCODER,
        SENSOR_SCAN_BUFFER_EXCEEDED
    }

    public interface IEventManager
    {
        void AddEvent(EventCategory category, StatusCode code, string message, bool log);
    }

    public static class EventManagerFactory
    {
        private static readonly IEventManager m_event_manager = new LogEventManager();

        /// <summary>
        /// The one shared event manager.
        /// </summary>
        public static IEventManager GetEventManager()
        {
            return m_event_manager;
        }

        private class LogEventManager : IEventManager
        {
            public void AddEvent(EventCategory category, StatusCode code, string message, bool log)
            {
                if (log)
                {
                    Logger.Log.LogMessage(category + " " + code + ": " + message, DateTime.Now);
                }
            }
        }
    }
}
