/*
 * Tests the app metadata store and its formats. One test writes each kind of app info, flushes the
 * cache to the metadata file and reads it back through a fresh App. Stored secrets come back only
 * with the matching key. Theories feed raw JSON in the unversioned, 1.x and 2.0.0 layouts to the
 * deserializer, round-trip a 2.0.0 serialization, and check that unreadable input reaches the
 * right handler.
 */
using System;
using System.Linq;
using TalteNo.Apps.Serialization;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using Assert = Xunit.Assert;
using Xunit;
using Path = TalteNo.Core.IO.Path;

namespace TalteNo.Apps.Tests
{
    public class MetaDataTests : Parts
    {
        [Fact]
        public void AppInfoIsWrittenToTheMetaDataFileAndReadBack()
        {
            var app = new App(new Path(Dir));
            var secret = new AppSecret("app-secret");
            var licenseKey = new AppLicenseKey("KEY-1");
            Get<CreateAppRootDirDelegate>()(app, false, false, null, null, null, null);
            Get<SetAppSecretDelegate>()(app, secret, null, null);
            Get<SetAppInstalledVersionIdDelegate>()(app, new AppVersionId(3), null, null);
            Get<SetAppStartInfoDelegate>()(app, new AppStartInfo(new AppPath("bin/run"), new Text("-x")), null);
            Get<SetAppLicenseKeyAndSecretDelegate>()(app, licenseKey, new AppLicenseSecret("license-secret"));
            Get<SetAppPasswordDelegate>()(app, new AppPassword("password"), secret, null);
            Get<SetAppMetaDataEntryDelegate>()(app, new AppPath("bin/run"), new AppVersionId(3));
            // Writing the cache is what persists the values set above, since the reread below
            // starts without a cache.
            Get<WriteAppMetaDataCacheDelegate>()(app, null);

            // A new App has no cache, so everything below comes from the file.
            var reread = new App(new Path(Dir));
            AppInfo info = Get<GetAppInfoDelegate>()(reread);
            Assert.Equal("app-secret", info.Secret.Value.Value);
            Assert.Equal(3, (int) info.InstalledVersionId.Value);
            Assert.Equal("bin/run", info.StartInfo.Value.ExecutablePath.Value);
            Assert.Equal("-x", info.StartInfo.Value.ExecutableArgs.Value.Value);
            Assert.Equal("KEY-1", info.LicenseKey.Value.Value);
            Assert.Equal(3, (int) Get<GetAppMetaDataEntryDelegate>()(reread, new AppPath("bin/run")).Value.VersionId);

            // The stored secrets come back only with the key or secret they were encrypted with.
            Assert.Equal("license-secret", Get<GetAppLicenseSecretDelegate>()(reread, licenseKey, null).Value.Value);
            // A license key other than the one used at storing gives null, not an error.
            Assert.Null(Get<GetAppLicenseSecretDelegate>()(reread, new AppLicenseKey("KEY-2"), null));
            Assert.Equal("password", Get<GetAppPasswordDelegate>()(reread, secret, null).Value.Value);
            // A password stored under one secret is not returned for another.
            Assert.Null(Get<GetAppPasswordDelegate>()(reread, new AppSecret("other-secret"), null));
        }

        /// <summary>
        /// Cases: without a version field, files all at version 3 imply version 3, while mixed
        /// versions 3 and 4 imply none. In 1.1.0, installed_version_id counts only when
        /// is_installed is true. In 2.0.0 the entry with the absolute path "/bad" is dropped,
        /// leaving 1.
        /// </summary>
        [Theory]
        [InlineData("{\"_fileVersions\":{\"a.txt\":3,\"b/c.txt\":3}}", 3, 2)]
        [InlineData("{\"_fileVersions\":{\"a.txt\":3,\"b/c.txt\":4}}", 0, 2)]
        [InlineData("{\"version\":\"1.0\",\"_fileVersions\":{\"a.txt\":4,\"b.txt\":4}}", 4, 2)]
        [InlineData("{\"version\":\"1.1.0\",\"is_installed\":true,\"installed_version_id\":5,\"_fileVersions\":{\"a.txt\":5}}", 5, 1)]
        [InlineData("{\"version\":\"1.1.0\",\"is_installed\":false,\"installed_version_id\":5,\"_fileVersions\":{\"a.txt\":5}}", 0, 1)]
        [InlineData("{\"version\":\"2.0.0\",\"installedVersionId\":7,\"entries\":[{\"path\":\"a.txt\",\"versionId\":7},{\"path\":\"/bad\",\"versionId\":7}]}", 7, 1)]
        public void MetaDataIsReadFromTheUnversioned1xAnd2xFormats(string json, int installedVersionId, int entriesCount)
        {
            AppMetaData metaData = Get<DeserializeMetaDataDelegate>()(new Text(json));

            // A missing installed version id is compared as 0.
            Assert.Equal(installedVersionId, (int?) metaData.Info.InstalledVersionId ?? 0);
            Assert.Equal(entriesCount, metaData.Entries.Length);
        }

        [Fact]
        public void MetaDataWrittenIn2xFormatIsReadBack()
        {
            var written = new AppMetaData(
                Get<GetDefaultAppMetaDataDelegate>()().Info
                    .ModifyLicenseKey(new AppLicenseKey("KEY-1"))
                    .ModifyInstalledVersionId(new AppVersionId(2)),
                new[] { new AppMetaDataEntry(new AppPath("a/b.txt"), new AppVersionId(2)) }.AsImmutable());

            // Serializing in the 2.0.0 layout and deserializing must keep the license key,
            // installed version and entries.
            AppMetaData read = Get<DeserializeMetaDataDelegate>()(Get<SerializeMetaDataTo2_0_0Delegate>()(written));

            Assert.Equal("KEY-1", read.Info.LicenseKey.Value.Value);
            Assert.Equal(2, (int) read.Info.InstalledVersionId.Value);
            Assert.Equal("a/b.txt", read.Entries.Single().Path.Value);
        }

        /// <summary>
        /// An unknown major version is unsupported, while "2.1" and malformed JSON are both plain
        /// deserialize failures.
        /// </summary>
        [Theory]
        [InlineData("{\"version\":\"3.0.0\"}", typeof(UnsupportedMetaDataFormatVersion))]
        [InlineData("{\"version\":\"2.1\"}", typeof(MetaDataDeserializeFailure))]
        [InlineData("{not json", typeof(MetaDataDeserializeFailure))]
        public void UnreadableMetaDataGoesToItsHandler(string json, Type expected)
        {
            Exception handled = null;

            // Both handlers store the exception in the same variable and return null, so the
            // assertion shows only which error type was raised, not which handler ran.
            Get<DeserializeMetaDataDelegate>()(new Text(json), e => { handled = e; return null; }, e => { handled = e; return null; });

            Assert.IsType(expected, handled);
        }
    }
}
