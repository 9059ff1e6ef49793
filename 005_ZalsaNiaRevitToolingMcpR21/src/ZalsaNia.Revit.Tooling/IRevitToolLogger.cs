/*
 * Logging interface handed to tools; only Error takes an exception.
 */
using System;

namespace ZalsaNia.Revit.Tooling
{
    public interface IRevitToolLogger
    {
        void Trace(string message);

        void Debug(string message);

        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception exception);
    }
}
