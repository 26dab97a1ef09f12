-- Structure of the application database for SQL Server (utils/dumpstructure); utils/dump gives its rows.

CREATE TABLE [AspNetRoles] (
    [Id] nvarchar(450) NOT NULL,
    [Name] nvarchar(256) NULL,
    [NormalizedName] nvarchar(256) NULL,
    [ConcurrencyStamp] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetRoles] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [AspNetUsers] (
    [Id] nvarchar(450) NOT NULL,
    [FullName] nvarchar(max) NULL,
    [Created] datetime2 NOT NULL,
    [IsDeleted] bit NOT NULL,
    [Source] nvarchar(max) NULL,
    [UserName] nvarchar(256) NULL,
    [NormalizedUserName] nvarchar(256) NULL,
    [Email] nvarchar(256) NULL,
    [NormalizedEmail] nvarchar(256) NULL,
    [EmailConfirmed] bit NOT NULL,
    [PasswordHash] nvarchar(max) NULL,
    [SecurityStamp] nvarchar(max) NULL,
    [ConcurrencyStamp] nvarchar(max) NULL,
    [PhoneNumber] nvarchar(max) NULL,
    [PhoneNumberConfirmed] bit NOT NULL,
    [TwoFactorEnabled] bit NOT NULL,
    [LockoutEnd] datetimeoffset NULL,
    [LockoutEnabled] bit NOT NULL,
    [AccessFailedCount] int NOT NULL,
    CONSTRAINT [PK_AspNetUsers] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [ConnectionString] (
    [Id] bigint NOT NULL IDENTITY,
    [Name] nvarchar(2000) NOT NULL,
    [Value] nvarchar(2000) NOT NULL,
    [IsEncrypted] bit NOT NULL,
    [Provider] nvarchar(2000) NOT NULL,
    [IsAdvancedMode] bit NOT NULL,
    CONSTRAINT [PK_ConnectionString] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [ReportGenerator] (
    [Id] bigint NOT NULL IDENTITY,
    [Name] varchar(255) NOT NULL,
    [Description] varchar(500) NULL,
    CONSTRAINT [PK_ReportGenerator] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Tenant] (
    [Id] bigint NOT NULL IDENTITY,
    [Name] nvarchar(2000) NOT NULL,
    [HostnamePattern] nvarchar(2000) NULL,
    [IsDeleted] bit NOT NULL,
    CONSTRAINT [PK_Tenant] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [AspNetRoleClaims] (
    [Id] int NOT NULL IDENTITY,
    [RoleId] nvarchar(450) NOT NULL,
    [ClaimType] nvarchar(max) NULL,
    [ClaimValue] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetRoleClaims] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_AspNetRoleClaims_AspNetRoles_RoleId] FOREIGN KEY ([RoleId]) REFERENCES [AspNetRoles] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [AspNetUserClaims] (
    [Id] int NOT NULL IDENTITY,
    [UserId] nvarchar(450) NOT NULL,
    [ClaimType] nvarchar(max) NULL,
    [ClaimValue] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetUserClaims] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_AspNetUserClaims_AspNetUsers_UserId] FOREIGN KEY ([UserId]) REFERENCES [AspNetUsers] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [AspNetUserLogins] (
    [LoginProvider] nvarchar(450) NOT NULL,
    [ProviderKey] nvarchar(450) NOT NULL,
    [ProviderDisplayName] nvarchar(max) NULL,
    [UserId] nvarchar(450) NOT NULL,
    CONSTRAINT [PK_AspNetUserLogins] PRIMARY KEY ([LoginProvider], [ProviderKey]),
    CONSTRAINT [FK_AspNetUserLogins_AspNetUsers_UserId] FOREIGN KEY ([UserId]) REFERENCES [AspNetUsers] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [AspNetUserRoles] (
    [UserId] nvarchar(450) NOT NULL,
    [RoleId] nvarchar(450) NOT NULL,
    CONSTRAINT [PK_AspNetUserRoles] PRIMARY KEY ([UserId], [RoleId]),
    CONSTRAINT [FK_AspNetUserRoles_AspNetRoles_RoleId] FOREIGN KEY ([RoleId]) REFERENCES [AspNetRoles] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [FK_AspNetUserRoles_AspNetUsers_UserId] FOREIGN KEY ([UserId]) REFERENCES [AspNetUsers] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [AspNetUserTokens] (
    [UserId] nvarchar(450) NOT NULL,
    [LoginProvider] nvarchar(450) NOT NULL,
    [Name] nvarchar(450) NOT NULL,
    [Value] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetUserTokens] PRIMARY KEY ([UserId], [LoginProvider], [Name]),
    CONSTRAINT [FK_AspNetUserTokens_AspNetUsers_UserId] FOREIGN KEY ([UserId]) REFERENCES [AspNetUsers] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [Report] (
    [Id] bigint NOT NULL IDENTITY,
    [Title] nvarchar(2000) NOT NULL,
    [Description] nvarchar(2000) NULL,
    [RootReportId] bigint NULL,
    [Creator] nvarchar(2000) NOT NULL,
    [GeneratorId] bigint NOT NULL,
    [IsDeleted] bit NOT NULL,
    [FileName] nvarchar(2000) NULL,
    [RunImmediately] bit NOT NULL,
    [RunInIframe] bit NOT NULL,
    [AllowScheduling] bit NOT NULL,
    [RefreshInterval] bigint NULL,
    CONSTRAINT [PK_Report] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Report_ReportGenerator_GeneratorId] FOREIGN KEY ([GeneratorId]) REFERENCES [ReportGenerator] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [FK_Report_Report_RootReportId] FOREIGN KEY ([RootReportId]) REFERENCES [Report] ([Id])
);
GO

CREATE TABLE [Setting] (
    [Id] bigint NOT NULL IDENTITY,
    [TenantId] bigint NULL,
    [Section] nvarchar(2000) NOT NULL,
    [Key] nvarchar(2000) NOT NULL,
    [Value] nvarchar(2000) NOT NULL,
    [IsEncrypted] bit NOT NULL,
    CONSTRAINT [PK_Setting] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Setting_Tenant_TenantId] FOREIGN KEY ([TenantId]) REFERENCES [Tenant] ([Id])
);
GO

CREATE TABLE [AuditLog] (
    [Id] bigint NOT NULL IDENTITY,
    [Ts] datetime NOT NULL,
    [Duration] bigint NULL,
    [User] varchar(50) NULL,
    [ReportId] bigint NULL,
    [EventType] varchar(100) NOT NULL,
    [EventData] varchar(2000) NULL,
    [Status] nvarchar(2000) NULL,
    [Exception] nvarchar(2000) NULL,
    [FileName] nvarchar(2000) NULL,
    [ReportScheduleId] bigint NULL,
    [RetryCount] smallint NOT NULL,
    [ExitCode] bigint NULL,
    CONSTRAINT [PK_AuditLog] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_AuditLog_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id])
);
GO

