/*
 * Hands out loggers by name from a cache guarded by one lock, and relays log messages to
 * subscribers through six static level events. GetCurrentClassLoggerService finds the caller's
 * class name from the stack and delegates to GetLoggerService. GetLoggerService creates a
 * NullLogger for an unseen name and caches it, so later calls with that name get the same
 * instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using PelraTro.Helpers;

namespace PelraTro.LogSevice
{
    public static class LogServiceFactory
    {
        /// <summary>
        /// Guards logImplementationName and allLoggersCache; every read and write of either happens
        /// under this lock.
        /// </summary>
        private static readonly object syncRoot=new object();

        private static string logImplementationName;

        private static readonly IDictionary<string, ILogService> allLoggersCache=new Dictionary<string, ILogService>();

        #region [ Properties ]

        public static string LogImplementationName
        {
            get
            {
                lock (syncRoot)
                {
                    return logImplementationName;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    logImplementationName=value;
                }
            }
        }

        #endregion

        #region [ GetLogger overloads ]
        
        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so frame 1 is its direct caller; if
        /// it were inlined, frame 1 would be one level further up.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogService GetCurrentClassLoggerService()
        {
            var stackFrame=new StackFrame(1, false);
            // Only the simple type name is used, so classes with the same name in different
            // namespaces share one cached logger.
            var loggingType=stackFrame.GetMethod().DeclaringType;

            if (loggingType != null)
            {
                return GetLoggerService(loggingType.Name);
            }

            throw new InvalidOperationException("Can not create logger for class");
        }

        public static ILogService GetLoggerService(string loggerName)
        {
            lock (syncRoot)
            {
                if (allLoggersCache.ContainsKey(loggerName))
                {
                    return allLoggersCache[loggerName];
                }

                // The config lookup sets the name only when the LogService setting is non-blank,
                // so with a missing setting it runs again for every uncached name.
                if (logImplementationName == null)
                {
                    TryGetLogImplNameFromConfig();
                }

                var instance = new NullLogger(loggerName);
                if (!allLoggersCache.ContainsKey(loggerName))
                {
                    allLoggersCache.Add(loggerName, instance);
                }

                return instance;
            }
        }

        private static bool TryGetLogImplNameFromConfig()
        {
            string logService = ConfigurationManager.AppSettings["LogService"];
            if (string.IsNullOrWhiteSpace(logService))
            {
                return false;
            }
            logImplementationName = logService;
            return true;
        }

        #endregion        

        #region [ Events Handling fire to subscriber]

        public static event Action<string, string> OnTrace;
        public static event Action<string, string> OnDebug;
        public static event Action<string, string> OnInfo;
        public static event Action<string, string> OnWarning;
        public static event Action<string, string> OnError;
        public static event Action<string, string> OnFatal;

        /// <summary>
        /// Each Fire method raises its event with the logger name and message as the two arguments;
        /// with no subscribers nothing happens.
        /// </summary>
        public static void FireOnTrace(string loggerName, string message)
        {
            EventHelper.RaiseEvent(ref OnTrace, loggerName, message);
        }

        public static void FireOnDegug(string loggerName, string message)
        {
            EventHelper.RaiseEvent(ref OnDebug, loggerName, message);
        }

        public static void FireOnInfo(string loggerName, string message)
        {
            EventHelper.RaiseEvent(ref OnInfo, loggerName, message);
        }

        public static void FireOnWarning(string loggerName, string message)
        {
            EventHelper.RaiseEvent(ref OnWarning, loggerName, message);
        }

        public static void FireOnError(string loggerName, string message)
        {
            EventHelper.RaiseEvent(ref OnError, loggerName, message);
        }

        public static void FireOnFatal(string loggerName, string message)
        {
            EventHelper.RaiseEvent(ref OnFatal, loggerName, message);
        }
#endregion    

    }
}
