/*
 * Advances a package stream to a later byte position by reading and discarding the bytes in
 * between. DelegateExecute validates the arguments, runs Execute, and turns out-of-range and auth
 * key exceptions into calls to optional handlers. Cancellations and FunctionFatalError are logged
 * and rethrown, and anything else is wrapped in FunctionFatalError. The class is registered with
 * Autofac through its delegate.
 */
using System;
using System.Threading;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    public class MovePackageStreamPos
    {
        private void Execute(IPackageStream stream, BytesCount targetPos, CancellationToken cancellationToken)
        {
            var oldStreamPos = stream.GetCurrentPosition();

            // Only forward moves inside the stream are allowed: a target behind the current
            // position throws, and so does a target equal to or past the length. Example: with
            // length 100 and position 10, a target of 99 is read up to, while 100 throws.
            if ((long)oldStreamPos > (long)targetPos || (long)targetPos >= (long)stream.Length)
            {
                throw new PackageStreamPosOutOfRange(oldStreamPos, targetPos, stream.Length, null);
            }

            if ((long)oldStreamPos == (long)targetPos)
            {
                LogInfo("Stream already at target position.");
                return;
            }

            // A 4 MiB (4,194,304 byte) scratch array is allocated once and reused on every pass;
            // its contents are discarded.
            BufferLength bufferLength = new BufferLength(4*1024*1024);
            var readBuffer = new byte[(int)bufferLength];

            // The position is read again on every pass, because a Read may return fewer bytes than
            // asked for. Example: from 0 to 10,000,000 with full reads, the passes ask for
            // 4,194,304, then 4,194,304, then 1,611,392 bytes.
            while ((long)(oldStreamPos = stream.GetCurrentPosition()) < (long)targetPos)
            {
                // Never asks for more than the remaining distance, so no read goes past the
                // target.
                int maxRead = (int)Math.Min((long)(targetPos - oldStreamPos), (int)bufferLength);
                var buffer = new Buffer<byte>(readBuffer, new BufferOffset(0), new BufferLength(maxRead));

                // Reaching the end of the stream before the target fails this assertion. No
                // handlers are passed to Read, so auth key exceptions coming out of it reach the
                // handlers given to DelegateExecute.
                Assert.IsTrue(stream.Read(buffer, cancellationToken, null, null).IsNotEndOfStream, "isNotEndOfStream");
            }

            Assert.IsTrue((long)stream.GetCurrentPosition() == (long)targetPos, "doesStreamCurrentPosEqualTargetPos");
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public MovePackageStreamPos(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Every path either returns null or throws. A handled exception also returns null after
        /// its handler runs, and a null handler means the matching exception propagates unchanged.
        /// </summary>
        private object DelegateExecute(IPackageStream stream, BytesCount targetPos, CancellationToken cancellationToken,
            HandleExceptionDelegate<PackageStreamPosOutOfRange> onPackageStreamPosOutOfRange,
            HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            Arg.IsNotNull(stream, nameof(stream));
            Arg.IsValid(targetPos, nameof(targetPos));

            try
            {
                Execute(stream, targetPos, cancellationToken);
                return null;
            }
            catch (PackageStreamPosOutOfRange exception)
            {
                if (onPackageStreamPosOutOfRange == null)
                {
                    throw;
                }
                onPackageStreamPosOutOfRange(exception);
                return null;
            }
            catch (InvalidAppAuthKey exception)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }
                onInvalidAppAuthKey(exception);
                return null;
            }
            catch (ExpiredAppAuthKey exception)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }
                onExpiredAppAuthKey(exception);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("MovePackageStreamPos has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("MovePackageStreamPos failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("MovePackageStreamPos finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public MovePackageStreamPosDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new MovePackageStreamPos(
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }
        #region Logging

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

        #endregion
    }
}
