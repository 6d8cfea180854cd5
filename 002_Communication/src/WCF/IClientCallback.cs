/*
 * WCF callback contract through which the service messages the client and checks its readiness.
 */
using System.ServiceModel;

namespace Communication.WCF {
    public interface IClientCallback {
        [OperationContract(IsOneWay = true)]
        void Message(string message, string path = null);

        [OperationContract]
        bool ClientIsReady();
    }
}
