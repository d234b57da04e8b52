/*
 * Gives ILogger four helpers, one per level (Error, Warning, Information, Debug, event IDs 0 to
 * 3), each built once with LoggerMessage.Define so the template is parsed a single time. Every
 * message is prefixed with "Credential Cache: ". Only the error helper carries an exception; the
 * other three pass null.
 */
using System;
using Microsoft.Extensions.Logging;

namespace DelineaCredentialCache.Extensions
{
    public static class CredentialCacheLogExtensions
    {
        /// <summary>
        /// The text is passed as the {Message} argument, not as the template, so braces inside a
        /// message are not read as placeholders.
        /// </summary>
        private static readonly Action<ILogger, string, Exception> _credentialCacheError =
            LoggerMessage.Define<string>(LogLevel.Error, new EventId(0, "CredentialCacheError"), "Credential Cache: {Message}");

        private static readonly Action<ILogger, string, Exception> _credentialCacheWarning =
            LoggerMessage.Define<string>(LogLevel.Warning, new EventId(1, "CredentialCacheWarning"), "Credential Cache: {Message}");

        private static readonly Action<ILogger, string, Exception> _credentialCacheInformation =
            LoggerMessage.Define<string>(LogLevel.Information, new EventId(2, "CredentialCacheInformation"), "Credential Cache: {Message}");

        private static readonly Action<ILogger, string, Exception> _credentialCacheDebug =
            LoggerMessage.Define<string>(LogLevel.Debug, new EventId(3, "CredentialCacheDebug"), "Credential Cache: {Message}");

        public static void CredentialCacheInformation(this ILogger logger, string message)
            => _credentialCacheInformation(logger, message, null);

        public static void CredentialCacheError(this ILogger logger, string message, Exception ex)
            => _credentialCacheError(logger, message, ex);

        public static void CredentialCacheDebug(this ILogger logger, string message)
            => _credentialCacheDebug(logger, message, null);

        public static void CredentialCacheWarning(this ILogger logger, string message)
            => _credentialCacheWarning(logger, message, null);
    }
}
