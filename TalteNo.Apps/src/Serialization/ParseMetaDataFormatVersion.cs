/*
 * Parses a meta data format version from text into a MetaDataFormatVersion. GetDelegate hands out
 * DelegateExecute, which checks the argument, runs Execute and handles failures. A
 * MetaDataFormatVersionParseFailure goes to the caller's handler or is rethrown, and unexpected
 * errors are logged and wrapped in FunctionFatalError. Execute accepts the exact text 1.0, or
 * exactly three dot-separated integers that are each 0 or more.
 */
using System;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public class ParseMetaDataFormatVersion
    {
        private MetaDataFormatVersion Execute(Text value)
        {
            if (value == "1.0")
            {
                return new MetaDataFormatVersion(1, 0, 0);
            }

            char[] separators = {'.'};

            // Split keeps empty parts, so 2..1 gives three parts with an empty middle one, which
            // then fails int.TryParse.
            string[] components = value.Value.Split(separators);

            if (components.Length != 3)
            {
                throw new MetaDataFormatVersionParseFailure(value);
            }

            int major;
            // int.TryParse rejects non-numbers and values outside the int range, such as
            // 99999999999. Its default style allows surrounding spaces and a leading sign, so -1
            // passes here and is caught by validation.
            if (!int.TryParse(components[0], out major))
            {
                throw new MetaDataFormatVersionParseFailure(value);
            }

            int minor;
            if (!int.TryParse(components[1], out minor))
            {
                throw new MetaDataFormatVersionParseFailure(value);
            }

            int patch;
            if (!int.TryParse(components[2], out patch))
            {
                throw new MetaDataFormatVersionParseFailure(value);
            }

            // A negative part, as in 2.-1.0, makes the constructor throw ValidationFailed, which
            // is wrapped with the validation error as the inner exception.
            try
            {
                return new MetaDataFormatVersion(major, minor, patch);
            }
            catch (ValidationFailed exception)
            {
                throw new MetaDataFormatVersionParseFailure(value, exception);
            }
        }

        // Metadata.

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public ParseMetaDataFormatVersion(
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

        /// <summary>
        /// With a handler, a parse failure returns the handler's result: null becomes
        /// default(MetaDataFormatVersion), which is 0.0.0 with IsValid false, and any other result
        /// is unboxed to the struct. Without a handler the failure is rethrown.
        /// </summary>
        private MetaDataFormatVersion DelegateExecute(
            Text value,
            HandleExceptionAndReturnDelegate<MetaDataFormatVersionParseFailure>
                onMetaDataFormatVersionParseFailure = null)
        {
            Arg.IsValid(value, nameof(value));

            try
            {
                return Execute(value);
            }
            catch (MetaDataFormatVersionParseFailure exception)
            {
                if (onMetaDataFormatVersionParseFailure == null)
                {
                    throw;
                }
                object result = onMetaDataFormatVersionParseFailure(exception);
                if (result == null)
                {
                    return default(MetaDataFormatVersion);
                }
                return (MetaDataFormatVersion) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("ParseMetaDataFormatVersion has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("ParseMetaDataFormatVersion failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("ParseMetaDataFormatVersion finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public ParseMetaDataFormatVersionDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for ParseMetaDataFormatVersionDelegate that builds an instance from
        /// the container's log delegates and returns its bound delegate.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new ParseMetaDataFormatVersion(
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
