using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;

namespace norveRio
{
    public class wHttpClientContext
    {
        public string requestUri;
        public int requestTimeout = 1800000;
        public string requestUserAgent;
        public Dictionary<string, string> requestHeaderMap;
        public HttpMethod requestMethod;
        public object requestContent;
        public string requestContentType;
        public bool? requestExpectContinue;
        public CookieContainer cookieContainer;
        public NetworkCredential networkCredential;
        public bool autoDecompression = true;
        public bool autoRedirect = true;
        public bool bypassSSLCertificateCheck = true;

        public string downloadFileName;
        public int downloadFileWriteThroughSize;
        public bool passDownloadFileIfExists;

        public SslProtocols sslProtocols;

        public int progressCallbackInterval;
        public Func<wHttpClientContext, long, long?, bool> progressCallback;

        public Action<wHttpClientContext> completeCallback;
        public object arg;


        public HttpStatusCode responseStatusCode;
        public System.Net.Http.Headers.HttpContentHeaders responseContentHeaderMap;
        public System.Net.Http.Headers.HttpResponseHeaders responseHeaderMap;
        public byte[] responseContentBytes;
        public Exception responseException;

        public string responseContentStringUTF8 => getResponseContentAsString(Encoding.UTF8);

        public void clearRequest()
        {
            requestUri = null;
            requestTimeout = 1800000;
            requestUserAgent = null;
            requestHeaderMap = null;
            requestMethod = null;
            requestContent = null;
            requestContentType = null;
            requestExpectContinue = null;
            cookieContainer = null;
            networkCredential = null;
            autoDecompression = true;
            autoRedirect = true;
            downloadFileName = null;
            downloadFileWriteThroughSize = 0;
            passDownloadFileIfExists = false;
            sslProtocols = SslProtocols.None;
            progressCallbackInterval = 0;
            progressCallback = null;
            completeCallback = null;
            arg = null;
        }
        public void clearResponse()
        {
            responseStatusCode = default;
            responseContentHeaderMap = null;
            responseHeaderMap = null;
            responseContentBytes = null;
            responseException = null;
        }
        public void addRequestHeader(string key, string value)
        {
            requestHeaderMap ??= [];
            requestHeaderMap[key] = value;
        }
        public string getResponseContentAsString(Encoding encoding = null)
        {
            if (responseContentBytes == null)
                return "";

            return (encoding ?? Encoding.UTF8).GetString(responseContentBytes);
        }
        public string tryGetFirstResponseHeader(string key)
        {
            if (responseHeaderMap == null)
                return null;

            responseHeaderMap.TryGetValues(key, out IEnumerable<string> values);

            return values?.FirstOrDefault();
        }
    }
}
