-- Indexes of the MFT history database; run after the tables are created from the model.
-- Each batch may fail when its index already exists; the runner logs that and goes on.
CREATE NONCLUSTERED INDEX IX_RootGroupId_FileInstanceId ON dbo.FileStates (RootGroupId, FileInstanceId)
GO
CREATE NONCLUSTERED INDEX IX_FileStates_FileId ON dbo.FileStates (VolumeId, FileId)
GO
CREATE UNIQUE NONCLUSTERED INDEX IX_RootGroupId_FullPathKey ON dbo.FileIdDefinitions (RootGroupId, FullPathKey)
GO
CREATE NONCLUSTERED INDEX IX_FileIdDefinitions_ParentFolderId ON dbo.FileIdDefinitions (VolumeId, ParentFolderId)
GO
