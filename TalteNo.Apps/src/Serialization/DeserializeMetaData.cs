/*
 * Reads application metadata text by first detecting its format version and then handing the whole
 * text to the reader for that version. Execute asks the injected version reader for the version.
 * No version selects the unversioned reader, major 1 and major 2 select their own readers, and any
 * other major version raises UnsupportedMetaDataFormatVersion. The nested readers are called with
 * null handlers, so their MetaDataDeserializeFailure reaches DelegateExecute here, which passes it
 * and the unsupported-version case to the caller's optional handlers. Cancellation is logged and
 * rethrown, and other errors are logged and wrapped as FunctionFatalError.
 */
#region using

using System;
using TalteNo.Apps.Serialization;
using TalteNo.Core.CSharp;
using Autofac;
using TalteNo.Core;

#endregion

namespace TalteNo.Apps.Serialization
{
    public class DeserializeMetaData
    {
        private AppMetaData Execute(Text value)
        {
            // A null handler makes a malformed document throw MetaDataDeserializeFailure out of
            // this call instead of being turned into a value. A null result means the text carried
            // no version.
            var versionString = DeserializeMetaDataFormatVersion(value, null);

            if (versionString == null)
            {
                return DeserializeMetaDataFromUnversionedFormat(value, null);
            }

            // Only Major is compared, so any version whose Major is 1 goes to the 1.x.x reader
            // whatever its other parts, and that reader must cope with them.
            if (versionString.Value.Major == 1)
            {
                return DeserializeMetaDataFrom1_x_x(value, null);
            }

            if (versionString.Value.Major == 2)
            {
                return DeserializeMetaDataFrom2_x_x(value, null);
            }

            // A version with Major 3, for example, ends here; the exception carries the detected
            // version so a handler can report it.
            throw new UnsupportedMetaDataFormatVersion(versionString.Value, null);
        }

        public DeserializeMetaDataFromUnversionedFormatDelegate DeserializeMetaDataFromUnversionedFormat { get; }
        public DeserializeMetaDataFrom1_x_xDelegate DeserializeMetaDataFrom1_x_x { get; }
        public DeserializeMetaDataFrom2_x_xDelegate DeserializeMetaDataFrom2_x_x { get; }
        public DeserializeMetaDataFormatVersionDelegate DeserializeMetaDataFormatVersion { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public DeserializeMetaData(DeserializeMetaDataFromUnversionedFormatDelegate deserializeMetaDataFromUnversionedFormat,
            DeserializeMetaDataFrom1_x_xDelegate deserializeMetaDataFrom1_x_x,
            DeserializeMetaDataFrom2_x_xDelegate deserializeMetaDataFrom2_x_x,
            DeserializeMetaDataFormatVersionDelegate deserializeMetaDataFormatVersion, LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // The version reader and the three format readers checked here are the steps Execute
            // chains, and the logging delegate is used by the Log helpers below.
            Assert.IsNotNull(deserializeMetaDataFromUnversionedFormat);
            Assert.IsNotNull(deserializeMetaDataFrom1_x_x);
            Assert.IsNotNull(deserializeMetaDataFrom2_x_x);
            Assert.IsNotNull(deserializeMetaDataFormatVersion);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeserializeMetaDataFromUnversionedFormat = deserializeMetaDataFromUnversionedFormat;
            DeserializeMetaDataFrom1_x_x = deserializeMetaDataFrom1_x_x;
            DeserializeMetaDataFrom2_x_x = deserializeMetaDataFrom2_x_x;
            DeserializeMetaDataFormatVersion = deserializeMetaDataFormatVersion;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Both handlers are optional. A null handler rethrows the matching exception, a null
        /// return yields default(AppMetaData), and any other return is cast to AppMetaData. The two
        /// specific catches must stay before the catch-all, or these expected failures would be
        /// logged and wrapped as fatal.
        /// </summary>
        private AppMetaData DelegateExecute(Text value,  HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure,  HandleExceptionAndReturnDelegate<UnsupportedMetaDataFormatVersion> onUnsupportedMetaDataFormatVersion)
        {
            Arg.IsValid(value, nameof(value));

            try
            {
                return Execute(value);
            }
            catch (MetaDataDeserializeFailure e)
            {
                if (onMetaDataDeserializeFailure == null)
                {
                    throw;
                }

                var handled = onMetaDataDeserializeFailure(e);

                if (handled == null)
                {
                    return default(AppMetaData);
                }

                return (AppMetaData) handled;
            }
            catch (UnsupportedMetaDataFormatVersion e)
            {
                if (onUnsupportedMetaDataFormatVersion == null)
                {
                    throw;
                }

                var handled = onUnsupportedMetaDataFormatVersion(e);

                if (handled == null)
                {
                    return default(AppMetaData);
                }

                return (AppMetaData) handled;
            }
            catch (OperationCanceledException)
            {
                LogInfo("DeserializeMetaData has been cancelled.");
                throw;
            }
            catch (global::TalteNo.Core.CSharp.FunctionFatalError)
            {
                // A nested reader that failed fatally has already wrapped its error in
                // FunctionFatalError, so it is logged here and passed on without another wrapper.
                LogError("DeserializeMetaData failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("DeserializeMetaData finished with fatal error.", e);

                throw new global::TalteNo.Core.CSharp.FunctionFatalError(e);
            }
        }

        public DeserializeMetaDataDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The four readers are resolved from the container, so each needs its own
            // registration, such as DeserializeMetaDataFormatVersion.RegisterInContainer, before
            // this delegate can be built.
            builder.Register(context => new DeserializeMetaData(context.Resolve<DeserializeMetaDataFromUnversionedFormatDelegate>(),
                context.Resolve<DeserializeMetaDataFrom1_x_xDelegate>(),
                context.Resolve<DeserializeMetaDataFrom2_x_xDelegate>(),
                context.Resolve<DeserializeMetaDataFormatVersionDelegate>(), context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }




        void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message,LogMessageType.Trace, exception));
        }

        void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message,LogMessageType.Info, exception));
        }

        void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message,LogMessageType.Warning, exception));
        }

        void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message,LogMessageType.Error, exception));
        }
    }
}
