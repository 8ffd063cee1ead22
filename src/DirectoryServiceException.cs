/*
 * An Exception subclass that carries only a message.
 */
using System;

namespace Obrotro.DirectoryServices
{
    public class DirectoryServiceException : Exception
    {
        public DirectoryServiceException(string message)
            : base(message)
        {
        }
    }
}
