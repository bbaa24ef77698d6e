namespace Intel.SBA.Common.Contracts
{
    /// <summary>
    /// Something that runs, such as a host or a bootstrapper.
    /// </summary>
    public interface IRunable
    {
        void Run();
    }
}
