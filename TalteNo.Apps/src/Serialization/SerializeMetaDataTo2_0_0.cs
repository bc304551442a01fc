/*
 * Converts an AppMetaData value into indented JSON in the 2.0.0 layout, which keeps only the
 * version, the license fields, the installed version id and the file entries. Execute copies those
 * values into a private SerializationData object and serializes it with default Json.NET settings.
 * DelegateExecute adds the same logging and exception translation as the 1.1.0 writer, and
 * RegisterInContainer exposes it through Autofac as a SerializeMetaDataTo2_0_0Delegate.
 */
using System;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public class SerializeMetaDataTo2_0_0
    {
        private const string FormatVersion = "2.0.0";
        
        /// <summary>
        /// Entries become an array in source order rather than a dictionary. For example,
        /// [("a.exe", 3)] is written as [{"path": "a.exe", "versionId": 3}], no entries give [],
        /// and repeated paths are kept instead of causing an error. A missing license field or
        /// installed version id is written as null, because the default settings keep null members.
        /// </summary>
        private Text Execute(AppMetaData value)
        {
            var data = new SerializationData
            {
                Version = FormatVersion,
                LicenseKey = value.Info.LicenseKey?.Value,
                EncryptedLicenseSecret = value.Info.EncryptedLicenseSecret?.Value,
                HashedSecret = value.Info.HashedSecret?.Value,
                InstalledVersionId = value.Info.InstalledVersionId?.Value,
                Entries = value.Entries.Select(e => new SerializationData.Entry
                {
                    Path = (string) e.Path,
                    VersionId = e.VersionId.Value
                }).ToArray()
            };
            
            // No converters are passed, unlike the 1.1.0 writer; this layout holds only strings
            // and numbers.
            string json = JsonConvert.SerializeObject(data, Formatting.Indented);
            Assert.IsNotNull(json);
            return new Text(json);
        }

        /// <summary>
        /// The JsonProperty names, not the field names, decide the camelCase keys of the output,
        /// including those of each nested Entry.
        /// </summary>
        private class SerializationData
        {
            [JsonProperty("version")]
            public string Version;

            [JsonProperty("licenseKey")]
            public string LicenseKey;

            [JsonProperty("encryptedLicenseSecret")]
            public string EncryptedLicenseSecret;

            [JsonProperty("hashedSecret")]
            public string HashedSecret;

            [JsonProperty("installedVersionId")]
            public int? InstalledVersionId;

            [JsonProperty("entries")]
            public Entry[] Entries;

            public class Entry
            {
                [JsonProperty("path")]
                public string Path;

                [JsonProperty("versionId")]
                public int VersionId;
            }
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public SerializeMetaDataTo2_0_0(LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            this.Log = log;
            this.BeginLogRegion = beginLogRegion;
            this.EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Cancellation is logged at Info level and rethrown. A FunctionFatalError is logged and
        /// rethrown without wrapping. Any other exception is logged with its details and wrapped in
        /// a new FunctionFatalError.
        /// </summary>
        private Text DelegateExecute(AppMetaData value)
        {
            Arg.IsValid(value, "value");
            try
            {
                return Execute(value);
            }
            catch(OperationCanceledException)
            {
                LogInfo("SerializeMetaDataTo2_0_0 has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("SerializeMetaDataTo2_0_0 failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("SerializeMetaDataTo2_0_0 finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public SerializeMetaDataTo2_0_0Delegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Autofac runs this factory on each resolution, so every resolved delegate gets its own
        /// instance built from the resolved logging delegates.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<SerializeMetaDataTo2_0_0Delegate>(
                (context) =>
                {
                    var subject = new SerializeMetaDataTo2_0_0(
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()
                    );

                    return subject.GetDelegate();
                });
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
