/*
 * Turns one package file info and its stream into a file object. It builds a data file when the
 * info carries data-file details and a patch file when it carries patch details. GetPack1FileA
 * registers a delegate in an Autofac container that validates the info and stream, picks the kind
 * and builds one of two nested classes. It passes its own logging delegates along. Both nested
 * classes hold a path, version ids and the stream. They share the same dispose-once pattern and a
 * list of attached disposables that is released on explicit disposal.
 */
using System;
using System.Collections.Generic;
using Autofac;
using TalteNo.Api.Models;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using FileInfo = System.IO.FileInfo;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetPack1FileA
    {
        /// <summary>
        /// Holds the path, version id and stream exactly as given. Disposal doesn't touch Stream;
        /// the stream is released only if it was attached through AttachDisposable.
        /// </summary>
        class Pack1DataFile : IPackageDataFileDisposable
        {
            const string ClassName = "Pack1DataFile";

            /// <summary>
            /// Created on the first attach; null means there is nothing extra to dispose.
            /// </summary>
            private List<IDisposable> _attachedDisposables;

            /// <summary>
            /// No member of this class checks it before use, so the properties stay readable after
            /// Dispose.
            /// </summary>
            private readonly ObjectDisposalHandler _disposalHandler;

            private void Constructor()
            {
            }

            private void DisposeManaged()
            {
            }

            private void DisposeUnmanaged()
            {
            }

            LogDelegate Log { get; }
            BeginLogRegionDelegate BeginLogRegion { get; }
            EndLogRegionDelegate EndLogRegion { get; }

            public AppPath Path { get; }

            public AppVersionId VersionId { get; }

            public IPackageFileStream Stream { get; }

            public Pack1DataFile(AppPath path, AppVersionId versionId, IPackageFileStream stream,
                LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
            {
                #region Copy arguments

                Path = path;
                VersionId = versionId;
                Stream = stream;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                #endregion

                #region Check arguments

                // Runs after assignment: path and version id must be valid and the stream
                // non-null.
                Arg.IsValid(path, nameof(path));
                Arg.IsValid(versionId, nameof(versionId));
                Arg.IsNotNull(stream, nameof(stream));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                #endregion

                #region Init

                _disposalHandler = new ObjectDisposalHandler(this);

                #endregion

                Constructor();
            }

            /// <summary>
            /// The finalizer skips managed cleanup, because attached objects may already have been
            /// finalized.
            /// </summary>
            ~Pack1DataFile()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool isDisposing)
            {
                // Repeat calls, including the finalizer after an explicit Dispose, return here.
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                if (isDisposing)
                {
                    DisposeManaged();

                    if (_attachedDisposables != null)
                    {
                        // Attached objects are disposed in attach order; duplicates are not
                        // filtered.
                        foreach (IDisposable disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                // Marked only after cleanup succeeds; an exception from an attached object leaves
                // it unmarked.
                _disposalHandler.MarkAsDisposed();
            }

            public void AttachDisposable(IDisposable disposable)
            {
                #region Check arguments

                Assert.IsNotNull(disposable);

                #endregion

                if (_attachedDisposables == null)
                {
                    _attachedDisposables = new List<IDisposable>();
                }

                _attachedDisposables.Add(disposable);
            }

            /// <summary>
            /// Each helper wraps the text in a LogMessage with a fixed level and sends it to the
            /// injected Log delegate.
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

        /// <summary>
        /// Holds the path, source and target version ids, the IsPatchEmpty flag and the stream
        /// exactly as given. It follows the same disposal rules as Pack1DataFile.
        /// </summary>
        class Pack1PatchFile : IPackagePatchFileDisposable
        {
            const string ClassName = "Pack1PatchFile";

            private List<IDisposable> _attachedDisposables;

            private readonly ObjectDisposalHandler _disposalHandler;

            private void Constructor()
            {
            }

            private void DisposeManaged()
            {
            }

            private void DisposeUnmanaged()
            {
            }

            LogDelegate Log { get; }
            BeginLogRegionDelegate BeginLogRegion { get; }
            EndLogRegionDelegate EndLogRegion { get; }

            public AppPath Path { get; }

            public AppVersionId SourceVersionId { get; }

            public AppVersionId TargetVersionId { get; }

            /// <summary>
            /// Stored as given and never compared with what the stream contains.
            /// </summary>
            public bool IsPatchEmpty { get; }

            public IPackageFileStream Stream { get; }

            public Pack1PatchFile(AppPath path, AppVersionId sourceVersionId, AppVersionId targetVersionId, bool isPatchEmpty, IPackageFileStream stream,
                LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
            {
                #region Copy arguments

                Path = path;
                SourceVersionId = sourceVersionId;
                TargetVersionId = targetVersionId;
                IsPatchEmpty = isPatchEmpty;
                Stream = stream;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                #endregion

                #region Check arguments

                // Both version ids are validated. An empty patch still needs a non-null stream.
                Arg.IsValid(path, nameof(path));
                Arg.IsValid(sourceVersionId, nameof(sourceVersionId));
                Arg.IsValid(targetVersionId, nameof(targetVersionId));
                Arg.IsNotNull(stream, nameof(stream));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                #endregion

                #region Init

                _disposalHandler = new ObjectDisposalHandler(this);

                #endregion

                Constructor();
            }

            /// <summary>
            /// As with Pack1DataFile, finalization skips managed cleanup.
            /// </summary>
            ~Pack1PatchFile()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool isDisposing)
            {
                // Makes disposal idempotent.
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                if (isDisposing)
                {
                    DisposeManaged();

                    if (_attachedDisposables != null)
                    {
                        // Disposed in attach order, and the list is not cleared afterwards.
                        foreach (IDisposable disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                // Skipped if an attached disposal throws, so a later Dispose would try the list
                // again.
                _disposalHandler.MarkAsDisposed();
            }

            public void AttachDisposable(IDisposable disposable)
            {
                #region Check arguments

                Assert.IsNotNull(disposable);

                #endregion

                if (_attachedDisposables == null)
                {
                    _attachedDisposables = new List<IDisposable>();
                }

                _attachedDisposables.Add(disposable);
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
        
        /// <summary>
        /// The kind is chosen by which optional part of the info has a value. Both checks run, so
        /// when both parts are present the patch file replaces the data file. The same stream goes
        /// to whichever wrapper is built.
        /// </summary>
        private IPackageFileDisposable Execute(AppRemotePackageFileInfo info, IPackageFileStream stream)
        {
            #region Init

            #region Init parameters

            var localFileInfo = info;
            var localStream = stream;

            #endregion

            #region Init return value

            // Prepare variable which will be returned.
            IPackageFileDisposable result = null;

            #endregion
            
            #endregion

            // Build return value.
            if (localFileInfo.DataFileInfo.HasValue)
            {
                var dataInfo = localFileInfo.DataFileInfo.Value;

                result = NewPack1DataFile(dataInfo.Path, dataInfo.VersionId, localStream);
            }

            if (localFileInfo.PatchFileInfo.HasValue)
            {
                var patchInfo = localFileInfo.PatchFileInfo.Value;

                result = NewPack1PatchFile(patchInfo.Path, patchInfo.SourceVersionId, patchInfo.TargetVersionId, patchInfo.IsPatchEmpty, localStream);
            }

            // Fails when the info carries neither data nor patch details, since result then stays
            // null.
            Assert.IsNotNull(result);

            return result;
        }
        
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Both factory helpers hand the wrapper this instance's logging delegates.
        /// </summary>
        private Pack1DataFile NewPack1DataFile(AppPath path, AppVersionId versionId, IPackageFileStream stream)
        {
            return new Pack1DataFile(path, versionId, stream, Log, BeginLogRegion, EndLogRegion);
        }
        
        private Pack1PatchFile NewPack1PatchFile(AppPath path, AppVersionId sourceVersionId, AppVersionId targetVersionId, bool isPatchEmpty, IPackageFileStream stream)
        {
            return new Pack1PatchFile(path, sourceVersionId, targetVersionId, isPatchEmpty, stream, Log, BeginLogRegion, EndLogRegion);
        }
        
        /// <summary>
        /// Fields are assigned first and asserted after; the delegates are reused for every file
        /// this instance builds.
        /// </summary>
        public GetPack1FileA(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            #region Copy arguments
            
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;

            #endregion
            
            #region Check arguments

            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            #endregion
        }

        /// <summary>
        /// Validates the info and stream, then builds the file. Cancellation and FunctionFatalError
        /// are logged and rethrown. Other exceptions are logged with detail and wrapped in
        /// FunctionFatalError. The caller owns and disposes the result.
        /// </summary>
        private IPackageFileDisposable DelegateExecute(AppRemotePackageFileInfo info, IPackageFileStream stream)
        {
            #region Check arguments

            Arg.IsValid(info, nameof(info));
            Arg.IsNotNull(stream, nameof(stream));

            #endregion

            try
            {
                // Execute internal function logic.
                return Execute(info, stream);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPack1FileA has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPack1FileA failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPack1FileA finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Returns the bound method, so the delegate keeps this instance and its logging delegates
        /// alive.
        /// </summary>
        public GetPack1FileADelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers only GetPack1FileADelegate, the lambda's return type. Each resolution builds a
        /// new GetPack1FileA under Autofac's default lifetime.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder
                .Register(context =>
                {
                    var getPack1FileA = new GetPack1FileA(
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()
                    );
                    return getPack1FileA.GetDelegate();
                });
        }

        /// <summary>
        /// Same logging helpers as in the nested classes, tagging each message with its level
        /// before handing it to Log.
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
