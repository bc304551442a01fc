/*
 * Lists info for each entry recorded in an app's metadata, leaving out those for which
 * GetAppEntryInfo returns null. Enumerate walks the Entries of ReadAppMetaData's result and asks
 * GetAppEntryInfo about each path, and Execute collects the results into an ImmutableArray. As in
 * the sibling functions, the only public way in is the delegate from GetDelegate. Its
 * DelegateExecute wrapper logs, rethrows or wraps failures, and lets an optional handler supply a
 * result for UnauthorizedAccess.
 */
using System;
using System.Collections.Generic;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppEntriesInfo
    {
        /// <summary>
        /// Enumerate is an iterator, so its body, including the ReadAppMetaData call, runs only as
        /// the sequence is read. It has to be read before Execute returns for those exceptions to
        /// reach the catch blocks in DelegateExecute.
        /// </summary>
        private ImmutableArray<AppEntryInfo> Execute(App app)
        {
            return Enumerate(app)
                .AsImmutable();
        }

        private IEnumerable<AppEntryInfo> Enumerate(App app)
        {
            ImmutableArray<AppMetaDataEntry> metaDataEntries = ReadAppMetaData(app).Entries;

            foreach (AppMetaDataEntry entry in metaDataEntries)
            {
                // Entries whose info is null are skipped, and the order follows the metadata.
                // Three metadata entries, one of which gives null info, yield a two-element
                // result.
                AppEntryInfo? info = GetAppEntryInfo(app, entry.Path);

                if (info != null)
                {
                    yield return info.Value;
                }
            }
        }

        public GetAppEntryInfoDelegate GetAppEntryInfo { get; }

        public ReadAppMetaDataDelegate ReadAppMetaData { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppEntriesInfo(
            GetAppEntryInfoDelegate getAppEntryInfo,
            ReadAppMetaDataDelegate readAppMetaData,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(readAppMetaData);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEntryInfo = getAppEntryInfo;
            ReadAppMetaData = readAppMetaData;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private ImmutableArray<AppEntryInfo> DelegateExecute(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                // A null from the handler maps to the array type's default value. Any other result
                // must hold exactly this array type for the cast below to succeed.
                object returnValue = onUnauthorizedAccess(exception);
                if (returnValue == null)
                {
                    return default(ImmutableArray<AppEntryInfo>);
                }

                return (ImmutableArray<AppEntryInfo>) returnValue;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppEntriesInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppEntriesInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppEntriesInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Hands out DelegateExecute as a delegate bound to this instance, so holding it keeps the
        /// injected delegates alive.
        /// </summary>
        public GetAppEntriesInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var function = new GetAppEntriesInfo(
                    context.Resolve<GetAppEntryInfoDelegate>(),
                    context.Resolve<ReadAppMetaDataDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
            });
        }

        /// <summary>
        /// Each helper builds a LogMessage with its own level and an optional exception, null by
        /// default, and passes it to the injected Log delegate.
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
