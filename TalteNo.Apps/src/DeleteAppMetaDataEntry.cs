/*
 * Removes every metadata entry for one path from an application's metadata and stores the result
 * on the app's MetaDataCache. Execute reads the current metadata through the injected delegate and
 * keeps all entries whose path differs from the given one. It then builds a new AppMetaData with
 * the same Info. DelegateExecute adds argument checks and the shared exception mapping, and the
 * container exposes the object only as a DeleteAppMetaDataEntryDelegate, which DeleteAppFile calls
 * after deleting a file.
 */
using System.Linq;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class DeleteAppMetaDataEntry
    {
        public ReadAppMetaDataDelegate ReadAppMetaData { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// The metadata reader and the three logging delegates must be non-null. The check runs
        /// once here rather than on each call.
        /// </summary>
        public DeleteAppMetaDataEntry(
            ReadAppMetaDataDelegate readAppMetaData,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion
        )
        {
            // This validation has to be done in constructors, not in Execute method
            Assert.IsNotNull(readAppMetaData);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ReadAppMetaData = readAppMetaData;

            Log = log;

            BeginLogRegion = beginLogRegion;

            EndLogRegion = endLogRegion;
        }

        private void Execute(App app, AppPath path)
        {
            // The null handler lets UnauthorizedAccess from reading the metadata propagate to
            // DelegateExecute.
            AppMetaData metaData = ReadAppMetaData(
                app,
                null
            );

            // Both paths are compared as strings with !=, which is ordinal and case-sensitive. All
            // matching entries are dropped, duplicates included. For example, entries "a/x.txt"
            // and "a/y.txt" with path "a/x.txt" leave only "a/y.txt". If nothing matches, all
            // entries are kept unchanged.
            var entries = metaData.Entries.Where(
                x => (string) x.Path != (string) path
            );

            // Setting a new AppMetaData object rather than editing the read one keeps the info and
            // swaps in the filtered, immutable entry list as a single assignment.
            app.MetaDataCache = new AppMetaData(
                metaData.Info,
                entries.AsImmutable()
            );
        }

        /// <summary>
        /// Returns null in every completed case. The specific catch clauses must stay ahead of the
        /// general System.Exception clause.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppPath path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess
        )
        {
            Arg.IsNotNull(app, "app");
            Arg.IsValid(path, "path");
            // This validation has to be done in DelegateExecute
            // because it validates parameters that the user has given.

            try
            {
                Execute(
                    app,
                    path
                );

                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // If the caller passed no handler, the original UnauthorizedAccess is rethrown
                // unchanged.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (System.OperationCanceledException)
            {
                LogInfo("DeleteAppMetaDataEntry has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DeleteAppMetaDataEntry failed due to other function failure.");
                throw;
            }
            catch (System.Exception e)
            {
                // Any exception not matched above is logged with details and wrapped, so callers
                // such as DeleteAppFile see FunctionFatalError, which they pass on without
                // wrapping again.
                LogError("DeleteAppMetaDataEntry finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public DeleteAppMetaDataEntryDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registered by the factory's return type, so DeleteAppFile resolves this as its
        /// DeleteAppMetaDataEntryDelegate dependency.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(
                (context) =>
                {
                    var obj = new DeleteAppMetaDataEntry(
                        context.Resolve<ReadAppMetaDataDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()
                    );

                    return obj.GetDelegate();
                }
            );
        }

        // Log helper methods

        private void LogTrace(string message, System.Exception exception = null)
        {
            // Each helper packs the message, a fixed severity and an optional exception into a
            // LogMessage and passes it to the injected Log delegate.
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
