namespace WelmelioNotifier.MonitorWCF {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="MonitorWCF.IMonitorReceiver")]
    public interface IMonitorReceiver {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMonitorReceiver/addUser", ReplyAction="http://tempuri.org/IMonitorReceiver/addUserResponse")]
        bool addUser(string username);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMonitorReceiver/addUserPassword", ReplyAction="http://tempuri.org/IMonitorReceiver/addUserPasswordResponse")]
        bool addUserPassword(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMonitorReceiver/enterpriseInstalled", ReplyAction="http://tempuri.org/IMonitorReceiver/enterpriseInstalledResponse")]
        bool enterpriseInstalled();
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class MonitorReceiverClient : System.ServiceModel.ClientBase<IMonitorReceiver>, IMonitorReceiver {
        
        public MonitorReceiverClient() {
        }
        
        public MonitorReceiverClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public MonitorReceiverClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public MonitorReceiverClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public MonitorReceiverClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public bool addUser(string username) {
            return base.Channel.addUser(username);
        }
        
        public bool addUserPassword(string username, string password) {
            return base.Channel.addUserPassword(username, password);
        }
        
        public bool enterpriseInstalled() {
            return base.Channel.enterpriseInstalled();
        }
    }
}
