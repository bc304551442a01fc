/*
 * Holds the status code, character set and buffered body stream of one HTTP response, and disposes
 * the objects attached to it when it is disposed. Construction only validates and stores its
 * arguments. An ObjectDisposalHandler makes disposal run once, and only an explicit Dispose call,
 * not the finalizer, disposes the attached objects, in the order they were attached.
 */
using System;
using System.Collections.Generic;
using System.Net;
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public partial class GetBufferedHttpStreamedResponse
    {
        private class BufferedHttpStreamedResponse : IBufferedHttpStreamedResponseDisposable
        {
            /// <summary>
            /// The values are fixed at construction. Of these three, only the body stream is
            /// checked for null.
            /// </summary>
            public HttpStatusCode StatusCode { get; }

            public HttpResponseCharacterSet CharacterSet { get; }

            public IBufferedHttpResponseBodyStream BodyStream { get; }

            private List<IDisposable> _attachedDisposables;

            #region LogsAndRegion

            private GetHttpStreamedResponseDelegate GetHttpStreamedResponse { get; }

            private LogDelegate Log { get; }

            private BeginLogRegionDelegate BeginLogRegion { get; }

            private EndLogRegionDelegate EndLogRegion { get; }

            #endregion

            public BufferedHttpStreamedResponse(
                HttpStatusCode statusCode,
                HttpResponseCharacterSet characterSet,
                IBufferedHttpResponseBodyStream bodyStream,
                GetHttpStreamedResponseDelegate getHttpStreamedResponse,
                LogDelegate log,
                BeginLogRegionDelegate beginLogRegion,
                EndLogRegionDelegate endLogRegion)
            {
                // The status code and character set are value arguments and are stored without any
                // check.
                Arg.IsNotNull(bodyStream, "bodyStream");
                Arg.IsNotNull(getHttpStreamedResponse, "getHttpStreamedResponse");
                Arg.IsNotNull(log, "log");
                Arg.IsNotNull(beginLogRegion, "beginLogRegion");
                Arg.IsNotNull(endLogRegion, "endLogRegion");

                StatusCode = statusCode;
                CharacterSet = characterSet;
                BodyStream = bodyStream;

                GetHttpStreamedResponse = getHttpStreamedResponse;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            private void Constructor()
            {
            }

            private void DisposeManaged()
            {
            }

            private void DisposeUnmanaged()
            {
            }

            //~BufferedHttpStreamedResponse() MUST ALWAYS BE INVOKED
            ~BufferedHttpStreamedResponse()
            {
                // Finalizer path: attached objects are left alone, and the response is only marked
                // disposed.
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                // Stops the finalizer from running after a full disposal.
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool isDisposing)
            {
                // A second Dispose returns at once, so attached objects are not disposed twice.
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                // Only this path disposes whatever was passed to AttachDisposable.
                if (isDisposing)
                {
                    DisposeManaged();

                    if (_attachedDisposables != null)
                    {
                        foreach (var disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                // Marked last, so the object reports disposed only after its attached objects are
                // released.
                _disposalHandler.MarkAsDisposed();
            }

            /// <summary>
            /// Adds an object to be disposed together with this response. The list is created on
            /// first use, and a null argument fails the assertion.
            /// </summary>
            public void AttachDisposable(IDisposable disposable)
            {
                Assert.IsNotNull(disposable);

                if (_attachedDisposables == null)
                {
                    _attachedDisposables = new List<IDisposable>();
                }

                _attachedDisposables.Add(disposable);
            }

            private readonly ObjectDisposalHandler _disposalHandler;

            /// <summary>
            /// Each helper wraps the message and optional exception in a LogMessage with a fixed
            /// level and sends it to the Log delegate given at construction.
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

            #region ClassName

            private const string ClassName = "BufferedHttpStreamedResponse";

            #endregion
        }
    }
}
