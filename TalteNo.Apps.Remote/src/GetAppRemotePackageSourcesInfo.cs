/*
 * Turns a package's resource URLs into source descriptions, one for each URL, by passing each
 * entry to the injected per-URL delegate with offset 0 and the whole package size. DelegateExecute
 * checks the size and header value, runs Execute, and converts failures the same way as the other
 * functions: cancellation and FunctionFatalError are logged and rethrown, and any other exception
 * is logged and wrapped in FunctionFatalError. Callers only ever see the delegate returned by
 * GetDelegate.
 */
using Autofac;
using TalteNo.Api.Models;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Network;
using System;
using System.Linq;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemotePackageSourcesInfo
    {
        /// <summary>
        /// Builds one source description per resource URL, each covering the whole package from
        /// offset 0 with the given size.
        /// </summary>
        private ImmutableArray<AppRemotePackageSourceInfo> Execute(ImmutableArray<ResourceUrl> resourceUrls, BytesCount size, Text? authHeaderValue)
        {
            return resourceUrls.Select(x =>
            {
                // A null Url fails this assertion inside the select. Whatever it throws is then
                // handled by the catch blocks in DelegateExecute.
                Assert.IsNotNull(x.Url);

                // A PartSize above 0 selects split mode, and any other value passes null for one
                // unsplit range. For example, PartSize 100 with size 250 gives three ranges of
                // 100, 100 and 50 bytes, while PartSize 0 gives one 250-byte range. Passing null
                // here also keeps a zero part size away from that delegate's division.
                return GetAppRemotePackageSourceInfo.Invoke(
                    new HttpAddress(new Uri(x.Url)), x.PartSize > 0 ? new BytesCount(x.PartSize) : null as BytesCount?, 
                    new BytesCount(0),
                    size,
                    authHeaderValue
                );
            }).AsImmutable();
        }
        
        /// <summary>
        /// Called once per resource URL. Failures inside it arrive as FunctionFatalError, which
        /// DelegateExecute logs and rethrows without wrapping them again.
        /// </summary>
        public GetAppRemotePackageSourceInfoDelegate GetAppRemotePackageSourceInfo {get;}
        public LogDelegate Log {get;}
        public BeginLogRegionDelegate BeginLogRegion {get;}
        public EndLogRegionDelegate EndLogRegion {get;}

        public GetAppRemotePackageSourcesInfo(GetAppRemotePackageSourceInfoDelegate getAppRemotePackageSourceInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemotePackageSourceInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            
            GetAppRemotePackageSourceInfo = getAppRemotePackageSourceInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// resourceUrls is not validated here, unlike size and the header value; each entry is
        /// checked only as the select reaches it.
        /// </summary>
        private ImmutableArray<AppRemotePackageSourceInfo> DelegateExecute(ImmutableArray<ResourceUrl> resourceUrls, BytesCount size, Text? authHeaderValue)
        {
            Arg.IsValid(size, nameof(size));
            Arg.IsValid(authHeaderValue, nameof(authHeaderValue));


            // Only the failure of the whole batch is reported, so one bad entry fails every URL in
            // the call.
            try
            {
                return Execute(resourceUrls, size, authHeaderValue);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppRemotePackageSourcesInfo has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppRemotePackageSourcesInfo failed due to other function failure.");
                
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppRemotePackageSourcesInfo finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemotePackageSourcesInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The per-URL delegate is resolved from the container, so GetAppRemotePackageSourceInfo
        /// must also be registered for this resolution to succeed.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new GetAppRemotePackageSourcesInfo(
                    context.Resolve<GetAppRemotePackageSourceInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }


        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage of one level and
        /// passes it to the injected Log delegate.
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
