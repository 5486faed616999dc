/*
 * Contract for connecting to a device by address and connection type, and for asking which
 * protocol IDs that device offers.
 */
using System.Threading.Tasks;
using TELRELOR.DeviceCommunication.Discovery;

namespace TELRELOR.DeviceCommunication.Connection
{
    public interface IDeviceConnector
    {


        Task<ConnectToDiveComputerResult> ConnectToDeviceAsync(
            string address,
            int connectionType);

        
        Task<QueryConnectionProtocolResult> GetAvailableConnectionProtocols(string addressString,
            int connectionType); // Returns protocol IDs
    }
}
