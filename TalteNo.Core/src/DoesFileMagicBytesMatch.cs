/*
 * Reads a file's bytes at a given offset and compares them with the expected magic bytes.
 * GetDelegate hands out DelegateExecute, which validates both arguments and then calls Execute. If
 * Execute throws UnauthorizedAccess or NotExistingFile, the matching handler's result is used when
 * a handler is given; otherwise the exception is rethrown. Cancellation and FunctionFatalError are
 * logged and rethrown, and any other exception is logged and wrapped in FunctionFatalError.
 * RegisterInContainer registers the delegate built from the container's log delegates.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Tells whether a file holds the given magic bytes at their offset; a file too short to hold them does not match.
    /// </summary>
    public class DoesFileMagicBytesMatch
    {
        private bool Execute(Path path, MagicBytes magicBytes)
        {
            try
            {
                // Turns a missing file into NotExistingFile, which DelegateExecute can pass to
                // onNotExistingFile instead of failing.
                if (!System.IO.File.Exists(path))
                {
                    throw new NotExistingFile(path);
                }

                // FileShare.ReadWrite lets the open succeed alongside other handles that read or
                // write the file and share it.
                using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    // Example: offset 4 and 2 expected bytes need a file of at least 6 bytes, so a
                    // 5-byte file returns false without any read.
                    if (stream.Length < magicBytes.Offset + magicBytes.Bytes.Length)
                    {
                        return false;
                    }

                    stream.Position = magicBytes.Offset;
                    byte[] read = new byte[magicBytes.Bytes.Length];
                    int count = 0;
                    // Read may return fewer bytes than asked, so the loop continues until the
                    // buffer is full. A 0 return means the file ended early, for instance because
                    // it shrank after the length check, and that counts as no match.
                    while (count < read.Length)
                    {
                        int n = stream.Read(read, count, read.Length - count);
                        if (n == 0)
                        {
                            return false;
                        }

                        count += n;
                    }

                    // The bytes read are wrapped in an ImmutableArray and compared with the
                    // expected ones.
                    return new ImmutableArray<byte>(read) == magicBytes.Bytes;
                }
            }
            catch (System.UnauthorizedAccessException e)
            {
                // Only the framework's UnauthorizedAccessException is mapped here; other IO errors
                // reach the general catch in DelegateExecute.
                throw new UnauthorizedAccess(e);
            }
        }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Asserts that all three delegates are non-null before storing them.
        /// </summary>
        public DoesFileMagicBytesMatch(
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private bool DelegateExecute(
            Path path,
            MagicBytes magicBytes,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile)
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(magicBytes, nameof(magicBytes));

            try
            {
                return Execute(path, magicBytes);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                // A null handler result counts as no match; a non-null result is cast to bool, so
                // any other type makes the cast fail.
                object result = onUnauthorizedAccess(e);
                return result != null && (bool) result;
            }
            catch (NotExistingFile e)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                // Same rule as for onUnauthorizedAccess: null means false, otherwise the result
                // must be a bool.
                object result = onNotExistingFile(e);
                return result != null && (bool) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("DoesFileMagicBytesMatch has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Already raised by another function, so it is rethrown as is rather than wrapped
                // a second time.
                LogError("DoesFileMagicBytesMatch failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged together with its details, then wrapped so callers
                // face a single fatal error type.
                LogError("DoesFileMagicBytesMatch finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns class method wrapped in <see cref="DoesFileMagicBytesMatchDelegate"/> delegate.
        /// </summary>
        /// <returns><see cref="DoesFileMagicBytesMatchDelegate"/> delegate wrapping this class method.</returns>
        public DoesFileMagicBytesMatchDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolve of DoesFileMagicBytesMatchDelegate builds a new instance from the
            // container's three log delegates.
            builder.Register(context =>
                new DoesFileMagicBytesMatch(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage of its level and
        /// passes it to Log.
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
