/*
 * Defines the reporter contract used by content validators. It has a four-level severity scale
 * ordered from most to least severe, one required method for recording a message, shorthand
 * helpers that fix the severity, and a formatter that labels a plugin object with its ID and
 * source paths. LoggingErrorReporter forwards each message to an optional next reporter, writes it
 * to the Unity log, and latches a failure flag at or beyond a severity threshold, optionally
 * throwing an exception.
 */
using UnityEngine;
using Debug=UnityEngine.Debug;

namespace NorviVan
{
    /// <summary>
    /// Handle for collecting validation errors, used by content validators.
    /// </summary>
    public interface IErrorReporter
    {
        /// <summary>
        /// Declaration order matters: implementations compare severities with &lt;=, so a lower
        /// value means a worse problem.
        /// </summary>
        public enum Severity {
            Fatal,       // most severe problems
            Error,       // errors
            Warning,     // likely problems but relatively harmless
            BestPractice // informational
        };

        void AddMessage(Severity severity, string message, PluginObject context);
        bool Good();
        
        // helpers
        public void Error(string message, PluginObject context = null) { AddMessage(Severity.Error, message, context); }
        public void Warn(string message, PluginObject context) { AddMessage(Severity.Warning, message, context); }
        public void Info(string message, PluginObject context) { AddMessage(Severity.BestPractice, message, context); }
        public void Fatal(string message, PluginObject context) { AddMessage(Severity.Fatal, message, context); }

        public static string ContextToString(PluginObject context)
        {
            if(context != null) {
                // When the two sources differ, both paths are shown joined by <->, and a null
                // source renders as an empty side through the null-conditional.
                if( context.source1 != context.source2 ) {
                    return $"{context.ID}|{context.source1?.path}<->{context.source2?.path}";
                } else if(context.source1?.path != null) {
                    return $"{context.ID}|{context.source1.path}";
                } else {
                    return context.ID;
                }
            } else {
                return "???";
            }
        }
    }
    
    /// <summary>
    /// Handy standalone error collector that just logs message to debug output.
    ///   You can set useExceptions=true to raise exception on errors. You can also delegate to
    ///   another error collector.
    /// </summary>
    public class LoggingErrorReporter : IErrorReporter
    {
        private IErrorReporter nextReporter;
        private bool useExceptions;
        
        private bool good=true;
        private IErrorReporter.Severity badSeverity = IErrorReporter.Severity.Error;

        /// <summary>
        /// To reduce test noise, Fatal and Error messages can be logged at Warning level.
        /// </summary>
        public bool limitLogLevel = true;
        
        public LoggingErrorReporter(IErrorReporter next = null, IErrorReporter.Severity badSeverity=IErrorReporter.Severity.Error, bool useExceptions=false)
        {
            this.badSeverity = badSeverity;
            this.nextReporter = next;
            this.useExceptions = useExceptions;
        }
        
        public void AddMessage(IErrorReporter.Severity severity, string message, PluginObject context)
        {
            // Forwarding happens before logging and before any exception, so the chained reporter
            // still receives a message that then throws here.
            nextReporter?.AddMessage(severity, message, context);
            var errorString = string.Format("{0}: {1}. @{2}", severity, message, IErrorReporter.ContextToString(context));
            switch(severity) {
            case IErrorReporter.Severity.Fatal: 
            case IErrorReporter.Severity.Error: 
                // limitLogLevel starts as true, so unless it is turned off, Fatal and Error appear
                // as Unity warnings; the severity name stays in the text.
                if(limitLogLevel) {
                    UnityEngine.Debug.LogWarning(errorString);
                } else {
                    UnityEngine.Debug.LogError(errorString);
                }
                break;
            case IErrorReporter.Severity.Warning: 
                UnityEngine.Debug.LogWarning(errorString);
                break;
            case IErrorReporter.Severity.BestPractice:
                UnityEngine.Debug.Log(errorString);
                break;
            }
            // The flag is cleared before throwing, so Good returns false even if the caller
            // catches the InvalidDataException.
            if(severity <= badSeverity) {
                good = false;
                if(useExceptions) {
                    throw new System.IO.InvalidDataException(errorString);
                }
            }
        }

        public bool Good()
        {
            return good;
        }
    }
}
