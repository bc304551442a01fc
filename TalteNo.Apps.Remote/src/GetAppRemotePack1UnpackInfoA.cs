/*
 * Parses the JSON metadata text of a pack1 package into unpack info: the list of regular files
 * with their byte offsets and sizes, AES encryption with its IV, the compression method, and the
 * password passed in. Parsing takes two passes. The first reads only the version and requires a
 * 1.x value; the second reads the full 1.x schema. Unsupported values fail assertions, and
 * DelegateExecute logs and wraps those failures as FunctionFatalError.
 */
using System.ComponentModel;
using System.Linq;
using Autofac;
using JetBrains.Annotations;
using Newtonsoft.Json;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemotePack1UnpackInfoA
    {
        /// <summary>
        /// The 1.x metadata schema. Because of DefaultValueHandling.Populate, metadata that has no
        /// encryptionType or compression key is read as "aes" and "gzip".
        /// </summary>
        private struct Data_1_x_x
        {
            public const string AesEncryption = "aes";
            public const string GzipCompression = "gzip";
            public const string XzCompression = "xz";
            
            [JsonProperty("version")]
            public string Version;
            
            [JsonProperty("encryptionType", DefaultValueHandling = DefaultValueHandling.Populate)]
            [DefaultValue(AesEncryption)]
            public string Encryption;
            
            [JsonProperty("compression", DefaultValueHandling = DefaultValueHandling.Populate)]
            [DefaultValue(GzipCompression)]
            public string Compression;
            
            [JsonProperty("iv")]
            public string Iv;

            [JsonProperty("files")]
            public File[] Files;

            /// <summary>
            /// One package entry. Offset and Size are byte counts for the entry's data within the
            /// package, and only entries of the regular type reach the result.
            /// </summary>
            public struct File
            {
                public const string RegularType = "regular";

                [JsonProperty("name")]
                public string Name;

                [JsonProperty("type")]
                public string Type;

                [JsonProperty("target")]
                public string Target;

                [JsonProperty("mode")]
                public string Mode;

                [JsonProperty("offset")]
                public long Offset;

                [JsonProperty("size")]
                public long Size;
            }
        }

        /// <summary>
        /// The minimal shape needed to read the version before the full schema is applied.
        /// </summary>
        private struct VersionData
        {
            [JsonProperty("version")]
            public string Version;
        }

        private AppRemotePack1UnpackInfo Execute(Text metaText, AppRemotePack1UnpackPassword password)
        {
            VersionData versionData = JsonConvert.DeserializeObject<VersionData>(metaText);

            // The version must start with "1.": for example "1.2.0" passes and "2.0.0" fails the
            // assertion.
            Assert.IsTrue(versionData.Version.StartsWith("1."), "isFirstVersion");
            
            // With NullValueHandling.Ignore, explicit null values in the JSON are skipped instead
            // of being assigned to the fields.
            var data = JsonConvert.DeserializeObject<Data_1_x_x>(metaText, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            Assert.IsNotNull(data);

            // Entries whose type string is not exactly "regular" are dropped. Each kept entry
            // becomes an AppPath with BytesCount values for its offset and size, in the order the
            // entries appear in the JSON.
            ImmutableArray<AppRemotePack1FileUnpackInfo> files = data.Files
                .Where(x => x.Type == Data_1_x_x.File.RegularType)
                .Select(x => new AppRemotePack1FileUnpackInfo(new AppPath(x.Name),
                    new BytesCount(x.Offset),
                    new BytesCount(x.Size)))
                .AsImmutable();

            // The comparison is ordinal and case-sensitive, so only the exact string "aes" is
            // accepted.
            Assert.IsTrue(data.Encryption == Data_1_x_x.AesEncryption, "isAesEncryption");

            // "gzip" maps to Gzip and "xz" to Lzma2. Any other value leaves this null, and the
            // assertion below then fails.
            AppRemotePack1CompressionMethod? compressionMethod = null;

            if (data.Compression == Data_1_x_x.GzipCompression)
            {
                compressionMethod = AppRemotePack1CompressionMethod.Gzip;
            }
            else if (data.Compression == Data_1_x_x.XzCompression)
            {
                compressionMethod =  AppRemotePack1CompressionMethod.Lzma2;
            }
            
            Assert.IsNotNull(compressionMethod);

            // The IV must be a non-empty string; it is passed on as Text without being decoded.
            Assert.IsFalse(string.IsNullOrEmpty(data.Iv), "isIvNullOrEmpty");

            var encryption = new AppRemotePack1AesEncryption(new Text(data.Iv));

            // The password is not used in parsing; it is passed through unchanged.
            return new AppRemotePack1UnpackInfo(files, new AppRemotePack1Encryption(encryption), compressionMethod.Value, password);
        }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppRemotePack1UnpackInfoA(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppRemotePack1UnpackInfo DelegateExecute([NotNull] Text metaText, [NotNull] AppRemotePack1UnpackPassword password)
        {
            // Both arguments are validated before the try, so failures here are not wrapped as
            // FunctionFatalError.
            Arg.IsValid(metaText, nameof(metaText));
            Arg.IsValid(password, nameof(password));

            try
            {
                return Execute(metaText, password);
            }
            catch (System.OperationCanceledException)
            {
                LogInfo("GetAppRemotePack1UnpackInfoA has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppRemotePack1UnpackInfoA failed due to other function failure.");
                throw;
            }
            catch (System.Exception exception)
            {
                LogError("GetAppRemotePack1UnpackInfoA finished with fatal error.", exception);
                // Any parse or assertion failure ends here: it is logged with the exception and
                // wrapped once.
                throw new FunctionFatalError(exception);
            }
        }
        
        public GetAppRemotePack1UnpackInfoADelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the bound delegate, which needs only the three logging delegates.
            builder.Register(context => new GetAppRemotePack1UnpackInfoA(context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        private void LogTrace(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
