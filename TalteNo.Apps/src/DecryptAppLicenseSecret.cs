/*
 * Recovers an app's license secret from its stored encrypted form using the license key. The
 * base64 text is decoded into cipher bytes. The license key is stretched into an AES-sized key
 * with the salt, iteration count and size that EncryptAppLicenseSecret publishes. The bytes are
 * then decrypted in CBC mode with that class's IV. Mismatched or malformed input is logged and
 * gives null inside Execute, while DelegateExecute checks the arguments and turns every other
 * failure into FunctionFatalError.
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
    /// Returns null when the license secret cannot be decrypted with the given key.
    /// </summary>
    public delegate AppLicenseSecret? DecryptAppLicenseSecretDelegate(AppEncryptedLicenseSecret encryptedLicenseSecret, AppLicenseKey licenseKey);

    /// <summary>
    /// Reverses EncryptAppLicenseSecret: the same key derivation, cipher and IV.
    /// </summary>
    public class DecryptAppLicenseSecret
    {
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public DecryptAppLicenseSecret(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns a non-null secret only when decoding, key derivation and unpadding all succeed.
        /// </summary>
        private AppLicenseSecret? Execute(AppEncryptedLicenseSecret encryptedLicenseSecret, AppLicenseKey licenseKey)
        {
            try
            {
                // Decoding comes first, so a damaged stored value is rejected before any key is
                // derived.
                byte[] cipherText = Convert.FromBase64String(encryptedLicenseSecret.Value);

                // PBKDF2 over the license key: equal key, salt and iteration count give equal key
                // bytes, which is what lets this reverse the encrypting side.
                using (var hashed = new Rfc2898DeriveBytes(licenseKey.Value, EncryptAppLicenseSecret.KeyHashSalt, EncryptAppLicenseSecret.KeyHashIterations))
                {
                    // The size constant is in bits; GetBytes expects a byte count, hence the
                    // division by 8.
                    byte[] keyBytes = hashed.GetBytes(EncryptAppLicenseSecret.KeySize / 8);

                    using (var symmetricKey = new RijndaelManaged())
                    {
                        // The 128-bit block matches AES and fixes the IV length at 16 bytes. CBC
                        // and PKCS7 must be the same settings the secret was encrypted with.
                        symmetricKey.BlockSize = 128;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;

                        // Decryption happens lazily as the reader pulls bytes through the
                        // CryptoStream. Padding errors therefore appear during ReadToEnd, inside
                        // the try.
                        using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, EncryptAppLicenseSecret.EncryptionIv))
                        using (var memoryStream = new MemoryStream(cipherText))
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        using (var reader = new StreamReader(cryptoStream, Encoding.UTF8))
                        {
                            // The whole plaintext is taken as one UTF-8 string, so the secret must
                            // have been UTF-8 encoded before encryption.
                            return new AppLicenseSecret(reader.ReadToEnd());
                        }
                    }
                }
            }
            // A wrong key shows as bad padding, a damaged value as bad base64.
            catch (CryptographicException exception)
            {
                LogWarning("Cannot decrypt app license secret.", exception);
                // A null result tells the caller that key and secret do not match without raising
                // an error.
                return null;
            }
            catch (FormatException exception)
            {
                LogWarning("Cannot decrypt app license secret.", exception);
                return null;
            }
        }

        /// <summary>
        /// Unlike the two caught types in Execute, failures reaching this method are not turned
        /// into null.
        /// </summary>
        private AppLicenseSecret? DelegateExecute(AppEncryptedLicenseSecret encryptedLicenseSecret, AppLicenseKey licenseKey)
        {
            // Argument checks sit outside the try, so their exceptions pass through unlogged and
            // unwrapped.
            Arg.IsValid(encryptedLicenseSecret, nameof(encryptedLicenseSecret));
            Arg.IsValid(licenseKey, nameof(licenseKey));

            try
            {
                // Cancellation and an already wrapped FunctionFatalError are logged and rethrown
                // as they are; anything else is logged and wrapped below.
                return Execute(encryptedLicenseSecret, licenseKey);
            }
            catch (OperationCanceledException)
            {
                LogInfo("DecryptAppLicenseSecret has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DecryptAppLicenseSecret failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DecryptAppLicenseSecret finished with fatal error.", exception);
                // Unexpected failures reach callers only as FunctionFatalError, carrying the
                // original as the inner exception.
                throw new FunctionFatalError(exception);
            }
        }

        public DecryptAppLicenseSecretDelegate GetDelegate()
        {
            // The returned delegate holds this instance and its logging dependencies.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The container exposes only DecryptAppLicenseSecretDelegate, built from a new
            // instance on each resolution.
            builder.Register(context => new DecryptAppLicenseSecret(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// The helpers set the log level on a LogMessage and pass it to Log; the exception may be
        /// null.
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
