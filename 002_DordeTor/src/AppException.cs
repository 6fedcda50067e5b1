/*
 * Exception that carries a caller-supplied error code alongside its message, both set by the
 * constructor.
 */
using System;

namespace DordeTor
{
    public class AppException : Exception
    {
        public string ErrorCode { get; set; }
        public AppException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
