/*
 * Execute pads the text and converts each pair of hex digits into one byte of a Hash.
 * DelegateExecute, the only entry point handed out by GetDelegate, validates the argument and
 * turns any failure inside Execute into a logged FunctionFatalError, while cancellation and
 * existing FunctionFatalError pass through. RegisterInContainer makes the delegate resolvable from
 * Autofac.
 */
using TalteNo.Core;
using TalteNo.Core.IO.Hashing;
using TalteNo.Core.CSharp;
using Autofac;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// Turns remote hash text into a Hash, read as hex digits padded to at least eight and stored with
    /// the last digit pair first.
    /// </summary>
    public class ParseAppRemoteHash
    {
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Only logging dependencies are needed, since parsing does no lookups.
        /// </summary>
        public ParseAppRemoteHash(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private Hash Execute(Text value)
        {
            var valueStr = value.Value;

            // Left-pads with zeros to eight digits; text longer than eight is kept as it is.
            while (valueStr.Length < 8)
            {
                // Example: "abc" becomes "00000abc"; empty text becomes eight zeros and so parses
                // to four zero bytes.
                valueStr = "0" + valueStr;
            }

            // The digit count is halved rounding down, so with an odd count above eight, for
            // example nine digits giving four bytes, the final digit is never read.
            var bytes = new byte[valueStr.Length/2];
                    
            for (var i = 0; i < bytes.Length; i++)
            {
                // Pair i is written counting back from the end: "00001a2b" fills the array as 2b,
                // 1a, 00, 00.
                var index = bytes.Length - 1 - i;
                // A pair that is not base-16 makes Convert.ToByte throw FormatException, which the
                // catch-all clause logs and wraps in FunctionFatalError.
                bytes[index] = System.Convert.ToByte(valueStr.Substring(i*2, 2), 16);
            }
                    
            return new Hash(bytes.AsImmutable());
        }
        
        private Hash DelegateExecute(Text value)
        {
            // Runs before the try, so a validation failure reaches the caller unlogged and
            // unwrapped.
            Arg.IsValid(value, nameof(value));
            
            try
            {
                return Execute(value);
            }
            catch (System.OperationCanceledException)
            {
                LogInfo("ParseAppRemoteHash has been cancelled.");
                throw;
            }        
            catch (FunctionFatalError)
            {
                LogError("ParseAppRemoteHash failed due to other function failure.");
                throw;
            }           
            catch (System.Exception e)
            {
                LogError("ParseAppRemoteHash finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public ParseAppRemoteHashDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers ParseAppRemoteHashDelegate; each resolution builds a new instance from the
            // three logging delegates.
            builder.Register(context => new ParseAppRemoteHash(context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
