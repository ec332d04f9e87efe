-- Indexes of the sync database; run after the tables are created from the model (and rerun to repair).
-- Each batch may fail when its index already exists; the runner logs that and goes on.
CREATE NONCLUSTERED INDEX IX_RelationId_NextArchiveThin ON dbo.FileActions (RelationId, NextArchiveThin)
GO
CREATE NONCLUSTERED INDEX IX_RelationId_ParentFileId ON dbo.FileActions (RelationId, ParentFileId)
GO
CREATE NONCLUSTERED INDEX IX_RelationId_FileNameKey ON dbo.FileActions (RelationId, FileNameKey)
GO
