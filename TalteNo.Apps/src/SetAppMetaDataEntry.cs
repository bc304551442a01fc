/*
 * Records that an app path belongs to a given version by rebuilding the app's metadata. It reads
 * the current metadata, filters out any entry for the same path, and appends a new entry with the
 * version id. The result, with the same Info, becomes the app's MetaDataCache. DelegateExecute
 * validates the arguments and handles errors the same way as the app's other functions.
 */
using System;
using System.Linq;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Records which version the app path belongs to.
    /// </summary>
    public delegate object SetAppMetaDataEntryDelegate(App app, AppPath path, AppVersionId versionId, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);

    /// <summary>
    /// Puts one path's entry into the app's metadata, replacing an entry of the same path; like
    /// DeleteAppMetaDataEntry it updates only the in-memory cache on the app.
    /// </summary>
    public class SetAppMetaDataEntry
    {
        public ReadAppMetaDataDelegate ReadAppMetaData { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Only a metadata reader and logging are injected; the result is written straight onto the
        /// app.
        /// </summary>
        public SetAppMetaDataEntry(
            ReadAppMetaDataDelegate readAppMetaData,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(readAppMetaData);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ReadAppMetaData = readAppMetaData;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// For example, entries [a→v1, b→v2] with path a and v3 become [b→v2, a→v3]: the replaced
        /// entry moves to the end.
        /// </summary>
        private void Execute(App app, AppPath path, AppVersionId versionId)
        {
            // The new cache is built from what this returns, so its Info part carries over
            // unchanged.
            AppMetaData metaData = ReadAppMetaData(app);

            // The old entry of the path, if any, is dropped, so each path has one entry.
            var entries = metaData.Entries
                .Where(x => (string) x.Path != (string) path)
                .Concat(new[] { new AppMetaDataEntry(path, versionId) });

            // Paths are compared through their string conversions with ordinal equality, so
            // "Docs/a" and "docs/a" count as two paths and both entries remain. The new entry
            // always goes last.
            app.MetaDataCache = new AppMetaData(metaData.Info, entries.AsImmutable());
        }

        /// <summary>
        /// Returns null on every path that does not throw.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppPath path,
            AppVersionId versionId,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // Checked outside the try, so argument errors are neither logged nor wrapped.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(versionId, nameof(versionId));

            try
            {
                Execute(app, path, versionId);
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                // A null handler rethrows the access error; an exception from the handler itself
                // leaves this method unchanged.
                if (onUnauthorizedAccess == null) { throw; }
                onUnauthorizedAccess(exception);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation and an already wrapped FunctionFatalError are logged and rethrown
                // as they are.
                LogInfo("SetAppMetaDataEntry has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("SetAppMetaDataEntry failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("SetAppMetaDataEntry finished with fatal error.", exception);
                // Other failures, such as one from ReadAppMetaData, reach callers as
                // FunctionFatalError.
                throw new FunctionFatalError(exception);
            }
        }

        public SetAppMetaDataEntryDelegate GetDelegate()
        {
            // Binds to this instance, keeping its dependencies alive with the delegate.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Consumers resolve SetAppMetaDataEntryDelegate; a new instance backs each resolution.
            builder.Register(context => new SetAppMetaDataEntry(
                    context.Resolve<ReadAppMetaDataDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// The helpers set one log level each on the LogMessage passed to Log.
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
