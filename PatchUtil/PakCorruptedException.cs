/*
 * Exception for a corrupted pak file; its constructors only pass the message and inner exception
 * on to the base class.
 */
namespace PatchUtil
{
    using System;

    public class PakCorruptedException : Exception
    {
        public PakCorruptedException()
        {
        }

        public PakCorruptedException(string message) : base(message)
        {
        }

        public PakCorruptedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
