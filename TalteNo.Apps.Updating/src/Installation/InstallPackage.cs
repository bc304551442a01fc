/*
 * Installs a package one file at a time. Execute pulls files from the package until it returns
 * null, hands each to the injected InstallPackageFile delegate and disposes it afterwards.
 * GetDelegate exposes the work as an InstallPackageDelegate, which RegisterInContainer registers
 * with Autofac. DelegateExecute adds argument checks, optional handlers for four expected
 * failures, logging, and wrapping of unexpected exceptions in FunctionFatalError.
 */
using Autofac;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;
using System.Threading;

namespace TalteNo.Apps.Updating.Installation
{
    public class InstallPackage
    {
        public InstallPackageFileDelegate InstallPackageFile { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public InstallPackage(InstallPackageFileDelegate installPackageFile, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(installPackageFile);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            InstallPackageFile = installPackageFile;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns null on every path that doesn't throw, including when an optional handler took
        /// the exception, so the return value doesn't tell the caller whether a handler ran.
        /// </summary>
        private object DelegateExecute(App app, InstallState installState, IPackage package, ReportProgressDelegate<InstallPackageProgress> reportProgress, CancellationToken cancellationToken, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace, HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // These checks run before the try, so anything they throw is neither logged nor
            // wrapped. The token and the handlers are not checked, and a null handler means
            // rethrow.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsNotNull(installState, nameof(installState));
            Arg.IsNotNull(package, nameof(package));
            Arg.IsNotNull(reportProgress, nameof(reportProgress));

            try
            {
                Execute(app, installState, package, reportProgress, cancellationToken);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler, throw; rethrows the original exception with its stack trace.
                // With a handler, the call ends normally. An exception thrown by the handler
                // leaves the try statement directly, because sibling catch clauses don't catch it.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                onUnauthorizedAccess(e);
                return null;
            }
            catch (OutOfFreeDiskSpace e)
            {
                if (onOutOfFreeDiskSpace == null)
                {
                    throw;
                }
                onOutOfFreeDiskSpace(e);
                return null;
            }
            catch (InvalidAppAuthKey e)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }
                onInvalidAppAuthKey(e);
                return null;
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }
                onExpiredAppAuthKey(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("InstallPackage has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Failures that nested functions already raised as FunctionFatalError are rethrown
                // unchanged, so they aren't wrapped twice. This clause must stay before the
                // general catch.
                LogError("InstallPackage failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and wrapped, so callers see a
                // single fatal type for unexpected failures.
                LogError("InstallPackage finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public InstallPackageDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Under Autofac's default lifetime, each resolve builds a new InstallPackage from
            // delegates resolved in the same container.
            builder.Register((c) =>
            {
                InstallPackage function = new InstallPackage(
                    c.Resolve<InstallPackageFileDelegate>(),
                    c.Resolve<LogDelegate>(),
                    c.Resolve<BeginLogRegionDelegate>(),
                    c.Resolve<EndLogRegionDelegate>()
                );
                return function.GetDelegate();
            });
        }


        /// <summary>
        /// Each Log helper wraps the message and optional exception in a LogMessage of its level
        /// and sends it to the injected Log delegate.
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

        private void Execute(App app, InstallState installState, IPackage package, ReportProgressDelegate<InstallPackageProgress> reportProgress, CancellationToken cancellationToken)
        {
            bool hasNextFile;
            do
            {
                // Cancellation is checked before each file is fetched. The token is also passed to
                // GetNextFile and InstallPackageFile.
                cancellationToken.ThrowIfCancellationRequested();
                
                IPackageFileDisposable file = package.GetNextFile(cancellationToken);
                // A null file ends the loop. An empty package makes no install calls and reports
                // no progress.
                if (file == null) 
                {
                    hasNextFile = false; 
                }
                else
                {
                    using (file)
                    {
                        // Progress is measured from this file's start. For example, a start of
                        // 4096 and a later package reading of 6144 report 2048, and a reading
                        // below the start is clamped to 0.
                        BytesCount startProcessedBytes = package.GetProcessedBytes();
                        InstallPackageFile(app, installState, file, _ =>
                        {
                            BytesCount packageProcessedBytes = package.GetProcessedBytes();
                            reportProgress(new InstallPackageProgress(new BytesCount(Math.Max(0, packageProcessedBytes.Value - startProcessedBytes.Value))));
                        }, cancellationToken);
                    }
                    hasNextFile = true;
                }
            }
            while (hasNextFile);
        }
    }
}
