/*
 * Exposes SQL Server CLR functions that sign, encrypt and decrypt data through an HSM. Each public
 * function turns SQL NULL input into a NULL result, converts between text, UTF-8 and Base64, and
 * hands the bytes to a private helper. Each helper calls readConfig first, then getUser to map the
 * calling SQL login to an HSM account. It then opens a DinamoClient connection, runs one HSM
 * operation and disconnects in a finally block. The static HsmAddress, HsmLogPath and Users are
 * filled lazily by readConfig and shared by all calls, and getUser depends on them.
 */
using Dinamo.Hsm;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Text;
using Melsano.DinamoSql;

public class DinamoHsm
{

    private static string HsmAddress = null;
    private static string HsmLogPath = null;
    private static byte[] iv = new byte[16];
    /// <summary>
    /// Passed as the AES key to AesOperation.DecryptString for every config-file password, so its
    /// UTF-8 byte length must be a valid AES key size (16, 24 or 32 bytes).
    /// </summary>
    private static string masterPassword = "MASTER_PASSWORD_PLACEHOLDER_0000";
    /// <summary>
    /// Counts characters, not bytes, and is checked by EncryptRSAText before encoding.
    /// </summary>
    public const int MaxLenRSAEncrypt = 100;
    public const int RSAKeySizeEncrypt = 2048;
    /// <summary>
    /// Plaintext is zero-padded to this size, and encryptRSABinary accepts no more bytes than this.
    /// </summary>
    public const int RSAEncrypBufferMaxSize = 200;
    /// <summary>
    /// Exact ciphertext length decryptRSABinary accepts: 2048-bit key / 8 = 256 bytes, one RSA
    /// block.
    /// </summary>
    public const int RSADecrypBufferSize = 256;

    /// <summary>
    /// Names of machine-level environment variables read by readConfig and decryptBinary.
    /// </summary>
    public const string HsmAddressConst = "HsmAddress";
    public const string HsmLogPathConst = "HsmLogPath";
    public const string HsmConfigFileConst = "HsmConfigFile";
    /// <summary>
    /// Filled once by readConfig and reused while the static state lives. A config file that yields
    /// no valid lines, or fails to read, leaves this empty, so the file is read again on the next call.
    /// </summary>
    public static List<User> Users = new List<User>();
    public const string DefaultHsmPassword = "12345678";

