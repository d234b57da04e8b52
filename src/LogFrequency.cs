/*
 * Choices of hourly, daily or weekly frequency for logging.
 */
namespace DelineaCredentialCache
{
    public enum LogFrequency
    {
        Hourly,
        Daily,
        Weekly
    }
}
