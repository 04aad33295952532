namespace UserManagement {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SystemRole", Namespace="http://schemas.datacontract.org/2004/07/Panopto.Server.Services.PublicAPI.V" +
        "40")]
    public enum SystemRole : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Videographer = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Admin = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="UserManagement.IUserManagement")]
    public interface IUserManagement {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/CreateUser", ReplyAction="http://tempuri.org/IUserManagement/CreateUserResponse")]
        System.Guid CreateUser(AuthenticationInfo auth, User user, string initialPassword);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/CreateUsers", ReplyAction="http://tempuri.org/IUserManagement/CreateUsersResponse")]
        User[] CreateUsers(AuthenticationInfo auth, User[] users);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/GetUserByKey", ReplyAction="http://tempuri.org/IUserManagement/GetUserByKeyResponse")]
        User GetUserByKey(AuthenticationInfo auth, string userKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/GetUsers", ReplyAction="http://tempuri.org/IUserManagement/GetUsersResponse")]
        User[] GetUsers(AuthenticationInfo auth, System.Guid[] userIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/ListUsers", ReplyAction="http://tempuri.org/IUserManagement/ListUsersResponse")]
        ListUsersResponse ListUsers(AuthenticationInfo auth, ListUsersRequest parameters, string searchQuery);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/UpdateContactInfo", ReplyAction="http://tempuri.org/IUserManagement/UpdateContactInfoResponse")]
        void UpdateContactInfo(AuthenticationInfo auth, System.Guid userId, string firstName, string lastName, string email, bool sendNotifications);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/UpdateUserBio", ReplyAction="http://tempuri.org/IUserManagement/UpdateUserBioResponse")]
        void UpdateUserBio(AuthenticationInfo auth, System.Guid userId, string bio);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/UpdatePassword", ReplyAction="http://tempuri.org/IUserManagement/UpdatePasswordResponse")]
        void UpdatePassword(AuthenticationInfo auth, System.Guid userId, string newPassword);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/ResetPassword", ReplyAction="http://tempuri.org/IUserManagement/ResetPasswordResponse")]
        void ResetPassword(AuthenticationInfo auth, System.Guid userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/UnlockAccount", ReplyAction="http://tempuri.org/IUserManagement/UnlockAccountResponse")]
        void UnlockAccount(AuthenticationInfo auth, System.Guid userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/SetSystemRole", ReplyAction="http://tempuri.org/IUserManagement/SetSystemRoleResponse")]
        void SetSystemRole(AuthenticationInfo auth, System.Guid userId, SystemRole role);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/DeleteUsers", ReplyAction="http://tempuri.org/IUserManagement/DeleteUsersResponse")]
        void DeleteUsers(AuthenticationInfo auth, System.Guid[] userIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/CreateInternalGroup", ReplyAction="http://tempuri.org/IUserManagement/CreateInternalGroupResponse")]
        Group CreateInternalGroup(AuthenticationInfo auth, string groupName, System.Guid[] memberIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/GetGroupIsPublic", ReplyAction="http://tempuri.org/IUserManagement/GetGroupIsPublicResponse")]
        bool GetGroupIsPublic(AuthenticationInfo auth, System.Guid groupId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/SetGroupIsPublic", ReplyAction="http://tempuri.org/IUserManagement/SetGroupIsPublicResponse")]
        void SetGroupIsPublic(AuthenticationInfo auth, System.Guid groupId, bool isPublic);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/CreateExternalGroup", ReplyAction="http://tempuri.org/IUserManagement/CreateExternalGroupResponse")]
        Group CreateExternalGroup(AuthenticationInfo auth, string groupName, string externalProvider, string externalId, System.Guid[] memberIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/AddMembersToInternalGroup", ReplyAction="http://tempuri.org/IUserManagement/AddMembersToInternalGroupResponse")]
        void AddMembersToInternalGroup(AuthenticationInfo auth, System.Guid groupId, System.Guid[] memberIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/RemoveMembersFromInternalGroup", ReplyAction="http://tempuri.org/IUserManagement/RemoveMembersFromInternalGroupResponse")]
        void RemoveMembersFromInternalGroup(AuthenticationInfo auth, System.Guid groupId, System.Guid[] memberIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/AddMembersToExternalGroup", ReplyAction="http://tempuri.org/IUserManagement/AddMembersToExternalGroupResponse")]
        void AddMembersToExternalGroup(AuthenticationInfo auth, string externalProviderName, string externalGroupId, System.Guid[] memberIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/RemoveMembersFromExternalGroup", ReplyAction="http://tempuri.org/IUserManagement/RemoveMembersFromExternalGroupResponse")]
        void RemoveMembersFromExternalGroup(AuthenticationInfo auth, string externalProviderName, string externalGroupId, System.Guid[] memberIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/SyncExternalUser", ReplyAction="http://tempuri.org/IUserManagement/SyncExternalUserResponse")]
        void SyncExternalUser(AuthenticationInfo auth, string firstName, string lastName, string email, bool EmailSessionNotifications, string[] externalGroupIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/DeleteGroup", ReplyAction="http://tempuri.org/IUserManagement/DeleteGroupResponse")]
        void DeleteGroup(AuthenticationInfo auth, System.Guid groupId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/GetGroup", ReplyAction="http://tempuri.org/IUserManagement/GetGroupResponse")]
        Group GetGroup(AuthenticationInfo auth, System.Guid groupId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/ListGroups", ReplyAction="http://tempuri.org/IUserManagement/ListGroupsResponse")]
        ListGroupsResponse ListGroups(AuthenticationInfo auth, Pagination pagination);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/GetGroupsByName", ReplyAction="http://tempuri.org/IUserManagement/GetGroupsByNameResponse")]
        Group[] GetGroupsByName(AuthenticationInfo auth, string groupName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/GetUsersInGroup", ReplyAction="http://tempuri.org/IUserManagement/GetUsersInGroupResponse")]
        System.Guid[] GetUsersInGroup(AuthenticationInfo auth, System.Guid groupId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/SetUserHasLoggedIn", ReplyAction="http://tempuri.org/IUserManagement/SetUserHasLoggedInResponse")]
        void SetUserHasLoggedIn(AuthenticationInfo auth, System.Guid userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/GetUserMeetingsRecordingFolderIdForUser", ReplyAction="http://tempuri.org/IUserManagement/GetUserMeetingsRecordingFolderIdForUserResponse")]
        System.Nullable<System.Guid> GetUserMeetingsRecordingFolderIdForUser(AuthenticationInfo auth, string userKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUserManagement/SetUserMeetingsRecordingFolderIdForUser", ReplyAction="http://tempuri.org/IUserManagement/SetUserMeetingsRecordingFolderIdForUserResponse")]
        void SetUserMeetingsRecordingFolderIdForUser(AuthenticationInfo auth, string userKey, System.Guid meetingsFolderId);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="UserSortField", Namespace="http://schemas.datacontract.org/2004/07/Panopto.Server.Services.PublicAPI.V" +
        "40")]
    public enum UserSortField : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserKey = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Role = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Added = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LastLogOn = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Email = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FullName = 5,
    }
}
