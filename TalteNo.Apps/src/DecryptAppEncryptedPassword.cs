/*
 * Recovers a plain app password from its stored form. The base64 text is decoded, and a key is
 * derived from the app secret using the salt, iteration count and key size that EncryptAppPassword
 * exposes. The bytes then go through a CBC decryptor with EncryptAppPassword's IV and are read
 * back as UTF-8 text. Execute logs a mismatch between input and secret as a warning and returns
 * null. DelegateExecute validates the arguments and turns any other failure into
 * FunctionFatalError.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    /// <summary>
    /// Returns null when the password cannot be decrypted with the given secret.
    /// </summary>
    public delegate AppPassword? DecryptAppEncryptedPasswordDelegate(AppEncryptedPassword appEncryptedPassword, AppSecret appSecret);

    /// <summary>
    /// Reverses EncryptAppPassword: the same key derivation, cipher and IV.
    /// </summary>
    public class DecryptAppEncryptedPassword
    {
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Only logging is injected; the cryptographic parameters come from static members of
        /// EncryptAppPassword.
        /// </summary>
        public DecryptAppEncryptedPassword(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppPassword? Execute(AppEncryptedPassword appEncryptedPassword, AppSecret appSecret)
        {
            try
            {
                // Decoded before any key work, so a malformed value fails before the costly key
                // derivation runs.
                byte[] cipherText = Convert.FromBase64String(appEncryptedPassword.Value);

                // Rfc2898DeriveBytes is PBKDF2. The same secret, salt and iteration count yield
                // the same key bytes each time, which decryption depends on.
                using (var hashed = new Rfc2898DeriveBytes(appSecret.Value, EncryptAppPassword.KeyHashSalt, EncryptAppPassword.KeyHashIterations))
                {
                    // KeySize is given in bits and GetBytes counts bytes, hence the division by 8.
                    byte[] keyBytes = hashed.GetBytes(EncryptAppPassword.KeySize / 8);

                    using (var symmetricKey = new RijndaelManaged())
                    {
                        // A 128-bit block is the AES block size and requires a 16-byte IV. Mode
                        // and padding must match the encrypting side for the final block to unpad.
                        symmetricKey.BlockSize = 128;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;

                        // The chained usings dispose in reverse order. The padding is checked when
                        // ReadToEnd reaches the final block, so a mismatch surfaces from that
                        // read.
                        using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, EncryptAppPassword.EncryptionIv))
                        using (var memoryStream = new MemoryStream(cipherText))
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        using (var reader = new StreamReader(cryptoStream, Encoding.UTF8))
                        {
                            // The decrypted bytes are read as UTF-8, so the stored password must
                            // have been encoded the same way before encryption.
                            return new AppPassword(reader.ReadToEnd());
                        }
                    }
                }
            }
            // A wrong secret shows as bad padding, a damaged value as bad base64.
            catch (CryptographicException exception)
            {
                LogWarning("Cannot decrypt app password.", exception);
                // Null lets the caller treat a non-matching secret as an ordinary outcome. Only
                // these two exception types are handled this way; any other goes up to
                // DelegateExecute.
                return null;
            }
            catch (FormatException exception)
            {
                LogWarning("Cannot decrypt app password.", exception);
                return null;
            }
        }

        private AppPassword? DelegateExecute(AppEncryptedPassword appEncryptedPassword, AppSecret appSecret)
        {
            // Validated outside the try, so invalid arguments are not logged or wrapped.
            Arg.IsValid(appEncryptedPassword, nameof(appEncryptedPassword));
            Arg.IsValid(appSecret, nameof(appSecret));

            try
            {
                return Execute(appEncryptedPassword, appSecret);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown unchanged rather than wrapped below.
                LogInfo("DecryptAppEncryptedPassword has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Already wrapped by a nested function, so it is passed on without a second wrap.
                LogError("DecryptAppEncryptedPassword failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Unexpected failures, such as an exception from Rfc2898DeriveBytes, end here and
                // reach callers as FunctionFatalError.
                LogError("DecryptAppEncryptedPassword finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public DecryptAppEncryptedPasswordDelegate GetDelegate()
        {
            // Binds to this instance, so the logging dependencies live as long as the delegate.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registered by its delegate type; consumers resolve
            // DecryptAppEncryptedPasswordDelegate and get a fresh instance behind it per
            // resolution.
            builder.Register(context => new DecryptAppEncryptedPassword(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message in a LogMessage of one level and hands it to Log.
        /// </summary>
        private void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
