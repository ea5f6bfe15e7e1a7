/*
 * Tests for two pieces of code: an AES helper that encrypts a password under a master key and an
 * id, and the DinamoHsm functions that take SQL types. CallsWith builds one list that runs every
 * DinamoHsm function with the same key id, and two tests reuse it. The tests check null handling,
 * RSA size limits and the error raised when no HSM address is set.
 */
using System;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using Melsano.DinamoSql;
using Xunit;

public class AesOperationTests
{
    private const string Key = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void PasswordEncryptedForHsmIdDecryptsBack()
    {
        var encrypted = AesOperation.EncryptString(Key, "op1", "secret");
        Assert.Equal("secret", AesOperation.DecryptString(Key, "op1", encrypted));
    }

    [Fact]
    public void WrongMasterKeyFails()
    {
        var encrypted = AesOperation.EncryptString(Key, "op1", "secret");
        // A different master key of the same length must make DecryptString throw some
        // CryptographicException, not return wrong text.
        Assert.ThrowsAny<CryptographicException>(() => AesOperation.DecryptString("fedcba9876543210fedcba9876543210", "op1", encrypted));
    }
}

public class DinamoHsmTests
{
    private static readonly SqlString Key = new SqlString("key1");
    private static readonly SqlString Text = new SqlString("text");
    private static readonly SqlBytes Data = new SqlBytes(new byte[] { 1, 2, 3 });
    /// <summary>
    /// Exactly RSADecrypBufferSize bytes, so DecryptRSAText gets past its size check and reaches
    /// the HSM lookup.
    /// </summary>
    private static readonly SqlString RsaBlock = new SqlString(Convert.ToBase64String(new byte[DinamoHsm.RSADecrypBufferSize]));

    /// <summary>
    /// Each call gets valid non-null data, so the key id is the only thing that varies.
    /// </summary>
    private static Action[] CallsWith(SqlString keyId)
    {
        return new Action[]
        {
            () => DinamoHsm.SignTextSha256(keyId, Text),
            () => DinamoHsm.SignBytesSha256(keyId, Data),
            () => DinamoHsm.EncryptText(keyId, Text),
            () => DinamoHsm.DecryptText(keyId, new SqlString(Convert.ToBase64String(Data.Value))),
            () => DinamoHsm.EncryptBinary(keyId, Data),
            () => DinamoHsm.DecryptBinary(keyId, Data),
            () => DinamoHsm.EncryptRSAText(keyId, Text),
            () => DinamoHsm.DecryptRSAText(keyId, RsaBlock),
        };
    }

    [Fact]
    public void NullDataGivesNull()
    {
        // These pass even though the HSM address lookup fails in the last test, so a null-data
        // check must come first.
        Assert.True(DinamoHsm.SignTextSha256(Key, SqlString.Null).IsNull);
        Assert.True(DinamoHsm.SignBytesSha256(Key, SqlBytes.Null).IsNull);
        Assert.True(DinamoHsm.EncryptText(Key, SqlString.Null).IsNull);
        Assert.True(DinamoHsm.DecryptText(Key, SqlString.Null).IsNull);
        Assert.True(DinamoHsm.EncryptBinary(Key, SqlBytes.Null).IsNull);
        Assert.True(DinamoHsm.DecryptBinary(Key, SqlBytes.Null).IsNull);
        Assert.True(DinamoHsm.EncryptRSAText(Key, SqlString.Null).IsNull);
        Assert.True(DinamoHsm.DecryptRSAText(Key, SqlString.Null).IsNull);
    }

    [Fact]
    public void NullKeyIdThrows()
    {
        foreach (var call in CallsWith(SqlString.Null))
            Assert.Equal("keyId", Assert.Throws<ArgumentNullException>(call).ParamName);
    }

    [Fact]
    public void RsaSizeRules()
    {
        Assert.Throws<ArgumentException>(() => DinamoHsm.EncryptRSAText(Key, new SqlString(new string('a', DinamoHsm.MaxLenRSAEncrypt + 1))));
        // The string has MaxLenRSAEncrypt characters, but its encoded form is longer, so the limit
        // must apply to the encoded length.
        Assert.Throws<ArgumentException>(() => DinamoHsm.EncryptRSAText(Key, new SqlString(new string('\u20ac', DinamoHsm.MaxLenRSAEncrypt))));
        var shortBlock = new SqlString(Convert.ToBase64String(new byte[DinamoHsm.RSADecrypBufferSize - 1]));
        Assert.Throws<ArgumentException>(() => DinamoHsm.DecryptRSAText(Key, shortBlock));
    }

    [Fact]
    public void MissingHsmAddressFails()
    {
        foreach (var call in CallsWith(Key))
            Assert.Equal("HsmAddress Machine environment variable not found", Assert.Throws<Exception>(call).Message);
    }
}
