/*
 * Computes a seeded 32-bit xxHash over a slice of a byte buffer and returns its four bytes as a
 * Hash. RegisterInContainer registers a factory that builds an instance from the resolved log
 * delegates and exposes DelegateExecute through GetDelegate, so callers only ever hold the
 * delegate. DelegateExecute checks both arguments, runs Execute and maps failures onto a shared
 * error scheme. Cancellation is logged as info and rethrown, a FunctionFatalError from a nested
 * call is logged and rethrown, and anything else is logged and wrapped in a new
 * FunctionFatalError.
 */
using System;
using Standart.Hash.xxHash;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO.Hashing
{
    public class GetBufferxxHash
    {
        private Hash Execute(Buffer<byte> buffer, xxHashSeed seed)
        {
            byte[] buf;
            int length;

            // The hash call takes no offset and reads from index zero, so a slice that starts
            // later is copied out first; for example, Offset 4 and Length 8 copy elements 4 to 11
            // into a new eight-byte array.
            if (buffer.Offset != 0)
            {
                buf = new byte[buffer.Length];
                length = buffer.Length;
                Array.Copy(buffer.Array, buffer.Offset, buf, 0, buffer.Length);
            }
            else
            {
                // With offset zero the backing array is used as it is, and only its first Length
                // bytes are hashed.
                buf = buffer.Array;
                length = buffer.Length;
            }

            // The seed is never negative, so the cast to uint keeps its value; GetBytes yields the
            // four hash bytes in the machine's byte order.
            return new Hash(BitConverter.GetBytes(xxHash32.ComputeHash(buf, length, (uint)seed.Value)).AsImmutable());
        }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetBufferxxHash(LogDelegate log,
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

        private Hash DelegateExecute(Buffer<byte> buffer, xxHashSeed seed)
        {
            Arg.IsValid(buffer, "buffer");
            Arg.IsValid(seed, "seed");

            try
            {
                return Execute(buffer, seed);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetBufferxxHash has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetBufferxxHash failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("GetBufferxxHash finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public GetBufferxxHashDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new GetBufferxxHash(context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        private void LogTrace(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
