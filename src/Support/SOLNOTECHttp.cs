/*
 * A small http client on System.Net.Http. Link binds it to a base address; getString reads a path
 * below that base and postString posts to an absolute url. Both return the body text of any
 * answer, or null when none came, and leave Answered, Succeeded, Status, Outcome and
 * NoAnswerReason describing that call. Default headers go with every call until cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
  public class SOLNOTECHttp : IDisposable
  {
    public const string cGet = "GET";
    public const string cPost = "POST";

    public Action<string> onConsole = null;
    public Action<string, Exception> onException = null;

    public bool Answered { get; private set; }
    public bool Succeeded { get; private set; }
    public int Status { get; private set; }
    public HttpOutcome Outcome { get; private set; } = HttpOutcome.None;
    public string NoAnswerReason { get; private set; } = string.Empty;

    readonly HttpClient mClient;
    string mContentType = "application/json";

    /// <summary>
    /// acceptAnyCertificate skips the check of the server's certificate; followRedirects lets a
    /// redirect answer be followed to its target.
    /// </summary>
    public SOLNOTECHttp(bool acceptAnyCertificate, bool followRedirects)
    {
      HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = followRedirects };
      if (acceptAnyCertificate)
        handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
      mClient = new HttpClient(handler);
    }

    /// <summary>
    /// Binds the client to baseUrl, with the given timeout and the content type of bodies that
    /// name none.
    /// </summary>
    public void Link(string baseUrl, int timeoutSeconds, string contentType)
    {
      onConsole?.Invoke("SOLNOTECHttp.Link " + baseUrl);
      mClient.BaseAddress = new Uri(baseUrl);
      mClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
      mContentType = contentType;
    }

    /// <summary>
    /// GET of path below the linked base, tried up to attempts times while no answer comes.
    /// </summary>
    public string getString(string path, int attempts)
    {
      string response = send(new HttpRequestMessage(HttpMethod.Get, path));
      for (int attempt = 1; attempt < attempts && !Answered; attempt++)
        response = send(new HttpRequestMessage(HttpMethod.Get, path));
      return response;
    }

    /// <summary>
    /// POST of body to the absolute url, with the extra headers given (may be null).
    /// </summary>
    public string postString(string url, string body, Dictionary<string, string> headers, string contentType)
    {
      HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
      request.Content = new StringContent(body ?? string.Empty, Encoding.UTF8);
      request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(string.IsNullOrEmpty(contentType) ? mContentType : contentType);
      if (headers != null)
        foreach (KeyValuePair<string, string> header in headers)
          request.Headers.TryAddWithoutValidation(header.Key, header.Value);
      return send(request);
    }

    string send(HttpRequestMessage request)
    {
      onConsole?.Invoke("SOLNOTECHttp " + request.Method + " " + request.RequestUri);
      Answered = false;
      Succeeded = false;
      Status = 0;
      NoAnswerReason = string.Empty;
      try
      {
        using (request)
        using (HttpResponseMessage response = mClient.Send(request))
        {
          Answered = true;
          Status = (int)response.StatusCode;
          Succeeded = response.IsSuccessStatusCode;
          Outcome = Succeeded ? HttpOutcome.Succeeded
            : response.StatusCode == HttpStatusCode.TooManyRequests || response.StatusCode == HttpStatusCode.ServiceUnavailable ? HttpOutcome.Later
            : HttpOutcome.Failed;
          return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
      }
      catch (Exception e)
      {
        // The body of an answer that broke off is lost, so the call counts as unanswered.
        Answered = false;
        Succeeded = false;
        Outcome = HttpOutcome.NoAnswer;
        NoAnswerReason = e.Message;
        onConsole?.Invoke("SOLNOTECHttp no answer: " + e.Message);
        // Unreachable servers and timeouts are plain outcomes; anything else is a fault.
        if (!(e is HttpRequestException || e is TaskCanceledException))
          onException?.Invoke("SOLNOTECHttp " + request.RequestUri, e);
        return null;
      }
    }

    public void ClearDefaultHeaders()
    {
      mClient.DefaultRequestHeaders.Clear();
    }

    public void AddAcceptHeader(string mediaType)
    {
      mClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
    }

    public void AddBearerAuthentication(string token)
    {
      mClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public void AddDefaultHeader(string name, string value)
    {
      mClient.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
    }

    /// <summary>
    /// Name and value pairs, one after the other, as an url-encoded form.
    /// </summary>
    public static string form(string[] pairs)
    {
      return string.Join("&", Enumerable.Range(0, pairs.Length / 2)
        .Select(i => Uri.EscapeDataString(pairs[2 * i]) + "=" + Uri.EscapeDataString(pairs[2 * i + 1] ?? string.Empty)));
    }

    public void Dispose()
    {
      mClient.Dispose();
    }
  }
}