CREATE TABLE [ReportAce] (
    [Id] bigint NOT NULL IDENTITY,
    [Principal] varchar(255) NOT NULL,
    [ReportId] bigint NOT NULL,
    [Permission] varchar(2000) NOT NULL,
    CONSTRAINT [PK_ReportAce] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReportAce_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ReportDefinitionAuditLog] (
    [Id] bigint NOT NULL IDENTITY,
    [Ts] datetime NOT NULL,
    [ReportId] bigint NULL,
    [User] nvarchar(2000) NOT NULL,
    [ReportDefinition] nvarchar(2000) NOT NULL,
    CONSTRAINT [PK_ReportDefinitionAuditLog] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReportDefinitionAuditLog_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id])
);
GO

CREATE TABLE [ReportParam] (
    [Id] bigint NOT NULL IDENTITY,
    [ReportId] bigint NOT NULL,
    [Name] nvarchar(2000) NOT NULL,
    [DisplayName] nvarchar(2000) NULL,
    [Type] nvarchar(2000) NOT NULL,
    [IsOptional] bit NOT NULL,
    [DisplayOrder] bigint NULL,
    [PossibleValues] varchar(2000) NULL,
    CONSTRAINT [PK_ReportParam] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReportParam_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ReportPermissionAuditLog] (
    [Id] bigint NOT NULL IDENTITY,
    [ReportId] bigint NOT NULL,
    [UpdateTime] datetime NOT NULL,
    [UpdateType] varchar(2000) NOT NULL,
    [UserOrRoleName] varchar(255) NOT NULL,
    [UpdateBy] varchar(255) NOT NULL,
    [Permission] nvarchar(2000) NOT NULL,
    CONSTRAINT [PK_ReportPermissionAuditLog] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReportPermissionAuditLog_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ReportSchedule] (
    [Id] bigint NOT NULL IDENTITY,
    [ReportId] bigint NOT NULL,
    [SchedulerTaskId] varchar(36) NOT NULL,
    [Kind] varchar(2000) NOT NULL,
    [Description] varchar(255) NULL,
    [Format] varchar(2000) NOT NULL,
    [Settings] varchar(2048) NOT NULL,
    [IsDeleted] bit NOT NULL,
    [SendIfEmpty] bit NOT NULL,
    [IsRepeated] bit NOT NULL,
    [RepeatInterval] bigint NULL,
    CONSTRAINT [PK_ReportSchedule] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReportSchedule_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ReportTreeNode] (
    [Id] bigint NOT NULL IDENTITY,
    [Title] nvarchar(2000) NOT NULL,
    [Type] nvarchar(2000) NOT NULL,
    [ReportId] bigint NULL,
    [ParentNodeId] bigint NULL,
    [IsDeleted] bit NOT NULL,
    [ResourceGroup] nvarchar(100) NULL,
    CONSTRAINT [PK_ReportTreeNode] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReportTreeNode_ReportTreeNode_ParentNodeId] FOREIGN KEY ([ParentNodeId]) REFERENCES [ReportTreeNode] ([Id]),
    CONSTRAINT [FK_ReportTreeNode_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id])
);
GO

