/*
 * Records each reported message in a list and first forwards it to an optional chained reporter.
 * It latches a failure flag once a message at or beyond a set severity arrives. After validation,
 * callers can read Good and count the entries recorded at a given severity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NorviVan
{
    /// <summary>
    ///    Error collector that accumulates a list of unaddressed errors for later processing.
    /// </summary>
    public class AccumulatingErrorReporter : IErrorReporter
    {
        internal struct ErrorEntry {
            public IErrorReporter.Severity severity;
            public string message;
            public PluginObject context;
        }
        private bool good = true;
        private List<ErrorEntry> errors = new List<ErrorEntry>();
        private IErrorReporter nextReporter;

        private IErrorReporter.Severity badSeverity = IErrorReporter.Severity.Error;

        public AccumulatingErrorReporter(IErrorReporter next = null, IErrorReporter.Severity badSeverity = IErrorReporter.Severity.Error)
        {
            this.badSeverity = badSeverity;
            nextReporter = next;
        }

        public int Count(IErrorReporter.Severity severity)
        {
            return errors.Count(x => x.severity == severity);
        }
        
        public void AddMessage(IErrorReporter.Severity severity, string message, PluginObject context)
        {
            if(nextReporter != null) {
                nextReporter.AddMessage(severity, message, context);
            }
            errors.Add(new ErrorEntry{severity=severity, message=message, context=context});
            // Lower enum values are more severe. With the default badSeverity of Error, Fatal and
            // Error messages clear the flag, while Warning and BestPractice messages do not.
            if(severity <= badSeverity) {
                good = false;
            }
        }
        
        public void Clear()
        {
            errors.Clear();
        }

        public bool Good()
        {
            return good;
        }
    }
}
