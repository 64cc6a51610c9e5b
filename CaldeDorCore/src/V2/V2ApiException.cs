/*
 * API error carrying a server error code, also used as its message, plus an optional HTTP status
 * and retry delay. The controller matches Code against "PRODUCT_BLOCKED".
 */
using System;
using System.Net;

namespace CaldeDor.Core.V2;

public sealed class V2ApiException : Exception {
    public V2ApiException(string code, HttpStatusCode? status = null, TimeSpan? retryAfter = null) : base(code) {
        Code = code; Status = status; RetryAfter = retryAfter;
    }
    public string Code { get; }
    public HttpStatusCode? Status { get; }
    public TimeSpan? RetryAfter { get; }
}
