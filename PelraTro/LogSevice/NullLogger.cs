/*
 * Implements ILogService by discarding every message and exception, keeping only the name given to
 * the constructor.
 */
using System;

namespace PelraTro.LogSevice
{
    public class NullLogger : ILogService
    {
        private readonly string name;

        public NullLogger(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Each logging method has an empty body, so calls produce no output and never throw.
        /// </summary>
        public void Trace(string message)
        {
        }

        public void Debug(string message)
        {
        }

        public void Info(string message)
        {
        }

        public void Warn(string message)
        {
        }

        public void Error(string message)
        {
        }

        public void Exception(Exception exception)
        {
        }

        public void Fatal(string message)
        {
        }
    }
}
