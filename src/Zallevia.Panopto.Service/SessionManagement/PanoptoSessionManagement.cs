namespace SessionManagement {
    using System.Runtime.Serialization;
    using System;
    
    
    /// <summary>
    /// Used when setting session availability settings to determine how session availability end dates should be set.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SessionEndSettingType", Namespace="http://schemas.datacontract.org/2004/07/Panopto.Server.Services.PublicAPI.V46.Soap")]
    public enum SessionEndSettingType : int {
        
        /// <summary>
        /// Since this row's parent has no scheduled end time, this row will also have no scheduled end time.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Forever = 0,
        
        /// <summary>
        /// This row's scheduled end time will be the same as its parent's.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WithItsFolder = 1,
        
        /// <summary>
        /// This rows scheduled end time will occur at a specific date and time.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SpecificDate = 2,
    }
    
    /// <summary>
    /// Session state. Values are ordered as they appear in the session management UI.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SessionState", Namespace="http://schemas.datacontract.org/2004/07/Panopto.Server.Services.PublicAPI.V40")]
    public enum SessionState : int {
        
        /// <summary>
        /// The session has been created but is not in any of the other states.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Created = 0,
        
        /// <summary>
        /// The session is not available until after its SchedulingInfo.StartTime.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Scheduled = 1,
        
        /// <summary>
        /// The session is currently being recorded.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Recording = 2,
        
        /// <summary>
        /// The session is currently being broadcast. This is often equivalent to Recording.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Broadcasting = 3,
        
        /// <summary>
        /// The session has been recorded and is being processed.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Processing = 4,
        
        /// <summary>
        /// The session has been processed and is complete.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Complete = 5,
    }
    
    /// <summary>
    /// Used when setting session availability settings to determine how session availability start dates should be set.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SessionStartSettingType", Namespace="http://schemas.datacontract.org/2004/07/Panopto.Server.Services.PublicAPI.V46.Soap")]
    public enum SessionStartSettingType : int {
        
        /// <summary>
        /// Sessions will accessible immediately. Session Availability Start Dates will be ignored.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Immediately = 0,
        
        /// <summary>
        /// Session Availability Start Dates will be the same as their parent folder's.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WithItsFolder = 1,
        
        /// <summary>
        /// Sessions will be availble at specific date and times. The Session Availability Start Dates must be set.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SpecificDate = 2,
        
        /// <summary>
        /// Sessions must be started manually before they are available.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Never = 3,
    }
    
    /// <summary>
    /// RTMP Stream availability state
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RTMPStreamKeyState", Namespace="http://schemas.datacontract.org/2004/07/Panopto.Server.Services.PublicAPI.V46.Soap")]
    public enum RTMPStreamKeyState : int {
        
        /// <summary>
        /// Represents a stream that has never been requested for RTMP publishing
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotStarted = 0,
        
        /// <summary>
        /// Represents a stream which is currently available for use or is currently being published.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InProgress = 1,
        
        /// <summary>
        /// Represents a stream that is closed. In this state a stream that is in progress will have it's data flushed out before the stream is finalized.A stream cannot be used for publishing until the next time that it is requested (i.e. a CreateRTMPStream() call)
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Closed = 2,
        
        /// <summary>
        /// Represents a stream that is finalized. In this state a stream that is closed will be compressed into its final form.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Finalized = 3,
    }
}

namespace UserManagement {
    using System.Runtime.Serialization;
    using System;
    
    
    /// <summary>
    /// A group of users that belong to specific access rolee
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="GroupType", Namespace="http://schemas.datacontract.org/2004/07/Panopto.Server.Services.PublicAPI.V40" +
        "")]
    public enum GroupType : int {
        
        /// <summary>
        /// A group based on an Panopto group synchronized via an Active Directory directory source
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ActiveDirectory = 0,
        
        /// <summary>
        /// A group based on an Panopto group synchronized via an External directory source
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        External = 1,
        
        /// <summary>
        /// A group directly managed in Panopto, never synchronized from an external source
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Internal = 2,
    }
}