CREATE TABLE [ScheduleHistory] (
    [Id] bigint NOT NULL IDENTITY,
    [ReportId] bigint NOT NULL,
    [ScheduleType] nvarchar(2000) NOT NULL,
    [Recipients] varchar(2000) NULL,
    [Timestamp] datetime NOT NULL,
    CONSTRAINT [PK_ScheduleHistory] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ScheduleHistory_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [SubReport] (
    [Id] bigint NOT NULL IDENTITY,
    [ReportId] bigint NOT NULL,
    [Title] nvarchar(2000) NOT NULL,
    [ConnectionStringId] bigint NULL,
    [SqlQuery] varchar(2000) NULL,
    [SqlCommandTypeInternal] varchar(255) NULL,
    [IFrameUrl] varchar(500) NULL,
    [ApiResourceName] varchar(100) NULL,
    [ChartScript] varchar(2000) NULL,
    [ChartData] varchar(2000) NULL,
    [DisplayOrder] bigint NOT NULL,
    [AllowSwitchView] bit NOT NULL,
    [AllowModifyChart] bit NOT NULL,
    [DefaultView] varchar(30) NULL,
    [AllowDataImport] bit NOT NULL,
    [AllowDataEdit] bit NOT NULL,
    [AllowDataDelete] bit NOT NULL,
    [InlineEdit] bit NOT NULL,
    [ImportPKFieldName] nvarchar(255) NULL,
    [ImportTableName] nvarchar(255) NULL,
    CONSTRAINT [PK_SubReport] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_SubReport_ConnectionString_ConnectionStringId] FOREIGN KEY ([ConnectionStringId]) REFERENCES [ConnectionString] ([Id]),
    CONSTRAINT [FK_SubReport_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [UserReport] (
    [Id] bigint NOT NULL IDENTITY,
    [ReportId] bigint NOT NULL,
    [UserName] varchar(50) NOT NULL,
    [LayoutData] text NULL,
    CONSTRAINT [PK_UserReport] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_UserReport_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ReportParamValue] (
    [Id] bigint NOT NULL IDENTITY,
    [SavedReportId] bigint NOT NULL,
    [ReportParamId] bigint NOT NULL,
    [ParamValue] nvarchar(2000) NULL,
    CONSTRAINT [PK_ReportParamValue] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReportParamValue_ReportParam_ReportParamId] FOREIGN KEY ([ReportParamId]) REFERENCES [ReportParam] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [FK_ReportParamValue_Report_SavedReportId] FOREIGN KEY ([SavedReportId]) REFERENCES [Report] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [EmailSubscriber] (
    [Id] bigint NOT NULL IDENTITY,
    [ReportScheduleId] bigint NOT NULL,
    [UserName] varchar(255) NOT NULL,
    CONSTRAINT [PK_EmailSubscriber] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_EmailSubscriber_ReportSchedule_ReportScheduleId] FOREIGN KEY ([ReportScheduleId]) REFERENCES [ReportSchedule] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ScheduledCommand] (
    [Id] bigint NOT NULL IDENTITY,
    [ReportScheduleId] bigint NOT NULL,
    [CommandLine] varchar(255) NOT NULL,
    [CommandArgs] varchar(255) NULL,
    CONSTRAINT [PK_ScheduledCommand] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ScheduledCommand_ReportSchedule_ReportScheduleId] FOREIGN KEY ([ReportScheduleId]) REFERENCES [ReportSchedule] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [DataAuditLog] (
    [Id] bigint NOT NULL IDENTITY,
    [Ts] datetime NOT NULL,
    [User] varchar(255) NULL,
    [SubReportId] bigint NULL,
    [EventType] varchar(255) NOT NULL,
    [TableFieldName] varchar(255) NULL,
    [PkName] varchar(255) NULL,
    [NewValue] varchar(2000) NULL,
    [RowsAffected] bigint NULL,
    [Exception] varchar(2000) NULL,
    CONSTRAINT [PK_DataAuditLog] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_DataAuditLog_SubReport_SubReportId] FOREIGN KEY ([SubReportId]) REFERENCES [SubReport] ([Id])
);
GO

