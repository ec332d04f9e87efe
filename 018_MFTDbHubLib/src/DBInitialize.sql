-- Indexes of the MFT hub database; run after the tables are created from the model (and rerun to repair).
-- Each batch may fail when its object already exists; the runner logs that and goes on.
ALTER TABLE dbo.RuleSets ALTER COLUMN RuleSetName nvarchar(400) NULL
GO
CREATE NONCLUSTERED INDEX IX_FolderId_RuleSetName ON dbo.RuleSets (DesktopFolderId, RuleSetName)
GO
ALTER TABLE dbo.ChangeLogs ALTER COLUMN TableName nvarchar(128) NULL
GO
CREATE NONCLUSTERED INDEX IX_AlterDate ON dbo.ChangeLogs (AlterDate)
GO
CREATE NONCLUSTERED INDEX IX_TableName_AlterDate ON dbo.ChangeLogs (TableName, AlterDate)
GO
