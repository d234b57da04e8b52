/*
 * Eleven outcomes of a heartbeat check; Failed has value 0, so a default value reads as Failed.
 */
namespace DelineaCredentialCache.SecretServer
{
    public enum HeartbeatStatus
    {
        Failed,
        Success,
        Pending,
        Disabled,
        UnableToConnect,
        UnknownError,
        IncompatibleHost,
        AccountLockedOut,
        DnsMismatch,
        UnableToValidateServerPublicKey,
        Processing
    }
}