CREATE TABLE [SubReportOutputColumn] (
    [Id] bigint NOT NULL IDENTITY,
    [SubReportId] bigint NOT NULL,
    [Name] varchar(255) NOT NULL,
    [DisplayName] varchar(255) NULL,
    [Width] varchar(255) NULL,
    [OutputFormat] nvarchar(2000) NULL,
    [OutputFormatExcel] nvarchar(2000) NULL,
    [IsUnescapedHtml] bit NOT NULL,
    [IsHidden] bit NOT NULL,
    [IsPrimaryKey] bit NOT NULL,
    [IsEditable] bit NOT NULL,
    [EditorType] varchar(2000) NULL,
    [EditTableName] varchar(255) NULL,
    [EditPkFieldName] varchar(255) NULL,
    [EditPossibleValues] varchar(2000) NULL,
    [EditFieldName] varchar(255) NULL,
    [DisplayOrder] bigint NULL,
    [IsInsertable] bit NOT NULL,
    [IsImportable] bit NOT NULL,
    CONSTRAINT [PK_SubReportOutputColumn] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_SubReportOutputColumn_SubReport_SubReportId] FOREIGN KEY ([SubReportId]) REFERENCES [SubReport] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [UserColumn] (
    [Id] bigint NOT NULL IDENTITY,
    [SubReportId] bigint NOT NULL,
    [ColumnName] varchar(255) NOT NULL,
    [UserName] varchar(50) NULL,
    [IsVisible] bit NOT NULL,
    [ReportId] bigint NOT NULL,
    CONSTRAINT [PK_UserColumn] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_UserColumn_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [FK_UserColumn_SubReport_SubReportId] FOREIGN KEY ([SubReportId]) REFERENCES [SubReport] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [UserSubReport] (
    [Id] bigint NOT NULL IDENTITY,
    [SubReportId] bigint NOT NULL,
    [UserName] varchar(50) NOT NULL,
    [ReportId] bigint NOT NULL,
    [ChartData] text NULL,
    [TableData] text NULL,
    CONSTRAINT [PK_UserSubReport] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_UserSubReport_Report_ReportId] FOREIGN KEY ([ReportId]) REFERENCES [Report] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [FK_UserSubReport_SubReport_SubReportId] FOREIGN KEY ([SubReportId]) REFERENCES [SubReport] ([Id]) ON DELETE CASCADE
);
GO

CREATE INDEX [IX_AspNetRoleClaims_RoleId] ON [AspNetRoleClaims] ([RoleId]);
GO

CREATE UNIQUE INDEX [RoleNameIndex] ON [AspNetRoles] ([NormalizedName]) WHERE [NormalizedName] IS NOT NULL;
GO

