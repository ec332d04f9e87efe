-- Indexes and trigger of the MFT hub database; run after the tables are created from the model (and rerun to repair).
-- Each batch may fail when its object already exists; the runner logs that and goes on.
ALTER TABLE dbo.RuleSets ALTER COLUMN RuleSetName nvarchar(400) NULL
GO
CREATE UNIQUE NONCLUSTERED INDEX IX_FolderId_RuleSetName ON dbo.RuleSets (DesktopFolderId, RuleSetName)
GO
ALTER TABLE dbo.ChangeLogs ALTER COLUMN TableName nvarchar(128) NULL
GO
CREATE NONCLUSTERED INDEX IX_AlterDate ON dbo.ChangeLogs (AlterDate)
GO
CREATE NONCLUSTERED INDEX IX_TableName_AlterDate ON dbo.ChangeLogs (TableName, AlterDate)
GO
-- The delete trigger's Tombstones row leaves out TombstoneId and Flags, which take these defaults.
ALTER TABLE dbo.Tombstones ADD CONSTRAINT DF_Tombstones_TombstoneId DEFAULT NEWID() FOR TombstoneId
GO
ALTER TABLE dbo.Tombstones ADD CONSTRAINT DF_Tombstones_Flags DEFAULT 0 FOR Flags
GO
-- The root path delete trigger as the 80 to 81 upgrade creates it (DeleteRootPathFromDBAsync relies on it).
CREATE TRIGGER [dbo].[RootPaths_DeleteTrigger] ON  [dbo].[RootPaths]
AFTER DELETE AS BEGIN
if @@rowcount = 0  Return
SET NOCOUNT ON;
Delete RulePaths Where RootPathId In (Select RootPathId From deleted)
Delete RootPaths Where RootPathId <> '00000000-0000-0000-0000-0000000000000000' and RootPathId In (Select BackupRootPathId From deleted)
Delete Security Where RootPathId In (Select RootPathId From deleted)
Insert into Tombstones (GuidKey, GuidKey2, BigIntKey, BigIntKey2, DeleteType, DeleteDate, Description)
select RootPathId, RuleSetId, FileId, RootGroupId, 1, GETUTCDATE(), Path from deleted;
END
GO
