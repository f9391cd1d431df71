UPDATE [dbo].[GlobalOption] SET [Value] = '10' WHERE [Name] = 'Version'
GO
