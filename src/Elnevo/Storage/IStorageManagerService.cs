namespace Elnevo.Storage
{
    /// <summary>
    /// Receives whether a storage connection was made.
    /// </summary>
    public delegate void ConnectionCallback(bool connected);

    public interface IStorageManagerService
    {
        /// <summary>
        /// With force set, the selector reopens until a connected device is picked; an existing
        /// connection is kept either way.
        /// </summary>
        void connect(bool force);
        void disconnect();
        bool Connected { get; }
        string Path { get; }
        ConnectionCallback ConnectedCallback { set; }
    }
}
