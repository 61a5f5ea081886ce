namespace Bralador.Model.Helpers
{
    using System;

    /// <summary>How a submission ended. Accepted and Submitted are one outcome under two names.</summary>
    public enum OccRepOutcome
    {
        Submitted = 0,
        Accepted = Submitted,
        // the observer chose not to amend the earlier report
        Declined = 1,
        // OccRep won't take it: the observation is processed, or another observer's
        Refused = 2
    }

    public class OccRepSubmitResult
    {
        public OccRepOutcome Outcome;
        public string Message;
        public OccRepReport Report;
    }

    /// <summary>OccRep answered with an error: its words, the HTTP status and when to try again, if it said.</summary>
    public class OccRepException : Exception
    {
        public OccRepException(string message, int httpStatus, TimeSpan? retryAfter)
            : base(message)
        {
            HttpStatus = httpStatus;
            RetryAfter = retryAfter;
        }

        public int HttpStatus { get; private set; }
        public TimeSpan? RetryAfter { get; private set; }
    }
}