    #region SignData
    /// <summary>
    /// Signs the UTF-8 bytes of the text and returns the signature as Base64. NULL text gives NULL,
    /// and a NULL keyId throws in signBytes.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = Microsoft.SqlServer.Server.DataAccessKind.Read)]
    public static SqlString SignTextSha256(SqlString keyId, SqlString text)
    {
        if (text.IsNull)
            return SqlString.Null;
        return new SqlString(Convert.ToBase64String(signBytes(keyId, Encoding.UTF8.GetBytes(text.Value))));
    }

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = Microsoft.SqlServer.Server.DataAccessKind.Read)]
    public static SqlBytes SignBytesSha256(SqlString keyId, SqlBytes data)
    {
        if (data.IsNull)
            return SqlBytes.Null;
        return new SqlBytes(signBytes(keyId, data.Value));
    }

    /// <summary>
    /// The SHA-256 digest is computed locally, so only 32 bytes go to the HSM whatever the input
    /// size. The algorithm flag tells SignHash which digest it receives.
    /// </summary>
    private static byte[] signBytes(SqlString keyId, byte[] data)
    {
        if (keyId.IsNull)
            throw new ArgumentNullException("keyId");
        readConfig();

        var user = getUser();
        var dinamo = new DinamoClient();
        // Connect runs before the try, so if it throws there is no connection for the finally
        // block to close.
        dinamo.Connect(HsmAddress, user.HsmId, user.HsmPassword);
        try
        {
            byte[] hash = System.Security.Cryptography.SHA256.Create().ComputeHash(data);
            return dinamo.SignHash(keyId.Value, hash, DinamoClient.HASH_ALG.DHSM_HASH_SHA256);
        }
        finally
        {
            dinamo.Disconnect();
        }
    }
    #endregion

    #region Encrypt

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = Microsoft.SqlServer.Server.DataAccessKind.Read)]
    public static SqlString EncryptText(SqlString keyId, SqlString text)
    {
        if (text.IsNull)
            return new SqlString(null);
        var data = Encoding.UTF8.GetBytes(text.Value);
        return new SqlString(Convert.ToBase64String(encryptBinary(keyId, data)));
    }

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = Microsoft.SqlServer.Server.DataAccessKind.Read)]
    public static SqlString EncryptRSAText(SqlString keyId, SqlString text)
    {
        if (text.IsNull)
            return new SqlString(null);
        // This limit counts characters, not bytes. Non-ASCII text can encode to more than the
        // 200-byte buffer (up to 3 bytes a character), and encryptRSABinary refuses that.
        if (text.Value.Length > MaxLenRSAEncrypt)
            throw new ArgumentException(string.Format("Text is {0}. It could not be larger than {1}", text.Value.Length, MaxLenRSAEncrypt));
        // Copies the text into a zero-filled buffer of at least 200 bytes: "abc" becomes 3 bytes
        // followed by 197 zeros. Math.Max keeps a longer encoding whole, so encryptRSABinary's
        // length check rejects it instead of it being cut short.
        byte[] txtData = Encoding.UTF8.GetBytes(text.Value);
        byte[] data = new byte[Math.Max(RSAEncrypBufferMaxSize, txtData.Length)];
        for (int i = 0; i < txtData.Length; i++)
            data[i] = txtData[i];
        return new SqlString(Convert.ToBase64String(encryptRSABinary(keyId, data)));
    }

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = Microsoft.SqlServer.Server.DataAccessKind.Read)]
    public static SqlString DecryptRSAText(SqlString keyId, SqlString encryptedDataBase64)
    {
        if (encryptedDataBase64.IsNull)
            return SqlString.Null;
        var data = Convert.FromBase64String(encryptedDataBase64.Value);
        var decrypted = decryptRSABinary(keyId, data);
        // TrimEnd removes the zero padding added by EncryptRSAText. Text that itself ended in NUL
        // characters loses them too.
        return new SqlString(Encoding.UTF8.GetString(decrypted).TrimEnd('\0'));
    }

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = Microsoft.SqlServer.Server.DataAccessKind.Read)]
    public static SqlBytes EncryptBinary(SqlString keyId, SqlBytes data)
    {
        if (data.IsNull)
            return SqlBytes.Null;
        return new SqlBytes(encryptBinary(keyId, data.Value));
    }

    #endregion

    #region Decrypt

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = Microsoft.SqlServer.Server.DataAccessKind.Read)]
    public static SqlString DecryptText(SqlString keyId, SqlString encryptedDataBase64)
    {
        if (encryptedDataBase64.IsNull)
            return SqlString.Null;
        // Invalid Base64 throws a FormatException before any HSM connection is made.
        var data = Convert.FromBase64String(encryptedDataBase64.Value);
        var decrypted = decryptBinary(keyId, data);
        // No trimming here, because EncryptText sends the UTF-8 bytes unpadded.
        return new SqlString(Encoding.UTF8.GetString(decrypted));
    }

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = Microsoft.SqlServer.Server.DataAccessKind.Read)]
    public static SqlBytes DecryptBinary(SqlString keyId, SqlBytes data)
    {
        if (data.IsNull)
            return SqlBytes.Null;
        return new SqlBytes(decryptBinary(keyId, data.Value));
    }

    #endregion


    /// <summary>
    /// Reads the HSM address from the machine environment on every call, rather than using the
    /// cached HsmAddress that the other helpers pass to Connect.
    /// </summary>
    private static byte[] decryptBinary(SqlString keyId, byte[] data)
    {
        if (keyId.IsNull)
            throw new ArgumentNullException("keyId");
        readConfig();
        var user = getUser();

        var address = Environment.GetEnvironmentVariable(HsmAddressConst, EnvironmentVariableTarget.Machine);
        if (address == null)
            throw new Exception(HsmAddressConst + " Machine environment variable not found");
        var dinamo = new DinamoClient();
        dinamo.Connect(address, user.HsmId, user.HsmPassword);
        try
        {
            return dinamo.DecryptDefault(keyId.Value, data);
        }
        finally
        {
            dinamo.Disconnect();
        }
    }


    private static byte[] decryptRSABinary(SqlString keyId, byte[] data)
    {
        if (keyId.IsNull)
            throw new ArgumentNullException("keyId");
        // Any ciphertext that is not exactly one 256-byte block is refused before connecting.
        if (data.Length != RSADecrypBufferSize)
            throw new ArgumentException(string.Format("Length of {0} is {1} bytes. It must be {2} bytes", nameof(data), data.Length, RSADecrypBufferSize));

        readConfig();
        var user = getUser();
        var dinamo = new DinamoClient();

        dinamo.Connect(HsmAddress, user.HsmId, user.HsmPassword);
        try
        {
            return dinamo.KEKDecode(keyId.Value, data);
        }
        finally
        {
            dinamo.Disconnect();
        }
    }

    private static byte[] encryptBinary(SqlString keyId, byte[] data)
    {
        if (keyId.IsNull)
            throw new ArgumentNullException("keyId");

        readConfig();
        var user = getUser();
        var dinamo = new DinamoClient();

        dinamo.Connect(HsmAddress, user.HsmId, user.HsmPassword);
        try
        {
            return dinamo.EncryptDefault(keyId.Value, data);
        }
        finally
        {
            dinamo.Disconnect();
        }
    }

    private static byte[] encryptRSABinary(SqlString keyId, byte[] data)
    {
        if (keyId.IsNull)
            throw new ArgumentNullException("keyId");
        // A buffer of exactly 200 bytes passes, so EncryptRSAText's padded output is always
        // accepted when its text encodes to 200 bytes or fewer.
        if (data.Length > RSAEncrypBufferMaxSize)
            throw new ArgumentException(string.Format("Length of {0} is {1}. It must be less than {2}", nameof(data), data.Length, RSAEncrypBufferMaxSize));


        readConfig();
        var dinamo = new DinamoClient();
        var user = getUser();

        dinamo.Connect(HsmAddress, user.HsmId, user.HsmPassword);
        try
        {
            return dinamo.KEKEncode(keyId.Value, data);
        }
        finally
        {
            dinamo.Disconnect();
        }
    }

    /// <summary>
    /// Prefixes a local timestamp and appends one line to HsmLogPath. Any failure, including a null
    /// path before readConfig has set it, is written to the console and swallowed, so logging never
    /// interrupts an HSM call.
    /// </summary>
    private static void log(string message)
    {
        try
        {
            message = string.Format("{0:yyyy/MM/dd HH:mm:ss}-{1}\n", DateTime.Now, message);
            File.AppendAllText(HsmLogPath, message);
        }
        catch (Exception exp)
        {
            Console.WriteLine(exp);
        }
    }

    /// <summary>
    /// Finds the HSM account for the caller. It asks SQL Server for the login of the current
    /// session over the in-process context connection. It then looks that login up in Users without
    /// regard to case, and the first match wins if a login appears twice. Each configured pair is
    /// logged by id only, never by password.
    /// </summary>
    private static User getUser()
    {
        string sqlUser;
        using (SqlConnection connection = new SqlConnection("context connection=true"))
        {
            connection.Open();
            SqlCommand selectCommand = new SqlCommand("SELECT SUSER_NAME()", connection);
            sqlUser = selectCommand.ExecuteScalar().ToString();
            log("sqlUser:" + sqlUser);
        }
        // An empty login and an unknown login both end the call with an AuthenticationException
        // before any HSM connection.
        if (string.IsNullOrWhiteSpace(sqlUser))
            throw new AuthenticationException("Login not defined!");
        log("---------Users-------------");
        foreach(var user in Users)
            log("HSMUser:" + user.HsmId + " sqlUser:" + user.SqlId);
        log("---------End-------------");
        var opsUser = Users.FirstOrDefault(u => string.Equals(u.SqlId, sqlUser, StringComparison.OrdinalIgnoreCase));
        if (opsUser == null)
        {
            throw new AuthenticationException("Login not found in HSM");
        }
        log("HSMUser:" + opsUser.HsmId + " sqlUser:" + sqlUser);
        return opsUser;
    }

    /// <summary>
    /// Synchronized on a static method locks on the type, so concurrent calls cannot load Users
    /// twice or see it half filled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private static void readConfig()
    {
        // Each value is cached after its first successful read, and a null or whitespace value
        // counts as missing and is read again.
        if (string.IsNullOrWhiteSpace(HsmAddress))
        {
            HsmAddress = Environment.GetEnvironmentVariable(HsmAddressConst, EnvironmentVariableTarget.Machine);
            if (HsmAddress == null)
                throw new Exception(HsmAddressConst + " Machine environment variable not found");
        }
        if (string.IsNullOrWhiteSpace(HsmLogPath))
        {
            HsmLogPath = Environment.GetEnvironmentVariable(HsmLogPathConst, EnvironmentVariableTarget.Machine);
            if (HsmLogPath == null)
                throw new Exception(HsmLogPathConst + " Machine environment variable not found");
        }

        // The file is read only while Users is empty, so changes to it take effect only after the
        // static state is reset or a load fails.
        if (!Users.Any())
        {
            var configFile = Environment.GetEnvironmentVariable(HsmConfigFileConst, EnvironmentVariableTarget.Machine);
            if (configFile == null)
                throw new Exception(HsmConfigFileConst + " Machine environment variable not found");
            try
            {
                log(string.Format("configFile:{0}", configFile));
                var lines = File.ReadAllLines(configFile);
                log(string.Format("configFile:{0} lines:{1}", configFile, lines.Length));
                foreach (var line in lines)
                {
                    // Expects lines of the form hsmId:sqlId:base64Password. "h1:login:<base64>"
                    // splits into 3 values and is kept, while "a:b" or any line with extra colons
                    // is skipped without a log entry.
                    if (!string.IsNullOrWhiteSpace(line) && line.Contains(':'))
                    {
                        var values = line.Split(':');
                        if (values.Length == 3)
                        {
                            var hsmId = values[0];
                            var sqlId = values[1];
                            var password = values[2];
                            Users.Add(new User
                            {
                                HsmId = hsmId,
                                SqlId = sqlId,
                                HsmPassword = AesOperation.DecryptString(masterPassword, hsmId, password)
                            });

                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Any parse or decrypt failure is logged with full detail. The caller only sees
                // the file name, and the list is emptied so that the next call reads the file again.
                Users.Clear();
                log(exp.ToString());
                throw new Exception("Error on " + configFile + " config file.");
            }
            
            
        }
        
    }

}
