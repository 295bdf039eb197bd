namespace Elnevo.Storage
{
    /// <summary>
    /// Receives whether a storage connection was made.
    /// </summary>
    public delegate void ConnectionCallback(bool connected);

    public interface IStorageManagerService
    {
        /// <summary>
        /// force presumably asks for a fresh connection even if one already exists.
        /// </summary>
        void connect(bool force);
        void disconnect();
        bool Connected { get; }
        string Path { get; }
        ConnectionCallback ConnectedCallback { set; }
    }
}
