/*
 * Splits a byte range of a remote package into per-file parts. With no part size, the whole range
 * is one part at the given address. Otherwise the package is treated as consecutive files of
 * partSize bytes each, where file 0 is the bare address and file n is the address with ".n"
 * appended, and the range is cut at file boundaries. Each part carries its file address, the
 * offset inside that file, its length and the auth header value. The work is pure arithmetic,
 * exposed through the delegate from GetDelegate with logging and FunctionFatalError wrapping.
 */
using Autofac;
using System;
using System.Collections.Generic;
using System.Linq;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Network;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemotePackageSourceInfo
    {
        private AppRemotePackageSourceInfo Execute(HttpAddress address, BytesCount? partSize, BytesCount offset, BytesCount size, Text? authHeaderValue)
        {
            if (!partSize.HasValue)
            {
                // Offset and size pass through unchanged, and a zero size still yields one part.
                return new AppRemotePackageSourceInfo(new[]
                {
                    new AppRemotePackageSourcePartInfo(address, offset, size, authHeaderValue)
                }.AsImmutable());
            }
            else
            {
                List<AppRemotePackageSourcePartInfo> parts = new List<AppRemotePackageSourcePartInfo>();

                long size64 = (long) size;
                
                // For example, partSize 100 and offset 250 give file index 2 and an offset of 50
                // inside it. If a zero partSize reaches here, the division throws
                // DivideByZeroException, which DelegateExecute wraps in FunctionFatalError.
                long firstPartUrlIndex = ((long)offset) / (long) partSize.Value;
                long firstPartOffset = ((long) offset) - firstPartUrlIndex * (long) partSize.Value;

                long index = firstPartUrlIndex;

                // Continuing with size 180: file .2 gives 50 bytes from offset 50, file .3 gives
                // 100 bytes from 0, and file .4 gives the last 30 bytes from 0, leaving 0. A zero
                // size adds no parts.
                while (size64 > 0)
                {
                    string url = address.ToString();
                    
                    if (index > 0)
                    {
                        // The suffix is appended to the full string form of the address before
                        // that string is parsed again as a Uri.
                        url += string.Format(".{0}", index);
                    }

                    // Only the first file can start mid-file; every later file is read from its
                    // start.
                    long offsetPart = index == firstPartUrlIndex ? firstPartOffset : 0;
                    long sizePart = Math.Min((long) partSize.Value - offsetPart, size64);

                    parts.Add(new AppRemotePackageSourcePartInfo(new HttpAddress(new Uri(url)), new BytesCount(offsetPart), new BytesCount(sizePart), authHeaderValue));
                    
                    size64 -= sizePart;
                    index += 1;
                }
                
                // Both checks follow from the loop: it stops only when the remaining size reaches
                // 0, and each part's length is subtracted from that size exactly once.
                Assert.IsTrue(size64 == 0, "doesLeftSizeEqual0");
                Assert.IsTrue(parts.Sum(x => (long)x.Size) == (long) size, "isPartsSizeSumCorrect");
                
                return new AppRemotePackageSourceInfo(parts.AsImmutable());
            }
        }

        public LogDelegate Log {get;}
        public BeginLogRegionDelegate BeginLogRegion {get;}
        public EndLogRegionDelegate EndLogRegion {get;}

        public GetAppRemotePackageSourceInfo(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Validation runs before the try, so its exceptions are not wrapped. There are no auth-key
        /// handlers because nothing here calls the network.
        /// </summary>
        private AppRemotePackageSourceInfo DelegateExecute(HttpAddress address, BytesCount? partSize, BytesCount offset, BytesCount size, Text? authHeaderValue)
        {
            Arg.IsValid(address, nameof(address));
            Arg.IsValid(partSize, nameof(partSize));
            Arg.IsValid(offset, nameof(offset));
            Arg.IsValid(size, nameof(size));
            Arg.IsValid(authHeaderValue, nameof(authHeaderValue));


            try
            {
                return Execute(address, partSize, offset, size, authHeaderValue);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppRemotePackageSourceInfo has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppRemotePackageSourceInfo failed due to other function failure.");
                
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppRemotePackageSourceInfo finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemotePackageSourceInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new GetAppRemotePackageSourceInfo(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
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
