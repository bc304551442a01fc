// Part of stubs/ApiServer, the loopback stand-in for the TalteNo API server (see Program.cs):
// writing JSON, status codes and byte ranges of files (HTTP Range) to a response.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public static class HttpHelpers
    {
        public static void WriteJson(HttpListenerResponse response, JToken body, int statusCode = 200)
        {
            WriteText(response, body.ToString(Formatting.Indented), "application/json; charset=utf-8", statusCode);
        }

        public static void WriteStatus(HttpListenerResponse response, int statusCode, string message)
        {
            WriteJson(response, new JObject { ["message"] = message }, statusCode);
        }

        public static void WriteText(HttpListenerResponse response, string text, string contentType, int statusCode = 200)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = statusCode;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes the bytes [offset, offset + length) of a file, or the part of them that the request's
        /// Range header ("bytes=first-last", "bytes=first-" or "bytes=-suffix") asks for, with 206.
        /// </summary>
        public static void WriteFileRange(HttpListenerRequest request, HttpListenerResponse response, string path, long offset, long length)
        {
            long first = 0;
            long last = length - 1;
            string range = request.Headers["Range"];
            bool isRange = range != null && range.StartsWith("bytes=") && !range.Contains(',');
            if (isRange)
            {
                string[] bounds = range.Substring("bytes=".Length).Split('-');
                bool isValid = bounds.Length == 2;
                if (isValid && bounds[0].Length == 0)
                {
                    isValid = long.TryParse(bounds[1], out long suffix);
                    first = Math.Max(0, length - suffix);
                }
                else if (isValid)
                {
                    isValid = long.TryParse(bounds[0], out first) &&
                              (bounds[1].Length == 0 || long.TryParse(bounds[1], out last));
                    last = Math.Min(last, length - 1);
                }

                if (!isValid || first > last || first >= length)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + length);
                    response.ContentLength64 = 0;
                    return;
                }

                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + first + "-" + last + "/" + length);
            }
            else
            {
                response.StatusCode = 200;
            }

            response.AddHeader("Accept-Ranges", "bytes");
            response.ContentType = "application/octet-stream";
            long count = last - first + 1;
            response.ContentLength64 = count;
            using (FileStream file = File.OpenRead(path))
            {
                file.Position = offset + first;
                var buffer = new byte[65536];
                while (count > 0)
                {
                    int read = file.Read(buffer, 0, (int) Math.Min(buffer.Length, count));
                    if (read == 0)
                    {
                        break;
                    }

                    response.OutputStream.Write(buffer, 0, read);
                    count -= read;
                }
            }
        }
    }
}
