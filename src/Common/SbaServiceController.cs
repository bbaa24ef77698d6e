namespace Intel.SBA.Common
{
    public static class SbaServiceController
    {
        /// <summary>
        /// The service's key name, also the event-log source.
        /// </summary>
        public const string ServiceName = "Intel(R) Small Business Advantage";
    }
}
