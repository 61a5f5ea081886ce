using System;
using System.Runtime.Serialization;

namespace Bralador.Model.Helpers
{
    public class OccRepResponse
    {
        public int Status;
        public string RetryAfter;
        /// <summary>
        /// Starts empty rather than null so a reply with no body can still be read.
        /// </summary>
        public string Body = string.Empty;
    }

    /// <summary>
    /// Hub account an API key is bound to.
    /// </summary>
    [DataContract]
    public class IotaHubAccount
    {
        [DataMember(Name = "email")]
        public string Email;
        [DataMember(Name = "display_name")]
        public string DisplayName;
    }

    /// <summary>
    /// API key issued by the hub.
    /// </summary>
    [DataContract]
    public class IotaHubKey
    {
        [DataMember(Name = "api_key")]
        public string ApiKey;
        [DataMember(Name = "key_id")]
        public string KeyId;
        [DataMember(Name = "expires_at")]
        public string ExpiresAt;
        [DataMember(Name = "scopes")]
        public string[] Scopes;
        [DataMember(Name = "account")]
        public IotaHubAccount Account;
        [DataMember(Name = "client")]
        public string Client;

        /// <summary>
        /// Not a DataMember, so it is derived on every read and never serialized.
        /// </summary>
        public DateTime? ExpiresUtc { get { return OccRepClient.ParseUtc(ExpiresAt); } }
    }

    /// <summary>
    /// One started sign-in.
    /// </summary>
    [DataContract]
    public class IotaHubSignIn
    {
        [DataMember(Name = "request_id")]
        public string RequestId;
        [DataMember(Name = "collect_code")]
        public string CollectCode;
        [DataMember(Name = "verification_url")]
        public string VerificationUrl;
        [DataMember(Name = "expires_at")]
        public string ExpiresAt;
        /// <summary>
        /// Left at 0 when the reply omits the field.
        /// </summary>
        [DataMember(Name = "expires_in")]
        public int ExpiresIn;
        [DataMember(Name = "interval")]
        public int Interval;
        [DataMember(Name = "client")]
        public string Client;

        /// <summary>
        /// Parsed expires_at.
        /// </summary>
        public DateTime? ExpiresUtc { get { return OccRepClient.ParseUtc(ExpiresAt); } }
    }

    /// <summary>
    /// The 4xx/5xx envelope. Code is the stable identifier to branch on; Message is
    /// for logs, not UI.
    /// </summary>
    [DataContract]
    public class IotaHubError
    {
        [DataMember(Name = "code")]
        public string Code;
        [DataMember(Name = "message")]
        public string Message;
        [DataMember(Name = "hint")]
        public string Hint;
        /// <summary>
        /// Without DataMember this field is skipped by the DataContract serializer, so it is never
        /// filled from a response body.
        /// </summary>
        public string AccountStatus;
    }

    /// <summary>
    /// Non-2xx response that the caller should be able to tell apart and act on.
    /// </summary>
    public class IotaHubException : Exception
    {
        /// <summary>
        /// error may be null when the body held no parsable envelope; Code then returns null.
        /// </summary>
        public IotaHubException(string message, int httpStatus, IotaHubError error,
            TimeSpan? retryAfter, Exception inner)
            : base(message, inner)
        {
            HttpStatus = httpStatus;
            Error = error;
            RetryAfter = retryAfter;
        }

        public int HttpStatus { get; private set; }
        public IotaHubError Error { get; private set; }
        public TimeSpan? RetryAfter { get; private set; }
        public string Code { get { return Error == null ? null : Error.Code; } }

        /// <summary>
        /// Case-insensitive code comparison.
        /// </summary>
        public bool HasCode(string code)
        {
            // If Code is null this is false for any non-null argument, but HasCode(null) is true
            // when there is no envelope or no code.
            return string.Equals(Code, code, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 401 with unknown_api_key or expired_api_key: the key is no longer accepted.
        /// </summary>
        public bool IsHubKeyRejected
        {
            // Both conditions must hold, so a 403, or a 401 whose body carried no error envelope,
            // reads as not rejected.
            get { return HttpStatus == 401 && (HasCode("expired_api_key") || HasCode("unknown_api_key")); }
        }
    }

    public class IotaHubResponse
    {
        public int Status;
        public string RetryAfter;
        public string Body = string.Empty;
    }
}
