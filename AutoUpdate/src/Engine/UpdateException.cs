/*
 * Carries a message meant for the user. UpdateEngine wraps failures in it, keeping the cause as
 * the inner exception.
 */
namespace AutoUpdate.Engine
{
    using System;

    public class UpdateException : Exception
    {
        public UpdateException(string message)
            : base(message)
        {
        }

        public UpdateException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
