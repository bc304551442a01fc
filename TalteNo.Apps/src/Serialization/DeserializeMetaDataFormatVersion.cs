/*
 * Extracts the metadata format version from a JSON document's top-level "version" member and
 * parses it with the injected parser. Execute returns null when the member is absent or empty, so
 * callers can treat such text as unversioned. It turns both JSON errors and rejected version
 * strings into MetaDataDeserializeFailure. DelegateExecute routes that failure to the caller's
 * optional handler, logs and rethrows cancellation, and logs and wraps other errors as
 * FunctionFatalError.
 */
#region using

using System;
using TalteNo.Apps.Serialization;
using TalteNo.Core.CSharp;
using Autofac;
using Newtonsoft.Json;
using TalteNo.Core;

#endregion

namespace TalteNo.Apps.Serialization
{
    public class DeserializeMetaDataFormatVersion
    {
        /// <summary>
        /// Only "version" is mapped and all other members are ignored, so the full metadata
        /// document can be passed in unchanged.
        /// </summary>
        class SerializationData
        {
            [JsonProperty("version")]
            public string Version;
        }

        private MetaDataFormatVersion? Execute(Text value)
        {
            SerializationData serializationData;

            try
            {
                serializationData = JsonConvert.DeserializeObject<SerializationData>((string) value);
            }
            catch (Exception e)
            {
                throw new MetaDataDeserializeFailure(value, inner: e);
            }

            // The literal null, an object with no "version" member, and "version": "" all return
            // null; {"name":"x"} gives null, while any non-empty version string goes on to the
            // parser.
            if (serializationData == null || String.IsNullOrEmpty(serializationData.Version))
            {
                return null;
            }

            // The handler throws instead of returning. If the parser reports a failure through it,
            // that failure surfaces as MetaDataDeserializeFailure carrying the whole document text
            // rather than only the version string.
            return ParseMetaDataFormatVersion(new Text(serializationData.Version),
                e => throw new MetaDataDeserializeFailure(value, inner: e));
        }

        public ParseMetaDataFormatVersionDelegate ParseMetaDataFormatVersion { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public DeserializeMetaDataFormatVersion(ParseMetaDataFormatVersionDelegate parseMetaDataFormatVersion, LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(parseMetaDataFormatVersion);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ParseMetaDataFormatVersion = parseMetaDataFormatVersion;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// A null handler return gives null, which looks the same as a document with no version;
        /// any other return is cast to MetaDataFormatVersion?.
        /// </summary>
        private MetaDataFormatVersion? DelegateExecute(Text value, HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure)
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
                    return null;
                }

                return (MetaDataFormatVersion?) handled;
            }
            catch (OperationCanceledException)
            {
                LogInfo("DeserializeMetaDataFormatVersion has been cancelled.");
                throw;
            }
            catch (global::TalteNo.Core.CSharp.FunctionFatalError)
            {
                // A parser failure already wrapped as FunctionFatalError is logged and rethrown
                // rather than wrapped again.
                LogError("DeserializeMetaDataFormatVersion failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("DeserializeMetaDataFormatVersion finished with fatal error.", e);

                throw new global::TalteNo.Core.CSharp.FunctionFatalError(e);
            }
        }

        public DeserializeMetaDataFormatVersionDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The parser delegate is resolved from the container, so it must be registered there
            // as well.
            builder.Register(context => new DeserializeMetaDataFormatVersion(
                context.Resolve<ParseMetaDataFormatVersionDelegate>(),
                context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
