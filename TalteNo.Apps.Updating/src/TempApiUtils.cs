using TalteNo.Api;
using System;
using TalteNo.Network;
using TalteNo.Core;

namespace TalteNo.Apps.Updating
{
    public static class TempApiUtils
    {
        /// <summary>
        /// Retries with no limit, a second apart, until func succeeds, so a server that never
        /// answers blocks the caller indefinitely. Only connection failures are retried; any other
        /// exception propagates on the first attempt.
        /// </summary>
        public static T MakeApiCall<T>(Func<Timeout, T> func)
        {
            // The same 15-second timeout is handed to every attempt.
            Timeout timeout = new Timeout(TimeSpan.FromSeconds(15));
            T result = default(T);

            bool resultObtained = false;

            do
            {
                try
                {
                    result = func(timeout);
                    resultObtained = true; // successful
                }
                catch (ApiServerConnectionException ex)
                {
                    Console.WriteLine(ex);
                    System.Threading.Thread.Sleep(1000);
                }
                catch (ConnectionFailure ex)
                {
                    Console.WriteLine(ex);
                    System.Threading.Thread.Sleep(1000);
                }
            }
            while (!resultObtained);

            return result;
        }
    }
}
