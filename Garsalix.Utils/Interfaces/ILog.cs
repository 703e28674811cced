/*
 * Logging contract with three levels, each in two forms: a format string with arguments, or a
 * message with an exception and arguments.
 */
using System;

namespace Garsalix.Utils.Interfaces
{
    public interface ILog
    {
        void InfoMessage(string format, params object[] args);
        void InfoMessage(string message, Exception exception, params object[] args);
        void WarningMessage(string format, params object[] args);
        void WarningMessage(string message, Exception exception, params object[] args);
        void ErrorMessage(string format, params object[] args);
        void ErrorMessage(string message, Exception exception, params object[] args);
    }
}
