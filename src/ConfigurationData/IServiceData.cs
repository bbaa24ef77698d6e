namespace Intel.SBA.ConfigurationData
{
    public interface IServiceData
    {
        void Save();
    }
}