CREATE INDEX [IX_AspNetUserClaims_UserId] ON [AspNetUserClaims] ([UserId]);
GO

CREATE INDEX [IX_AspNetUserLogins_UserId] ON [AspNetUserLogins] ([UserId]);
GO

CREATE INDEX [IX_AspNetUserRoles_RoleId] ON [AspNetUserRoles] ([RoleId]);
GO

CREATE INDEX [EmailIndex] ON [AspNetUsers] ([NormalizedEmail]);
GO

CREATE UNIQUE INDEX [UserNameIndex] ON [AspNetUsers] ([NormalizedUserName]) WHERE [NormalizedUserName] IS NOT NULL;
GO

CREATE INDEX [IX_AuditLog_ReportId] ON [AuditLog] ([ReportId]);
GO

CREATE INDEX [IX_DataAuditLog_SubReportId] ON [DataAuditLog] ([SubReportId]);
GO

CREATE INDEX [IX_EmailSubscriber_ReportScheduleId] ON [EmailSubscriber] ([ReportScheduleId]);
GO

CREATE INDEX [IX_Report_GeneratorId] ON [Report] ([GeneratorId]);
GO

CREATE INDEX [IX_Report_RootReportId] ON [Report] ([RootReportId]);
GO

CREATE INDEX [IX_ReportAce_ReportId] ON [ReportAce] ([ReportId]);
GO

CREATE INDEX [IX_ReportDefinitionAuditLog_ReportId] ON [ReportDefinitionAuditLog] ([ReportId]);
GO

CREATE INDEX [IX_ReportParam_ReportId] ON [ReportParam] ([ReportId]);
GO

CREATE INDEX [IX_ReportParamValue_ReportParamId] ON [ReportParamValue] ([ReportParamId]);
GO

CREATE INDEX [IX_ReportParamValue_SavedReportId] ON [ReportParamValue] ([SavedReportId]);
GO

CREATE INDEX [IX_ReportPermissionAuditLog_ReportId] ON [ReportPermissionAuditLog] ([ReportId]);
GO

CREATE INDEX [IX_ReportSchedule_ReportId] ON [ReportSchedule] ([ReportId]);
GO

CREATE INDEX [IX_ReportTreeNode_ParentNodeId] ON [ReportTreeNode] ([ParentNodeId]);
GO

CREATE UNIQUE INDEX [IX_ReportTreeNode_ReportId] ON [ReportTreeNode] ([ReportId]) WHERE [ReportId] IS NOT NULL;
GO

CREATE INDEX [IX_ScheduledCommand_ReportScheduleId] ON [ScheduledCommand] ([ReportScheduleId]);
GO

CREATE INDEX [IX_ScheduleHistory_ReportId] ON [ScheduleHistory] ([ReportId]);
GO

CREATE INDEX [IX_Setting_TenantId] ON [Setting] ([TenantId]);
GO

CREATE INDEX [IX_SubReport_ConnectionStringId] ON [SubReport] ([ConnectionStringId]);
GO

CREATE INDEX [IX_SubReport_ReportId] ON [SubReport] ([ReportId]);
GO

CREATE INDEX [IX_SubReportOutputColumn_SubReportId] ON [SubReportOutputColumn] ([SubReportId]);
GO

CREATE INDEX [IX_UserColumn_ReportId] ON [UserColumn] ([ReportId]);
GO

CREATE INDEX [IX_UserColumn_SubReportId] ON [UserColumn] ([SubReportId]);
GO

CREATE INDEX [IX_UserReport_ReportId] ON [UserReport] ([ReportId]);
GO

CREATE INDEX [IX_UserSubReport_ReportId] ON [UserSubReport] ([ReportId]);
GO

CREATE INDEX [IX_UserSubReport_SubReportId] ON [UserSubReport] ([SubReportId]);
GO

