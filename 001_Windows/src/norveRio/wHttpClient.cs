using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace norveRio
{
    public static class wHttpClient
    {
        /// <summary>
        /// domainSet 의 도메인을 차례로 시도해, 응답 상태가 statusAccepted 를 통과하면 멈춘다.
        /// 모두 실패하면 context 에 마지막 응답(또는 예외)이 남는다.
        /// </summary>
        public static async Task<bool> request(string scheme, wDomainSet domainSet, string pathAndQuery, Func<HttpStatusCode, bool> statusAccepted, wHttpClientContext context)
        {
            foreach (string domain in domainSet.getOrder())
            {
                context.requestUri = $"{scheme}://{domain}{pathAndQuery}";

                if (await request(context) && statusAccepted(context.responseStatusCode))
                {
                    domainSet.setSucceeded(domain);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// context.requestUri 로 요청한다. 응답을 받았으면 true (상태 코드는 따지지 않는다).
        /// </summary>
        public static async Task<bool> request(wHttpClientContext context)
        {
            context.clearResponse();

            try
            {
                using HttpClientHandler handler = new HttpClientHandler
                {
                    AutomaticDecompression = context.autoDecompression ? DecompressionMethods.All : DecompressionMethods.None,
                    AllowAutoRedirect = context.autoRedirect,
                    SslProtocols = context.sslProtocols,
                };
                if (context.cookieContainer != null)
                    handler.CookieContainer = context.cookieContainer;
                if (context.networkCredential != null)
                    handler.Credentials = context.networkCredential;
                if (context.bypassSSLCertificateCheck)
                    handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;

                using HttpClient client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                using CancellationTokenSource cts = new CancellationTokenSource(context.requestTimeout);
                // * 메시지를 dispose 하면 본문도 dispose 되어, 호출자가 준 HttpContent 를 다음 도메인에 다시 보낼 수 없다.
                HttpRequestMessage message = new HttpRequestMessage(context.requestMethod ?? (context.requestContent != null ? HttpMethod.Post : HttpMethod.Get), context.requestUri);

                if (context.requestUserAgent != null)
                    message.Headers.TryAddWithoutValidation("User-Agent", context.requestUserAgent);
                if (context.requestExpectContinue.HasValue)
                    message.Headers.ExpectContinue = context.requestExpectContinue;
                if (context.requestHeaderMap != null)
                {
                    foreach (var header in context.requestHeaderMap)
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                message.Content = context.requestContent switch
                {
                    null => null,
                    byte[] bytes => new ByteArrayContent(bytes),
                    HttpContent content => content,
                    _ => new StringContent(context.requestContent.ToString(), wCommon.defaultEncoding),
                };
                if (message.Content != null)
                {
                    string contentType = context.requestContentType
                        ?? (context.requestContent is byte[] ? "application/octet-stream" : "application/x-www-form-urlencoded");
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                }

                using HttpResponseMessage response = await client.SendAsync(message, cts.Token);

                context.responseStatusCode = response.StatusCode;
                context.responseHeaderMap = response.Headers;
                context.responseContentHeaderMap = response.Content.Headers;
                context.responseContentBytes = await response.Content.ReadAsByteArrayAsync(cts.Token);

                context.completeCallback?.Invoke(context);
                return true;
            }
            catch (Exception ex)
            {
                context.responseException = ex;
                return false;
            }
        }
    }
}