namespace SessionManagement {
    using System.Runtime.Serialization;
    using System;
    
    
    /// <summary>
    /// Enum representing possible fields on which to sort a list of sessions
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SessionSortField", Namespace="http://schemas.datacontract.org/2004/07/Panopto.Server.Services.PublicAPI.V40")]
    public enum SessionSortField : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Name = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Date = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Duration = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        State = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Relevance = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Order = 5,
    }
    
    /// <summary>
    /// Interface used to communicate with the Panopto Soap API.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SessionManagement.ISessionManagement")]
    public interface ISessionManagement {
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/AddFolder", ReplyAction="http://tempuri.org/ISessionManagement/AddFolderResponse")]
        Folder AddFolder(AuthenticationInfo auth, string name, System.Nullable<System.Guid> parentFolder, bool isPublic);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/AddSession", ReplyAction="http://tempuri.org/ISessionManagement/AddSessionResponse")]
        Session AddSession(AuthenticationInfo auth, string name, System.Guid folderId, bool isBroadcast);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetFoldersById", ReplyAction="http://tempuri.org/ISessionManagement/GetFoldersByIdResponse")]
        Folder[] GetFoldersById(AuthenticationInfo auth, System.Guid[] folderIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetFoldersWithExternalContextById", ReplyAction="http://tempuri.org/ISessionManagement/GetFoldersWithExternalContextByIdResponse")]
        FolderWithExternalContext[] GetFoldersWithExternalContextById(AuthenticationInfo auth, System.Guid[] folderIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetFoldersByExternalId", ReplyAction="http://tempuri.org/ISessionManagement/GetFoldersByExternalIdResponse")]
        Folder[] GetFoldersByExternalId(AuthenticationInfo auth, string[] folderExternalIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetFoldersWithExternalContextByExternalId", ReplyAction="http://tempuri.org/ISessionManagement/GetFoldersWithExternalContextByExternalIdResponse")]
        FolderWithExternalContext[] GetFoldersWithExternalContextByExternalId(AuthenticationInfo auth, string[] folderExternalIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetAllFoldersByExternalId", ReplyAction="http://tempuri.org/ISessionManagement/GetAllFoldersByExternalIdResponse")]
        Folder[] GetAllFoldersByExternalId(AuthenticationInfo auth, string[] folderExternalIds, string[] providerNames);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetAllFoldersWithExternalContextByExternalId", ReplyAction="http://tempuri.org/ISessionManagement/GetAllFoldersWithExternalContextByExternalIdRespo" +
            "nse")]
        FolderWithExternalContext[] GetAllFoldersWithExternalContextByExternalId(AuthenticationInfo auth, string[] folderExternalIds, string[] providerNames);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetSessionsById", ReplyAction="http://tempuri.org/ISessionManagement/GetSessionsByIdResponse")]
        Session[] GetSessionsById(AuthenticationInfo auth, System.Guid[] sessionIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetSessionsByExternalId", ReplyAction="http://tempuri.org/ISessionManagement/GetSessionsByExternalIdResponse")]
        Session[] GetSessionsByExternalId(AuthenticationInfo auth, string[] sessionExternalIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetSessionsList", ReplyAction="http://tempuri.org/ISessionManagement/GetSessionsListResponse")]
        ListSessionsResponse GetSessionsList(AuthenticationInfo auth, ListSessionsRequest request, string searchQuery);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetFoldersList", ReplyAction="http://tempuri.org/ISessionManagement/GetFoldersListResponse")]
        ListFoldersResponse GetFoldersList(AuthenticationInfo auth, ListFoldersRequest request, string searchQuery);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetFoldersWithExternalContextList", ReplyAction="http://tempuri.org/ISessionManagement/GetFoldersWithExternalContextListResponse")]
        ListFoldersResponseWithExternalContext GetFoldersWithExternalContextList(AuthenticationInfo auth, ListFoldersRequest request, string searchQuery);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetCreatorFoldersList", ReplyAction="http://tempuri.org/ISessionManagement/GetCreatorFoldersListResponse")]
        ListFoldersResponse GetCreatorFoldersList(AuthenticationInfo auth, ListFoldersRequest request, string searchQuery);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetExtendedCreatorFoldersList", ReplyAction="http://tempuri.org/ISessionManagement/GetExtendedCreatorFoldersListResponse")]
        ListExtendedFoldersResponse GetExtendedCreatorFoldersList(AuthenticationInfo auth, ListFoldersRequest request, string searchQuery);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetCreatorFoldersWithExternalContextList", ReplyAction="http://tempuri.org/ISessionManagement/GetCreatorFoldersWithExternalContextListResponse")]
        ListFoldersResponseWithExternalContext GetCreatorFoldersWithExternalContextList(AuthenticationInfo auth, ListFoldersRequest request, string searchQuery);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionName", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionNameResponse")]
        void UpdateSessionName(AuthenticationInfo auth, System.Guid sessionId, string name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionDescription", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionDescriptionResponse")]
        void UpdateSessionDescription(AuthenticationInfo auth, System.Guid sessionId, string description);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionIsBroadcast", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionIsBroadcastResponse")]
        void UpdateSessionIsBroadcast(AuthenticationInfo auth, System.Guid sessionId, bool isBroadcast);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionSetPanoptoBroadcast", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionSetPanoptoBroadcastResponse")]
        void UpdateSessionSetPanoptoBroadcast(AuthenticationInfo auth, System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionSetRTMPBroadcast", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionSetRTMPBroadcastResponse")]
        string[] UpdateSessionSetRTMPBroadcast(AuthenticationInfo auth, System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionCreateRTMPStreams", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionCreateRTMPStreamsResponse")]
        string[] UpdateSessionCreateRTMPStreams(AuthenticationInfo auth, System.Guid sessionId, int countToAdd, bool arePrimaries);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionUpdateRTMPStreamTypes", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionUpdateRTMPStreamTypesResponse")]
        void UpdateSessionUpdateRTMPStreamTypes(AuthenticationInfo auth, System.Guid sessionId, string[] streamKeys, bool setAsPrimaries);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionUpdateRTMPStreamSetShouldConvertToOnD" +
            "emand", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionUpdateRTMPStreamSetShouldConvertToOnD" +
            "emandResponse")]
        void UpdateSessionUpdateRTMPStreamSetShouldConvertToOnDemand(AuthenticationInfo auth, System.Guid sessionId, string[] streamKeys, bool enabled);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/ListSessionRTMPStreamKeys", ReplyAction="http://tempuri.org/ISessionManagement/ListSessionRTMPStreamKeysResponse")]
        ListSessionRTMPStreamKeysResponse[] ListSessionRTMPStreamKeys(AuthenticationInfo auth, System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionOwner", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionOwnerResponse")]
        void UpdateSessionOwner(AuthenticationInfo auth, System.Guid[] sessionIds, string newOwnerUserKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/MoveSessions", ReplyAction="http://tempuri.org/ISessionManagement/MoveSessionsResponse")]
        void MoveSessions(AuthenticationInfo auth, System.Guid[] sessionIds, System.Guid folderId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionExternalId", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionExternalIdResponse")]
        void UpdateSessionExternalId(AuthenticationInfo auth, System.Guid sessionId, string externalId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateFolderName", ReplyAction="http://tempuri.org/ISessionManagement/UpdateFolderNameResponse")]
        void UpdateFolderName(AuthenticationInfo auth, System.Guid folderId, string name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateFolderDescription", ReplyAction="http://tempuri.org/ISessionManagement/UpdateFolderDescriptionResponse")]
        void UpdateFolderDescription(AuthenticationInfo auth, System.Guid folderId, string description);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateFolderEnablePodcast", ReplyAction="http://tempuri.org/ISessionManagement/UpdateFolderEnablePodcastResponse")]
        void UpdateFolderEnablePodcast(AuthenticationInfo auth, System.Guid folderId, bool enablePodcast);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateFolderAllowPublicNotes", ReplyAction="http://tempuri.org/ISessionManagement/UpdateFolderAllowPublicNotesResponse")]
        void UpdateFolderAllowPublicNotes(AuthenticationInfo auth, System.Guid folderId, bool allowPublicNotes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateFolderAllowSessionDownload", ReplyAction="http://tempuri.org/ISessionManagement/UpdateFolderAllowSessionDownloadResponse")]
        void UpdateFolderAllowSessionDownload(AuthenticationInfo auth, System.Guid folderId, bool allowSessionDownload);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateFolderParent", ReplyAction="http://tempuri.org/ISessionManagement/UpdateFolderParentResponse")]
        void UpdateFolderParent(AuthenticationInfo auth, System.Guid folderId, System.Nullable<System.Guid> parentId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateFolderExternalId", ReplyAction="http://tempuri.org/ISessionManagement/UpdateFolderExternalIdResponse")]
        void UpdateFolderExternalId(AuthenticationInfo auth, System.Guid folderId, string externalId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateFolderExternalIdWithProvider", ReplyAction="http://tempuri.org/ISessionManagement/UpdateFolderExternalIdWithProviderResponse")]
        void UpdateFolderExternalIdWithProvider(AuthenticationInfo auth, System.Guid folderId, string externalId, string SiteMembershipProviderName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/DeleteSessions", ReplyAction="http://tempuri.org/ISessionManagement/DeleteSessionsResponse")]
        void DeleteSessions(AuthenticationInfo auth, System.Guid[] sessionIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/DeleteFolders", ReplyAction="http://tempuri.org/ISessionManagement/DeleteFoldersResponse")]
        void DeleteFolders(AuthenticationInfo auth, System.Guid[] folderIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/ProvisionExternalCourse", ReplyAction="http://tempuri.org/ISessionManagement/ProvisionExternalCourseResponse")]
        Folder ProvisionExternalCourse(AuthenticationInfo auth, string name, string externalId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/EnsureExternalHierarchyBranch", ReplyAction="http://tempuri.org/ISessionManagement/EnsureExternalHierarchyBranchResponse")]
        ListFoldersResponseWithExternalContext EnsureExternalHierarchyBranch(AuthenticationInfo auth, ExternalHierarchyInfo[] externalHierarchyBranch);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/ProvisionExternalCourseWithRoles", ReplyAction="http://tempuri.org/ISessionManagement/ProvisionExternalCourseWithRolesResponse")]
        Folder ProvisionExternalCourseWithRoles(AuthenticationInfo auth, string name, string externalId, AccessRole[] roles);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/SetExternalCourseAccess", ReplyAction="http://tempuri.org/ISessionManagement/SetExternalCourseAccessResponse")]
        Folder[] SetExternalCourseAccess(AuthenticationInfo auth, string name, string externalId, System.Guid[] folderIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/SetExternalCourseAccessForRoles", ReplyAction="http://tempuri.org/ISessionManagement/SetExternalCourseAccessForRolesResponse")]
        Folder[] SetExternalCourseAccessForRoles(AuthenticationInfo auth, string name, string externalId, System.Guid[] folderIds, AccessRole[] roles);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/SetCopiedExternalCourseAccess", ReplyAction="http://tempuri.org/ISessionManagement/SetCopiedExternalCourseAccessResponse")]
        Folder[] SetCopiedExternalCourseAccess(AuthenticationInfo auth, string name, string externalId, System.Guid[] folderIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/SetCopiedExternalCourseAccessForRoles", ReplyAction="http://tempuri.org/ISessionManagement/SetCopiedExternalCourseAccessForRolesResponse")]
        Folder[] SetCopiedExternalCourseAccessForRoles(AuthenticationInfo auth, string name, string externalId, System.Guid[] folderIds, AccessRole[] roles);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetRecorderDownloadUrls", ReplyAction="http://tempuri.org/ISessionManagement/GetRecorderDownloadUrlsResponse")]
        RecorderDownloadUrlResponse GetRecorderDownloadUrls();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/CreateNoteByRelativeTime", ReplyAction="http://tempuri.org/ISessionManagement/CreateNoteByRelativeTimeResponse")]
        System.Guid CreateNoteByRelativeTime(AuthenticationInfo auth, System.Guid sessionId, string text, string channel, double timestamp);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/CreateNoteByAbsoluteTime", ReplyAction="http://tempuri.org/ISessionManagement/CreateNoteByAbsoluteTimeResponse")]
        System.Guid CreateNoteByAbsoluteTime(AuthenticationInfo auth, System.Guid sessionId, string text, string channel, System.DateTime timestamp);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/EditNote", ReplyAction="http://tempuri.org/ISessionManagement/EditNoteResponse")]
        void EditNote(AuthenticationInfo auth, System.Guid noteId, System.Guid sessionId, string newText);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/DeleteNote", ReplyAction="http://tempuri.org/ISessionManagement/DeleteNoteResponse")]
        void DeleteNote(AuthenticationInfo auth, System.Guid noteId, System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetNote", ReplyAction="http://tempuri.org/ISessionManagement/GetNoteResponse")]
        Note GetNote(AuthenticationInfo auth, System.Guid noteId, System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/ListNotes", ReplyAction="http://tempuri.org/ISessionManagement/ListNotesResponse")]
        ListNotesResponse ListNotes(AuthenticationInfo auth, System.Guid sessionId, Pagination pagination, System.Nullable<System.Guid> creatorId, string channel, string searchQuery);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/AreUsersNotesPublic", ReplyAction="http://tempuri.org/ISessionManagement/AreUsersNotesPublicResponse")]
        bool AreUsersNotesPublic(AuthenticationInfo auth, System.Guid userId, System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/SetNotesPublic", ReplyAction="http://tempuri.org/ISessionManagement/SetNotesPublicResponse")]
        void SetNotesPublic(AuthenticationInfo auth, System.Guid sessionId, bool areNotesPublic);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/IsDropbox", ReplyAction="http://tempuri.org/ISessionManagement/IsDropboxResponse")]
        bool IsDropbox(AuthenticationInfo auth, System.Guid folderId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/CreateCaptionByRelativeTime", ReplyAction="http://tempuri.org/ISessionManagement/CreateCaptionByRelativeTimeResponse")]
        void CreateCaptionByRelativeTime(AuthenticationInfo auth, System.Guid sessionId, string text, double timestamp);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/CreateCaptionByAbsoluteTime", ReplyAction="http://tempuri.org/ISessionManagement/CreateCaptionByAbsoluteTimeResponse")]
        void CreateCaptionByAbsoluteTime(AuthenticationInfo auth, System.Guid sessionId, string text, System.DateTime timestamp);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UploadTranscript", ReplyAction="http://tempuri.org/ISessionManagement/UploadTranscriptResponse")]
        void UploadTranscript(AuthenticationInfo auth, System.Guid sessionId, string file);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/ReplaceMachineCaptionsAndUploadTranscript", ReplyAction="http://tempuri.org/ISessionManagement/ReplaceMachineCaptionsAndUploadTranscriptR" +
            "esponse")]
        void ReplaceMachineCaptionsAndUploadTranscript(AuthenticationInfo auth, System.Guid sessionId, string file);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetFoldersAvailabilitySettings", ReplyAction="http://tempuri.org/ISessionManagement/GetFoldersAvailabilitySettingsResponse")]
        FoldersWithAvailabilitySettings GetFoldersAvailabilitySettings(AuthenticationInfo auth, System.Guid[] folderIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetSessionsAvailabilitySettings", ReplyAction="http://tempuri.org/ISessionManagement/GetSessionsAvailabilitySettingsResponse")]
        SessionsWithAvailabilitySettings GetSessionsAvailabilitySettings(AuthenticationInfo auth, System.Guid[] sessionIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateFoldersAvailabilityStartSettings", ReplyAction="http://tempuri.org/ISessionManagement/UpdateFoldersAvailabilityStartSettingsResponse")]
        bool UpdateFoldersAvailabilityStartSettings(AuthenticationInfo auth, System.Guid[] folderIds, FolderStartSettingType settingType, System.Nullable<System.DateTime> startDate, bool overrideSessionsSettings);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateFoldersAvailabilityEndSettings", ReplyAction="http://tempuri.org/ISessionManagement/UpdateFoldersAvailabilityEndSettingsResponse")]
        bool UpdateFoldersAvailabilityEndSettings(AuthenticationInfo auth, System.Guid[] folderIds, FolderEndSettingType settingType, System.Nullable<System.DateTime> endDate, bool overrideSessionsSettings);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionsAvailabilityStartSettings", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionsAvailabilityStartSettingsResponse")]
        bool UpdateSessionsAvailabilityStartSettings(AuthenticationInfo auth, System.Guid[] sessionIds, SessionStartSettingType settingType, System.Nullable<System.DateTime> startDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UpdateSessionsAvailabilityEndSettings", ReplyAction="http://tempuri.org/ISessionManagement/UpdateSessionsAvailabilityEndSettingsResponse")]
        bool UpdateSessionsAvailabilityEndSettings(AuthenticationInfo auth, System.Guid[] sessionIds, SessionEndSettingType settingType, System.Nullable<System.DateTime> endDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetPersonalFolderForUser", ReplyAction="http://tempuri.org/ISessionManagement/GetPersonalFolderForUserResponse")]
        Folder GetPersonalFolderForUser(AuthenticationInfo auth, System.Guid userId, bool allowCreation);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetVideoDownloadURL", ReplyAction="http://tempuri.org/ISessionManagement/GetVideoDownloadURLResponse")]
        string GetVideoDownloadURL(AuthenticationInfo auth, System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/GetAudioDownloadURL", ReplyAction="http://tempuri.org/ISessionManagement/GetAudioDownloadURLResponse")]
        string GetAudioDownloadURL(AuthenticationInfo auth, System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISessionManagement/UnprovisionExternalCourse", ReplyAction="http://tempuri.org/ISessionManagement/UnprovisionExternalCourseResponse")]
        bool UnprovisionExternalCourse(AuthenticationInfo auth, string externalContextId);
    }
}