CREATE TABLE [ApiResources] (
    [Id] int NOT NULL IDENTITY,
    [Enabled] bit NOT NULL,
    [Name] nvarchar(200) NOT NULL,
    [DisplayName] nvarchar(200) NULL,
    [Description] nvarchar(1000) NULL,
    [Created] datetime2 NOT NULL,
    [Updated] datetime2 NULL,
    [LastAccessed] datetime2 NULL,
    [NonEditable] bit NOT NULL,
    CONSTRAINT [PK_ApiResources] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Clients] (
    [Id] int NOT NULL IDENTITY,
    [Enabled] bit NOT NULL,
    [ClientId] nvarchar(200) NOT NULL,
    [ProtocolType] nvarchar(200) NOT NULL,
    [RequireClientSecret] bit NOT NULL,
    [ClientName] nvarchar(200) NULL,
    [Description] nvarchar(1000) NULL,
    [ClientUri] nvarchar(2000) NULL,
    [LogoUri] nvarchar(2000) NULL,
    [RequireConsent] bit NOT NULL,
    [AllowRememberConsent] bit NOT NULL,
    [AlwaysIncludeUserClaimsInIdToken] bit NOT NULL,
    [RequirePkce] bit NOT NULL,
    [AllowPlainTextPkce] bit NOT NULL,
    [AllowAccessTokensViaBrowser] bit NOT NULL,
    [FrontChannelLogoutUri] nvarchar(2000) NULL,
    [FrontChannelLogoutSessionRequired] bit NOT NULL,
    [BackChannelLogoutUri] nvarchar(2000) NULL,
    [BackChannelLogoutSessionRequired] bit NOT NULL,
    [AllowOfflineAccess] bit NOT NULL,
    [IdentityTokenLifetime] int NOT NULL,
    [AccessTokenLifetime] int NOT NULL,
    [AuthorizationCodeLifetime] int NOT NULL,
    [ConsentLifetime] int NULL,
    [AbsoluteRefreshTokenLifetime] int NOT NULL,
    [SlidingRefreshTokenLifetime] int NOT NULL,
    [RefreshTokenUsage] int NOT NULL,
    [UpdateAccessTokenClaimsOnRefresh] bit NOT NULL,
    [RefreshTokenExpiration] int NOT NULL,
    [AccessTokenType] int NOT NULL,
    [EnableLocalLogin] bit NOT NULL,
    [IncludeJwtId] bit NOT NULL,
    [AlwaysSendClientClaims] bit NOT NULL,
    [ClientClaimsPrefix] nvarchar(200) NULL,
    [PairWiseSubjectSalt] nvarchar(200) NULL,
    [Created] datetime2 NOT NULL,
    [Updated] datetime2 NULL,
    [LastAccessed] datetime2 NULL,
    [UserSsoLifetime] int NULL,
    [UserCodeType] nvarchar(100) NULL,
    [DeviceCodeLifetime] int NOT NULL,
    [NonEditable] bit NOT NULL,
    CONSTRAINT [PK_Clients] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [IdentityResources] (
    [Id] int NOT NULL IDENTITY,
    [Enabled] bit NOT NULL,
    [Name] nvarchar(200) NOT NULL,
    [DisplayName] nvarchar(200) NULL,
    [Description] nvarchar(1000) NULL,
    [Required] bit NOT NULL,
    [Emphasize] bit NOT NULL,
    [ShowInDiscoveryDocument] bit NOT NULL,
    [Created] datetime2 NOT NULL,
    [Updated] datetime2 NULL,
    [NonEditable] bit NOT NULL,
    CONSTRAINT [PK_IdentityResources] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [ApiClaims] (
    [Id] int NOT NULL IDENTITY,
    [ApiResourceId] int NOT NULL,
    [Type] nvarchar(200) NOT NULL,
    CONSTRAINT [PK_ApiClaims] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ApiClaims_ApiResources_ApiResourceId] FOREIGN KEY ([ApiResourceId]) REFERENCES [ApiResources] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ApiProperties] (
    [Id] int NOT NULL IDENTITY,
    [ApiResourceId] int NOT NULL,
    [Key] nvarchar(250) NOT NULL,
    [Value] nvarchar(2000) NOT NULL,
    CONSTRAINT [PK_ApiProperties] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ApiProperties_ApiResources_ApiResourceId] FOREIGN KEY ([ApiResourceId]) REFERENCES [ApiResources] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ApiScopes] (
    [Id] int NOT NULL IDENTITY,
    [Name] nvarchar(200) NOT NULL,
    [DisplayName] nvarchar(200) NULL,
    [Description] nvarchar(1000) NULL,
    [Required] bit NOT NULL,
    [Emphasize] bit NOT NULL,
    [ShowInDiscoveryDocument] bit NOT NULL,
    [ApiResourceId] int NOT NULL,
    CONSTRAINT [PK_ApiScopes] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ApiScopes_ApiResources_ApiResourceId] FOREIGN KEY ([ApiResourceId]) REFERENCES [ApiResources] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ApiSecrets] (
    [Id] int NOT NULL IDENTITY,
    [ApiResourceId] int NOT NULL,
    [Description] nvarchar(1000) NULL,
    [Value] nvarchar(4000) NOT NULL,
    [Expiration] datetime2 NULL,
    [Type] nvarchar(250) NOT NULL,
    [Created] datetime2 NOT NULL,
    CONSTRAINT [PK_ApiSecrets] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ApiSecrets_ApiResources_ApiResourceId] FOREIGN KEY ([ApiResourceId]) REFERENCES [ApiResources] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ClientClaims] (
    [Id] int NOT NULL IDENTITY,
    [Type] nvarchar(250) NOT NULL,
    [Value] nvarchar(250) NOT NULL,
    [ClientId] int NOT NULL,
    CONSTRAINT [PK_ClientClaims] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ClientClaims_Clients_ClientId] FOREIGN KEY ([ClientId]) REFERENCES [Clients] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ClientCorsOrigins] (
    [Id] int NOT NULL IDENTITY,
    [Origin] nvarchar(150) NOT NULL,
    [ClientId] int NOT NULL,
    CONSTRAINT [PK_ClientCorsOrigins] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ClientCorsOrigins_Clients_ClientId] FOREIGN KEY ([ClientId]) REFERENCES [Clients] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ClientGrantTypes] (
    [Id] int NOT NULL IDENTITY,
    [GrantType] nvarchar(250) NOT NULL,
    [ClientId] int NOT NULL,
    CONSTRAINT [PK_ClientGrantTypes] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ClientGrantTypes_Clients_ClientId] FOREIGN KEY ([ClientId]) REFERENCES [Clients] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ClientIdPRestrictions] (
    [Id] int NOT NULL IDENTITY,
    [Provider] nvarchar(200) NOT NULL,
    [ClientId] int NOT NULL,
    CONSTRAINT [PK_ClientIdPRestrictions] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ClientIdPRestrictions_Clients_ClientId] FOREIGN KEY ([ClientId]) REFERENCES [Clients] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ClientPostLogoutRedirectUris] (
    [Id] int NOT NULL IDENTITY,
    [PostLogoutRedirectUri] nvarchar(2000) NOT NULL,
    [ClientId] int NOT NULL,
    CONSTRAINT [PK_ClientPostLogoutRedirectUris] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ClientPostLogoutRedirectUris_Clients_ClientId] FOREIGN KEY ([ClientId]) REFERENCES [Clients] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ClientProperties] (
    [Id] int NOT NULL IDENTITY,
    [ClientId] int NOT NULL,
    [Key] nvarchar(250) NOT NULL,
    [Value] nvarchar(2000) NOT NULL,
    CONSTRAINT [PK_ClientProperties] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ClientProperties_Clients_ClientId] FOREIGN KEY ([ClientId]) REFERENCES [Clients] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ClientRedirectUris] (
    [Id] int NOT NULL IDENTITY,
    [RedirectUri] nvarchar(2000) NOT NULL,
    [ClientId] int NOT NULL,
    CONSTRAINT [PK_ClientRedirectUris] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ClientRedirectUris_Clients_ClientId] FOREIGN KEY ([ClientId]) REFERENCES [Clients] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ClientScopes] (
    [Id] int NOT NULL IDENTITY,
    [Scope] nvarchar(200) NOT NULL,
    [ClientId] int NOT NULL,
    CONSTRAINT [PK_ClientScopes] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ClientScopes_Clients_ClientId] FOREIGN KEY ([ClientId]) REFERENCES [Clients] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ClientSecrets] (
    [Id] int NOT NULL IDENTITY,
    [ClientId] int NOT NULL,
    [Description] nvarchar(2000) NULL,
    [Value] nvarchar(4000) NOT NULL,
    [Expiration] datetime2 NULL,
    [Type] nvarchar(250) NOT NULL,
    [Created] datetime2 NOT NULL,
    CONSTRAINT [PK_ClientSecrets] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ClientSecrets_Clients_ClientId] FOREIGN KEY ([ClientId]) REFERENCES [Clients] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [IdentityClaims] (
    [Id] int NOT NULL IDENTITY,
    [IdentityResourceId] int NOT NULL,
    [Type] nvarchar(200) NOT NULL,
    CONSTRAINT [PK_IdentityClaims] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_IdentityClaims_IdentityResources_IdentityResourceId] FOREIGN KEY ([IdentityResourceId]) REFERENCES [IdentityResources] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [IdentityProperties] (
    [Id] int NOT NULL IDENTITY,
    [IdentityResourceId] int NOT NULL,
    [Key] nvarchar(250) NOT NULL,
    [Value] nvarchar(2000) NOT NULL,
    CONSTRAINT [PK_IdentityProperties] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_IdentityProperties_IdentityResources_IdentityResourceId] FOREIGN KEY ([IdentityResourceId]) REFERENCES [IdentityResources] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [ApiScopeClaims] (
    [Id] int NOT NULL IDENTITY,
    [ApiScopeId] int NOT NULL,
    [Type] nvarchar(200) NOT NULL,
    CONSTRAINT [PK_ApiScopeClaims] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ApiScopeClaims_ApiScopes_ApiScopeId] FOREIGN KEY ([ApiScopeId]) REFERENCES [ApiScopes] ([Id]) ON DELETE CASCADE
);
GO

