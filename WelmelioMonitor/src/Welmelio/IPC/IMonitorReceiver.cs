using System.ServiceModel;

namespace Welmelio.IPC
{
    /// <summary>
    /// Interface för Monitorklienten
    /// </summary>
    [ServiceContract()]
    public interface IMonitorReceiver
    {
        /// <summary>
        /// Lägger till en användarkonto då administratören loggar in
        /// </summary>
        [OperationContract]
        bool addUser(string username);
        /// <summary>
        /// Ger Store den aktuella sessionens information så registeringen kan behållas
        /// </summary>
        [OperationContract]
        bool addUserPassword(string username, string password);
        /// <summary>
        /// Kollar om Enterpriseklienten används
        /// </summary>
        [OperationContract]
        bool enterpriseInstalled();
    }
}
