/*
 * WCF service contract through which a client controls backups and joins or leaves callback
 * delivery.
 */
namespace Communication.WCF {
    using Common;
    using System.ServiceModel;

    /// <summary>
    /// Required sessions tie each client channel to a session, which the duplex IClientCallback
    /// channel relies on.
    /// </summary>
    [ServiceContract(SessionMode=SessionMode.Required, CallbackContract=typeof(IClientCallback))]
    public interface IServiceContract {
        [OperationContract]
        ProgressSituation CheckSituation(string appPath);
        [OperationContract]
        void StartBackup(string appPath);
        [OperationContract]
        void ClientDeleted();
        [OperationContract]
        void PauseBackup(string appPath);
        [OperationContract]
        void CancelBackup(string appPath);
        [OperationContract]
        bool ResumeBackup(string appPath);
        /// <summary>
        /// One-way operations return without waiting for the service, so callers get no result or
        /// fault back.
        /// </summary>
        [OperationContract(IsOneWay=true)]
        void UpdateSettings(string path);
        [OperationContract(IsOneWay=true)]
        void UpdateAvailable(string path);
        [OperationContract(IsOneWay=true)]
        void Join();
        [OperationContract(IsOneWay=true)]
        void Leave();
        [OperationContract(IsOneWay=true)]
        void CleanState(string appPath);
    }
}
