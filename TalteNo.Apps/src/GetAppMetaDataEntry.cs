/*
 * Looks up one entry of an app's metadata by its path: Execute reads the whole metadata through
 * ReadAppMetaData and picks the entry whose path text equals the requested one. DelegateExecute is
 * handed out by GetDelegate and registered with Autofac in RegisterInContainer. It lets the
 * caller's callback turn an UnauthorizedAccess into a return value, logs and rethrows cancellation
 * and FunctionFatalError, and logs any other exception and wraps it in FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppMetaDataEntry
    {
        public ReadAppMetaDataDelegate ReadAppMetaData { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppMetaDataEntry(ReadAppMetaDataDelegate readAppMetaData, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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

        private AppMetaDataEntry? DelegateExecute(App app, AppPath path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
		{
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(app, path);
            }
            catch (UnauthorizedAccess exception)
            {
                // With no callback the access error propagates unchanged and is neither logged nor
                // wrapped, because an exception leaving a catch block skips the other catch
                // clauses of the same try.
                if(onUnauthorizedAccess == null) throw;
                
                // Whatever the callback returns or throws also bypasses the later catch clauses. A
                // non-null result of another type makes the cast below throw InvalidCastException
                // straight to the caller.
                var result = onUnauthorizedAccess(exception);

                if(result == null) return null;

                return (AppMetaDataEntry?) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppMetaDataEntry has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppMetaDataEntry failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppMetaDataEntry finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }
        
        public GetAppMetaDataEntryDelegate GetDelegate()
		{
            return DelegateExecute;
		}

	    public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetAppMetaDataEntryDelegate>(context =>
            {
                var function = new GetAppMetaDataEntry(
                    context.Resolve<ReadAppMetaDataDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
            });
        }

        private AppMetaDataEntry? Execute(App app, AppPath path)
        {
            // Metadata is read again on every call, with no caching here. Both sides are cast to
            // string and compared with string ==, which is ordinal and case-sensitive, so an entry
            // at "a/B" does not match a request for "a/b".
            return ReadAppMetaData(app)
                .Entries
                .FirstOrNull(x => (string) x.Path == (string) path);
        }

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
