namespace RemoteRecorderManagement {
    using System;


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    public partial class RemoteRecorderManagementClient : System.ServiceModel.ClientBase<RemoteRecorderManagement.IRemoteRecorderManagement>, RemoteRecorderManagement.IRemoteRecorderManagement {
        
        /// <summary>
        /// Implement this partial method to configure the service endpoint.
        /// </summary>
        /// <param name="serviceEndpoint">The endpoint to configure</param>
        /// <param name="clientCredentials">The client credentials</param>
        static partial void ConfigureEndpoint(System.ServiceModel.Description.ServiceEndpoint serviceEndpoint, System.ServiceModel.Description.ClientCredentials clientCredentials);
        
        public RemoteRecorderManagementClient(EndpointConfiguration endpointConfiguration) : 
                base(RemoteRecorderManagementClient.GetBindingForEndpoint(endpointConfiguration), RemoteRecorderManagementClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public RemoteRecorderManagementClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(RemoteRecorderManagementClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public RemoteRecorderManagementClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(RemoteRecorderManagementClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
            ConfigureEndpoint(this.Endpoint, this.ClientCredentials);
        }
        
        public RemoteRecorderManagementClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public RemoteRecorder[] GetRemoteRecordersById(RemoteRecorderManagement.AuthenticationInfo auth, System.Guid[] remoteRecorderIds) {
            return base.Channel.GetRemoteRecordersById(auth, remoteRecorderIds);
        }
        
        public RemoteRecorder[] GetRemoteRecordersByExternalId(RemoteRecorderManagement.AuthenticationInfo auth, string[] externalIds) {
            return base.Channel.GetRemoteRecordersByExternalId(auth, externalIds);
        }
        
        public void UpdateRemoteRecorderExternalId(RemoteRecorderManagement.AuthenticationInfo auth, System.Guid remoteRecorderId, string externalId) {
            base.Channel.UpdateRemoteRecorderExternalId(auth, remoteRecorderId, externalId);
        }
        
        public RemoteRecorderManagement.ListRecordersResponse ListRecorders(RemoteRecorderManagement.AuthenticationInfo auth, RemoteRecorderManagement.Pagination pagination, RemoteRecorderManagement.RecorderSortField sortBy) {
            return base.Channel.ListRecorders(auth, pagination, sortBy);
        }
        
        public RemoteRecorderManagement.ScheduledRecordingResult ScheduleRecording(RemoteRecorderManagement.AuthenticationInfo auth, string name, System.Guid folderId, bool isBroadcast, System.DateTime start, System.DateTime end, RemoteRecorderManagement.RecorderSettings[] recorderSettings) {
            return base.Channel.ScheduleRecording(auth, name, folderId, isBroadcast, start, end, recorderSettings);
        }
        
        public RemoteRecorderManagement.ScheduledRecordingResult ScheduleRecurringRecording(RemoteRecorderManagement.AuthenticationInfo auth, System.Guid scheduledSessionId, System.DayOfWeek[] daysOfWeek, System.DateTime end) {
            return base.Channel.ScheduleRecurringRecording(auth, scheduledSessionId, daysOfWeek, end);
        }
        
        public RemoteRecorderManagement.ScheduledRecordingResult UpdateRecordingTime(RemoteRecorderManagement.AuthenticationInfo auth, System.Guid sessionId, System.DateTime start, System.DateTime end) {
            return base.Channel.UpdateRecordingTime(auth, sessionId, start, end);
        }
        
        public RemoteRecorderManagement.ScheduledRecordingResult UpdateRecordingSettings(RemoteRecorderManagement.AuthenticationInfo auth, System.Guid sessionId, RemoteRecorderManagement.RecorderSettings[] recorderSettings) {
            return base.Channel.UpdateRecordingSettings(auth, sessionId, recorderSettings);
        }
        
        public System.Guid GetDefaultFolderForRecorder(RemoteRecorderManagement.AuthenticationInfo auth, System.Guid remoteRecorderId) {
            return base.Channel.GetDefaultFolderForRecorder(auth, remoteRecorderId);
        }
        
        public string GetMachineSidForRecorder(RemoteRecorderManagement.AuthenticationInfo auth, System.Guid remoteRecorderId) {
            return base.Channel.GetMachineSidForRecorder(auth, remoteRecorderId);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.BasicHttpBinding_IRemoteRecorderManagement)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = int.MaxValue;
                result.AllowCookies = true;
                result.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                return result;
            }
            if ((endpointConfiguration == EndpointConfiguration.BasicHttpBinding_IRemoteRecorderManagement1)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = int.MaxValue;
                result.AllowCookies = true;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.BasicHttpBinding_IRemoteRecorderManagement)) {
                return new System.ServiceModel.EndpointAddress("https://example.cloud.panopto.eu/Panopto/PublicAPI/4.2/RemoteRecorderManagement.svc");
            }
            if ((endpointConfiguration == EndpointConfiguration.BasicHttpBinding_IRemoteRecorderManagement1)) {
                return new System.ServiceModel.EndpointAddress("http://example.cloud.panopto.eu/Panopto/PublicAPI/4.2/RemoteRecorderManagement.svc");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        public enum EndpointConfiguration {
            
            BasicHttpBinding_IRemoteRecorderManagement,
            
            BasicHttpBinding_IRemoteRecorderManagement1,
        }
    }
}
