/*
 * Declares a serializable exception with no members of its own; each constructor passes its
 * arguments straight to Exception, so callers can catch it by type.
 */
using System;
using System.Runtime.Serialization;

namespace TestTools.Exceptions
{
    [Serializable]
    public class ExcelFileException : Exception
    {
        public ExcelFileException()
        {
        }

        public ExcelFileException(string message)
            : base(message)
        {
        }

        public ExcelFileException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Runs when a serialized instance is rebuilt; the base restores message and inner
        /// exception from info.
        /// </summary>
        protected ExcelFileException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
