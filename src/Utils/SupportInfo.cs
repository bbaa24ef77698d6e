namespace Intel.SBA.Utils
{
    /// <summary>
    /// Support texts for the log file; not localized.
    /// </summary>
    public static class SupportInfo
    {
        public const string LoadServiceDataFails = "Loading the service data failed.";
        public const string LoadCultureFails = "Loading the culture failed; the current culture is kept.";
        public const string CompositionFails = "Composing the service parts failed.";
        public const string StartSBAServiceFails = "Starting the service failed.";
        public const string SavingServiceDataFails = "Saving the service data failed.";
        public const string WMIRegisterError = "Registering the WMI provider {0} failed.";
    }
}
