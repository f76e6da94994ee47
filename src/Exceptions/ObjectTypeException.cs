/*
 * Declares a serializable exception that adds nothing to Exception, so catch blocks can tell it
 * apart from other failures by its type alone.
 */
using System;
using System.Runtime.Serialization;

namespace TestTools.Exceptions
{
    [Serializable]
    public class ObjectTypeException : Exception
    {
        public ObjectTypeException()
        {
        }

        public ObjectTypeException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception as InnerException so its stack trace survives rethrowing.
        /// </summary>
        public ObjectTypeException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected ObjectTypeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