CREATE INDEX [IX_ApiClaims_ApiResourceId] ON [ApiClaims] ([ApiResourceId]);
GO

CREATE INDEX [IX_ApiProperties_ApiResourceId] ON [ApiProperties] ([ApiResourceId]);
GO

CREATE UNIQUE INDEX [IX_ApiResources_Name] ON [ApiResources] ([Name]);
GO

CREATE INDEX [IX_ApiScopeClaims_ApiScopeId] ON [ApiScopeClaims] ([ApiScopeId]);
GO

CREATE INDEX [IX_ApiScopes_ApiResourceId] ON [ApiScopes] ([ApiResourceId]);
GO

CREATE UNIQUE INDEX [IX_ApiScopes_Name] ON [ApiScopes] ([Name]);
GO

CREATE INDEX [IX_ApiSecrets_ApiResourceId] ON [ApiSecrets] ([ApiResourceId]);
GO

CREATE INDEX [IX_ClientClaims_ClientId] ON [ClientClaims] ([ClientId]);
GO

CREATE INDEX [IX_ClientCorsOrigins_ClientId] ON [ClientCorsOrigins] ([ClientId]);
GO

CREATE INDEX [IX_ClientGrantTypes_ClientId] ON [ClientGrantTypes] ([ClientId]);
GO

