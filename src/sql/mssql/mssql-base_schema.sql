CREATE USER [{0}] FOR LOGIN [{0}]
GO
ALTER ROLE [db_owner] ADD MEMBER [{0}]
GO
CREATE TABLE [dbo].[GlobalOption] (
    [Name] NVARCHAR(100) NOT NULL PRIMARY KEY,
    [Value] NVARCHAR(4000) NULL
)
GO
INSERT INTO [dbo].[GlobalOption] ([Name], [Value]) VALUES ('Version', '2')
GO
