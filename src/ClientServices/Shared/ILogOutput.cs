using System;

namespace BelvoVik.Tac.ClientServices.Shared
{
    /// <summary>
    /// A log to write diagnostic messages to.
    /// </summary>
    public interface ILogOutput
    {
        Boolean IsVerbose { get; }

        void Debug(String message, params Object[] args);

        void Info(String message, params Object[] args);

        void Warning(String message, params Object[] args);
    }
}
