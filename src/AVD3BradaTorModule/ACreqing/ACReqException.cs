/*
 * Pairs an exception with one ACReqExceptionStatus value, fixed at construction and exposed
 * through Status, so a catch block can branch on the kind of failure instead of parsing the
 * message text.
 */
using System;

namespace AVD3BradaTorModule.ACreqing
{
    public enum ACReqExceptionStatus
    {
        TooMuchData,
        Unhandled,
        HashCreation,
        Encryption,
        PacketSend,
        PacketFormat,
        UnknownId,
        DisabledClientVersion,
        OutdatedClient,
        WrongUsernameOrApiKey,
        Compression,
        SessionMismatch,
        Timeout,
        ErrorResponse,
    }

    public class ACReqException : Exception
    {
        public ACReqExceptionStatus Status { get; }

        /// <summary>
        /// With no message given, the member's name becomes the message, so
        /// ACReqExceptionStatus.Timeout yields an exception whose Message is "Timeout".
        /// </summary>
        public ACReqException(ACReqExceptionStatus status) : this(status.ToString(), status) { }

        public ACReqException(string message, ACReqExceptionStatus status) : base(message)
        {
            Status = status;
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException while still recording the status, so the
        /// original error and its stack stay reachable from the catch site.
        /// </summary>
        public ACReqException(string message, Exception innerException, ACReqExceptionStatus status) : base(message, innerException)
        {
            Status = status;
        }
    }
}
