/*
 * Encrypts an app password under a key derived from an app secret. The secret text passes through
 * Rfc2898DeriveBytes with the class's salt and 1024 iterations to give 32 key bytes. These key
 * bytes drive AES-CBC with PKCS7 padding over the UTF-8 password, and the ciphertext is returned
 * as Base64. The delegate wrapper checks both arguments, logs cancellation and wraps unexpected
 * exceptions in FunctionFatalError.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class EncryptAppPassword
    {
        /// <summary>
        /// These parameters are internal, so other code in the assembly can reuse them. Altering
        /// any one changes the derived key or the ciphertext, so results from before and after the
        /// change no longer agree.
        /// </summary>
        internal static readonly byte[] KeyHashSalt = new byte[32];

        internal static readonly byte[] EncryptionIv = new byte[16];

        /// <summary>
        /// Measured in bits; dividing by 8 in Execute yields the 32-byte key request.
        /// </summary>
        internal const int KeySize = 256;

        internal const int KeyHashIterations = 1024;

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public EncryptAppPassword(LogDelegate log,BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Argument validation happens before the try, so an invalid password or secret is reported
        /// directly rather than as FunctionFatalError.
        /// </summary>
        private AppEncryptedPassword DelegateExecute(AppPassword appPassword, AppSecret appSecret)
        {
            Arg.IsValid(appPassword, nameof(appPassword));
            Arg.IsValid(appSecret, nameof(appSecret));

            try
            {
                return Execute(appPassword, appSecret);
            }
            catch (OperationCanceledException)
            {
                LogInfo("EncryptAppPassword has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) // Any other function failures
            {
                LogError("EncryptAppPassword failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("EncryptAppPassword finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public EncryptAppPasswordDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Exposes the class to Autofac as EncryptAppPasswordDelegate, so callers never need the
        /// class type itself.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new EncryptAppPassword(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// PKCS7 pads the password to the next whole 16-byte block. For example, a 20-byte password
        /// becomes 32 cipher bytes and a 44-character Base64 string. An empty password still yields
        /// one full padding block of 16 bytes, which is 24 characters.
        /// </summary>
        private AppEncryptedPassword Execute(AppPassword appPassword, AppSecret appSecret)
        {
            byte[] rawText = Encoding.UTF8.GetBytes(appPassword.Value);
            
            using (var hashed = new Rfc2898DeriveBytes(appSecret.Value, KeyHashSalt, KeyHashIterations))
            {
                byte[] keyBytes = hashed.GetBytes(KeySize / 8);

                using (var symmetricKey = new RijndaelManaged())
                {
                    // Block size 128 with CBC is AES; the IV length of 16 bytes must equal this
                    // block size.
                    symmetricKey.BlockSize = 128;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;

                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, EncryptionIv))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(rawText, 0, rawText.Length);
                                // Emits the final padded block into memoryStream; without it,
                                // ToArray would return a truncated ciphertext.
                                cryptoStream.FlushFinalBlock();

                                byte[] result = memoryStream.ToArray();

                                memoryStream.Close();
                                cryptoStream.Close();

                                return new AppEncryptedPassword(Convert.ToBase64String(result));
                            }
                        }
                    }
                }
            }
        }

        #region Log helpers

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

        #endregion
    }
}
