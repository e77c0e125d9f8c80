// Stand-in for the host program's base library (ViperExceptions): the exception an algorithm throws.
using System;
using AlgoPhy;

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
        }
    }
}
