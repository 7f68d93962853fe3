/*
 * Application exception types all derive from SelreRioException, so callers can catch that one
 * base type. Each subclass can carry extra context, such as a path or a feed name, and offers the
 * same pair of constructors, with and without an inner exception. Argument order differs between
 * them: path and INI errors take the message first, while BA2 and feed errors take the context
 * first.
 */
using System;

namespace SelreRio.Core.Exceptions;

public class SelreRioException : Exception
{
    public SelreRioException(string message) : base(message)
    {
    }

    public SelreRioException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

public class GamePathNotFoundException : SelreRioException
{
    public string PathAttempted { get; }

    /// <summary>
    /// If no path is passed, PathAttempted is an empty string, not null.
    /// </summary>
    public GamePathNotFoundException(string message, string pathAttempted = "") : base(message)
    {
        PathAttempted = pathAttempted;
    }

    public GamePathNotFoundException(string message, Exception innerException, string pathAttempted = "") : base(message, innerException)
    {
        PathAttempted = pathAttempted;
    }
}

public class IniParseException : SelreRioException
{
    public string? FilePath { get; }

    /// <summary>
    /// FilePath defaults to null, unlike PathAttempted, so callers must check for null.
    /// </summary>
    public IniParseException(string message, string? filePath = null) : base(message)
    {
        FilePath = filePath;
    }

    public IniParseException(string message, Exception innerException, string? filePath = null) : base(message, innerException)
    {
        FilePath = filePath;
    }
}

public class Ba2CorruptedException : SelreRioException
{
    public string FilePath { get; }

    /// <summary>
    /// The file path comes before the message, the reverse of IniParseException.
    /// </summary>
    public Ba2CorruptedException(string filePath, string message) : base(message)
    {
        FilePath = filePath;
    }

    public Ba2CorruptedException(string filePath, string message, Exception innerException) : base(message, innerException)
    {
        FilePath = filePath;
    }
}

public class UpdateFailedException : SelreRioException
{
    public UpdateFailedException(string message) : base(message)
    {
    }

    public UpdateFailedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

public class NewsFeedException : SelreRioException
{
    public string FeedName { get; }

    /// <summary>
    /// The feed name comes first, as in Ba2CorruptedException.
    /// </summary>
    public NewsFeedException(string feedName, string message) : base(message)
    {
        FeedName = feedName;
    }

    public NewsFeedException(string feedName, string message, Exception innerException) : base(message, innerException)
    {
        FeedName = feedName;
    }
}
