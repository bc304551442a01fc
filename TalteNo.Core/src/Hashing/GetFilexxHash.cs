/*
 * Computes a seeded 32-bit xxHash of a file's contents and lets the caller decide what happens
 * when the file is missing or access is denied. Execute streams the file and translates those
 * file-system failures into NotExistingFile and UnauthorizedAccess. DelegateExecute passes each of
 * those to its matching handler when one is supplied and rethrows it otherwise. Every other
 * failure follows the same cancellation, nested-failure and fatal-wrapping scheme as the buffer
 * hasher, and registration exposes only the delegate from GetDelegate.
 */
using System;
using Standart.Hash.xxHash;
using System.IO;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO.Hashing
{
    public class GetFilexxHash
    {
        private Hash Execute(Path path, xxHashSeed seed)
        {
            try
            {
                // The stream is read in 4096-byte chunks and is disposed when hashing ends,
                // whether it returns or throws.
                using (FileStream stream = File.OpenRead(path))
                {
                    return new Hash(BitConverter.GetBytes(xxHash32.ComputeHash(stream, 4096, (uint)seed.Value)).AsImmutable());
                }
            }
            catch (DirectoryNotFoundException e)
            {
                throw new NotExistingFile(path, e);
            }
            catch (FileNotFoundException e)
            {
                throw new NotExistingFile(path, e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccess(e);
            }
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFilexxHash(LogDelegate log,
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

        private Hash DelegateExecute(Path path, xxHashSeed seed, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile)
        {
            Arg.IsValid(path, "path");
            Arg.IsValid(seed, "seed");

            Hash result;

            try
            {
                result = Execute(path, seed);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                // An exception thrown by the handler is raised inside this catch block, so the
                // later catch clauses do not see it and it propagates unwrapped. A null result
                // means no replacement value and yields default(Hash), whose IsValid is false; any
                // other result must be a Hash for the cast to succeed.
                var delegateResult = onUnauthorizedAccess.Invoke(e);
                if (delegateResult == null)
                {
                    return default(Hash);
                }
                result = (Hash)delegateResult;
            }
            catch (NotExistingFile e)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                // Same contract as the unauthorized-access handler: a null result gives an invalid
                // default Hash, and otherwise the returned object becomes the result.
                var delegateResult = onNotExistingFile.Invoke(e);
                if (delegateResult == null)
                {
                    return default(Hash);
                }
                result = (Hash)delegateResult;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetFilexxHash has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetFilexxHash failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("GetFilexxHash finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }

            return result;
        }

        public GetFilexxHashDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new GetFilexxHash(context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage of its own severity
        /// and hands it to the injected Log delegate.
        /// </summary>
        private void LogTrace(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
