/*
 * Fetches bytes over HTTP with a fresh WebClient for each call. GET and POST both go through
 * Fetch, which turns a WebException into a logged null.
 */
using System;
using System.Net;
using Quatenix.Log;

namespace Quatenix.Net
{
    public class SimpleUriTool
    {
        /// <summary>
        /// The content at the address, null when it cannot be had.
        /// </summary>
        public byte[] Get(Uri uri)
        {
            return Fetch(uri, client => client.DownloadData(uri));
        }

        public byte[] Post(Uri uri, byte[] content, string contentType)
        {
            return Fetch(uri, client =>
            {
                // The content type must be set before UploadData sends the request.
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                return client.UploadData(uri, content);
            });
        }

        private static byte[] Fetch(Uri uri, Func<WebClient, byte[]> request)
        {
            try
            {
                using (var client = new WebClient())
                    return request(client);
            }
            catch (WebException e)
            {
                // Only WebException is caught, so callers such as the OCSP check must test for
                // null.
                Logger.Instance.DebugFormat("Fetching {0} failed: {1}", uri, e.Message);
                return null;
            }
        }
    }
}
