// Stand-in for the programmer host's SDK: ViperExceptions.
using System;

namespace ViperExceptions
{
    /// <summary>
    /// The exception the algorithms throw, carrying its error code.
    /// </summary>
    public class ViperException : Exception
    {
        public enum Facilities
        {
            ALGORITHM,
        }

        public Enum ErrorCode { get; }

        public ViperException(Enum errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// Marks an enum as a list of error codes of a facility.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class ErrorCodeDeclarationAttribute : Attribute
    {
        public ViperException.Facilities FacilityType { get; set; }
    }
}
