/*
 * Defines the domain exceptions. CustomException carries an optional ErrorCode, and each subclass
 * adds the data its case needs: extra data for a bad request, an HTTP status for a failed request,
 * and the locked object's id, type and optional timeout. ExceptionHandlerHelper.GetResult turns
 * any of them into a JSON body. That body holds Message plus every public property not declared on
 * Exception, so these properties become fields of the error reply. Of the subclasses, only
 * PrintException and IntegrationRetryException accept an inner exception, and both leave ErrorCode
 * null.
 */
using System.Net;

namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions;

/// <summary>
/// Base of the domain exceptions; an API job turns one into a typed error reply.
/// </summary>
public class CustomException : Exception
{
    public CustomException(string message, string? errorCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    public string? ErrorCode { get; }
}

public class BadRequestException : CustomException
{
    public BadRequestException(string message, string? errorCode = null, object? additionalData = null)
        : base(message, errorCode)
    {
        AdditionalData = additionalData;
    }

    public object? AdditionalData { get; }
}

public class RequestException : CustomException
{
    public RequestException(string message, HttpStatusCode responseCode, string? errorCode = null)
        : base(message, errorCode)
    {
        ResponseCode = responseCode;
    }

    public HttpStatusCode ResponseCode { get; }
}

public class LockedException : CustomException
{
    public LockedException(string message, string objectId, string objectType, TimeSpan? timeout = null)
        : base(message)
    {
        ObjectId = objectId;
        ObjectType = objectType;
        Timeout = timeout;
    }

    public string ObjectId { get; }

    public string ObjectType { get; }

    public TimeSpan? Timeout { get; }
}

public class NotFoundException : CustomException
{
    public NotFoundException(string message, string? errorCode = null)
        : base(message, errorCode)
    {
    }
}

/// <summary>
/// Not found for an object of type T; handled apart from NotFoundException.
/// </summary>
public class NotFoundException<T> : CustomException
{
    /// <summary>
    /// Derives from CustomException directly, not from NotFoundException, so a catch of
    /// NotFoundException does not catch this type.
    /// </summary>
    public NotFoundException(string message, string? errorCode = null)
        : base(message, errorCode)
    {
    }
}

public class PrintException : CustomException
{
    public PrintException(string message, Exception? innerException = null)
        : base(message, innerException: innerException)
    {
    }
}

public class IntegrationRetryException : CustomException
{
    public IntegrationRetryException(string message, Exception? innerException = null)
        : base(message, innerException: innerException)
    {
    }
}
