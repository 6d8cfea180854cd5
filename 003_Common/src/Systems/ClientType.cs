/*
 * Client kinds with the codes 1 and 100, where the long alias equals ClientEndpoint.
 */
namespace Common.Systems
{
    public enum ClientType
    {
        ClientServer = 1,
        ClientEndpoint = 100,
        Client_Type_100__176 = ClientEndpoint
    }
}