CREATE INDEX [IX_ClientIdPRestrictions_ClientId] ON [ClientIdPRestrictions] ([ClientId]);
GO

CREATE INDEX [IX_ClientPostLogoutRedirectUris_ClientId] ON [ClientPostLogoutRedirectUris] ([ClientId]);
GO

CREATE INDEX [IX_ClientProperties_ClientId] ON [ClientProperties] ([ClientId]);
GO

CREATE INDEX [IX_ClientRedirectUris_ClientId] ON [ClientRedirectUris] ([ClientId]);
GO

CREATE UNIQUE INDEX [IX_Clients_ClientId] ON [Clients] ([ClientId]);
GO

CREATE INDEX [IX_ClientScopes_ClientId] ON [ClientScopes] ([ClientId]);
GO

CREATE INDEX [IX_ClientSecrets_ClientId] ON [ClientSecrets] ([ClientId]);
GO

CREATE INDEX [IX_IdentityClaims_IdentityResourceId] ON [IdentityClaims] ([IdentityResourceId]);
GO

CREATE INDEX [IX_IdentityProperties_IdentityResourceId] ON [IdentityProperties] ([IdentityResourceId]);
GO

CREATE UNIQUE INDEX [IX_IdentityResources_Name] ON [IdentityResources] ([Name]);
GO

