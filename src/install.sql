-- Registers the HSM client and the DinamoHsm functions in the current database.
-- sqlcmd -S <server> -d <database> -i src\install.sql -v DllPath="<folder of the built DLLs>"
EXEC sp_configure 'clr enabled', 1;
RECONFIGURE;
GO
-- UNSAFE assemblies need a trusted database, or assemblies signed by a login granted UNSAFE ASSEMBLY.
ALTER DATABASE CURRENT SET TRUSTWORTHY ON;
GO
CREATE ASSEMBLY [Dinamo.Hsm] FROM '$(DllPath)\Dinamo.Hsm.dll' WITH PERMISSION_SET = UNSAFE;
-- UNSAFE too: DinamoHsm keeps its settings and users in static fields, which SAFE and EXTERNAL_ACCESS refuse.
CREATE ASSEMBLY [Melsano.DinamoSql] FROM '$(DllPath)\Melsano.DinamoSql.dll' WITH PERMISSION_SET = UNSAFE;
GO
CREATE FUNCTION dbo.SignTextSha256(@keyId NVARCHAR(4000), @text NVARCHAR(MAX)) RETURNS NVARCHAR(MAX)
AS EXTERNAL NAME [Melsano.DinamoSql].[DinamoHsm].[SignTextSha256];
GO
CREATE FUNCTION dbo.SignBytesSha256(@keyId NVARCHAR(4000), @data VARBINARY(MAX)) RETURNS VARBINARY(MAX)
AS EXTERNAL NAME [Melsano.DinamoSql].[DinamoHsm].[SignBytesSha256];
GO
CREATE FUNCTION dbo.EncryptText(@keyId NVARCHAR(4000), @text NVARCHAR(MAX)) RETURNS NVARCHAR(MAX)
AS EXTERNAL NAME [Melsano.DinamoSql].[DinamoHsm].[EncryptText];
GO
CREATE FUNCTION dbo.EncryptRSAText(@keyId NVARCHAR(4000), @text NVARCHAR(MAX)) RETURNS NVARCHAR(MAX)
AS EXTERNAL NAME [Melsano.DinamoSql].[DinamoHsm].[EncryptRSAText];
GO
CREATE FUNCTION dbo.DecryptRSAText(@keyId NVARCHAR(4000), @encryptedDataBase64 NVARCHAR(MAX)) RETURNS NVARCHAR(MAX)
AS EXTERNAL NAME [Melsano.DinamoSql].[DinamoHsm].[DecryptRSAText];
GO
CREATE FUNCTION dbo.EncryptBinary(@keyId NVARCHAR(4000), @data VARBINARY(MAX)) RETURNS VARBINARY(MAX)
AS EXTERNAL NAME [Melsano.DinamoSql].[DinamoHsm].[EncryptBinary];
GO
CREATE FUNCTION dbo.DecryptText(@keyId NVARCHAR(4000), @encryptedDataBase64 NVARCHAR(MAX)) RETURNS NVARCHAR(MAX)
AS EXTERNAL NAME [Melsano.DinamoSql].[DinamoHsm].[DecryptText];
GO
CREATE FUNCTION dbo.DecryptBinary(@keyId NVARCHAR(4000), @data VARBINARY(MAX)) RETURNS VARBINARY(MAX)
AS EXTERNAL NAME [Melsano.DinamoSql].[DinamoHsm].[DecryptBinary];
GO
