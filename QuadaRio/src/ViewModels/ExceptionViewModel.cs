using System;

namespace QuadaRio.ViewModels
{
    /// <summary>
    /// An error as the views show it; any Exception converts to one.
    /// </summary>
    public class ExceptionViewModel
    {
        public ExceptionViewModel(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public string Message => Exception?.Message;

        public static implicit operator ExceptionViewModel(Exception exception)
        {
            return exception == null ? null : new ExceptionViewModel(exception);
        }
    }
}
