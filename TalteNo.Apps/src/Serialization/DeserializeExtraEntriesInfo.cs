/*
 * Turns a JSON array of objects, each with a "path" member, into an immutable array of
 * AppExtraEntryInfo, one entry per element and in the same order. Callers reach it through the
 * delegate from GetDelegate. That delegate validates the input and runs Execute. A deserialize
 * failure goes to an optional handler or is rethrown, cancellation is logged and rethrown, and any
 * other error is logged and wrapped as FunctionFatalError. RegisterInContainer builds that
 * delegate in Autofac from the logging delegates.
 */
#region using

using System;
using System.Linq;
using Autofac;
using Newtonsoft.Json.Serialization;
using TalteNo.Core.CSharp;
using Path = TalteNo.Core.IO.Path;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;
using JsonSerializerSettings = Newtonsoft.Json.JsonSerializerSettings;
using Text = TalteNo.Core.Text;

#endregion

namespace TalteNo.Apps.Serialization
{
    public class DeserializeExtraEntriesInfo
    {
        /// <summary>
        /// Any exception from Json.NET is wrapped in MetaDataDeserializeFailure carrying the raw
        /// text, so DelegateExecute routes it to the caller's handler instead of treating it as
        /// fatal.
        /// </summary>
        private ImmutableArray<AppExtraEntryInfo> Execute(Text value)
        {
            AppExtraEntryInfoSerializationData[] result;

#pragma warning disable 0168
            try
            {
                // The enum converter reads enum values by snake_case name and, because its second
                // argument is true, also accepts integer values.
                var settings = new JsonSerializerSettings
                {
                    Converters =
                    {
                        new Newtonsoft.Json.Converters.StringEnumConverter(new SnakeCaseNamingStrategy(), true)
                    },
                };

                result = JsonConvert.DeserializeObject<AppExtraEntryInfoSerializationData[]>((string) value, settings);  
            }
            catch (Exception e)
            {
                throw new MetaDataDeserializeFailure(value, inner: e);
            }
#pragma warning restore 0168

            // The JSON literal null deserializes to a null array and is reported as a failure,
            // while an empty array "[]" passes and yields an empty result.
            if (result == null)
            {
                throw new MetaDataDeserializeFailure(value, inner: null);
            }

            // Each element's Path string becomes a Path in the same position, so
            // [{"path":"a"},{"path":"b"}] gives two entries, a then b.
            return result.Select(x => new AppExtraEntryInfo(new Path(x.Path))).AsImmutable();
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public DeserializeExtraEntriesInfo(LogDelegate log, BeginLogRegionDelegate beginLogRegion,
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
        /// With no handler the failure propagates unchanged. A null handler return gives the
        /// default ImmutableArray value, and any other return is cast to ImmutableArray, so it must
        /// be of that type.
        /// </summary>
        private ImmutableArray<AppExtraEntryInfo> DelegateExecute(Text value, HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure)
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
                    return default(ImmutableArray<AppExtraEntryInfo>);
                }

                return (ImmutableArray<AppExtraEntryInfo>) handled;
            }
            catch (OperationCanceledException)
            {
                LogInfo("DeserializeExtraEntriesInfo has been cancelled.");
                throw;
            }
            catch (global::TalteNo.Core.CSharp.FunctionFatalError)
            {
                // A FunctionFatalError from a nested call is rethrown as is, so the catch-all
                // below does not wrap it a second time.
                LogError("DeserializeExtraEntriesInfo failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("DeserializeExtraEntriesInfo finished with fatal error.", e);

                throw new global::TalteNo.Core.CSharp.FunctionFatalError(e);
            }
        }

        public DeserializeExtraEntriesInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Only the delegate is registered, so consumers depend on
            // DeserializeExtraEntriesInfoDelegate rather than this class, and each resolution
            // builds an instance from the container's logging delegates.
            builder.Register(context => new DeserializeExtraEntriesInfo(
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

        /// <summary>
        /// Mirrors one array element: only the "path" member is read, and other members of the
        /// element are ignored by Json.NET's default handling.
        /// </summary>
        public struct AppExtraEntryInfoSerializationData
        {
            [JsonPropertyAttribute("path")]
            public string Path;
        }
    }
}
