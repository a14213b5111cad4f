using System;

namespace JSLibrary
{
    /// <summary>A database error passed on with its SQL Server error number.</summary>
    public class JsAppException : Exception
    {
        public int ErrorNumber { get; private set; }

        public JsAppException(string Message, int ErrorNumber) : base(Message)
        {
            this.ErrorNumber = ErrorNumber;
        }
    }

    public class SessionExpiredException : Exception
    {
        public SessionExpiredException(string Message) : base(Message)
        {
        }
    }
}
