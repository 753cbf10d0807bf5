/*
 * A WebSocket client on System.Net.WebSockets.ClientWebSocket. Open returns at once and connects
 * in the background with the request headers as they are at that moment. A connect that fails
 * raises onError and is tried again by itself, after a delay that doubles up to MaxRetryDelay,
 * until the socket is closed. Once open, each text message goes to onMessageReceived. A drop, a
 * close by the server, or SilentSeconds without any message raises onClosed once and ends this
 * socket: the owner makes a new one. Close(false) stops it for good.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
  public class CPLLCWS : IDisposable
  {
    public Action onOpened = null;
    public Action onClosed = null;
    public Action<string> onError = null;
    public Action<string> onMessageReceived = null;
    public Action<string> onConsole = null;
    public Action<string, Exception> onException = null;

    /// <summary>Seconds a connect may take.</summary>
    public int ConnectTimeout = 20;
    /// <summary>Longest wait in seconds between two connect tries.</summary>
    public int MaxRetryDelay = 300;
    /// <summary>Seconds without any message after which the socket counts as closed; 0 waits forever.</summary>
    public int SilentSeconds = 0;
    /// <summary>Connect through a client of its own instead of the one all sockets share.</summary>
    public bool UseOwnClient = false;

    static readonly HttpMessageInvoker sharedClient = new HttpMessageInvoker(new SocketsHttpHandler());

    string mUrl = string.Empty;
    readonly Dictionary<string, string> mHeaders = new Dictionary<string, string>();
    readonly object mLock = new object();
    readonly SemaphoreSlim mSending = new SemaphoreSlim(1, 1);
    CancellationTokenSource mStop = null;
    ClientWebSocket mSocket = null;

    public bool Connected => mSocket?.State == WebSocketState.Open;

    public void Link(string url)
    {
      mUrl = url;
    }

    /// <summary>Used from the next connect on.</summary>
    public void SetRequestHeader(string name, string value)
    {
      lock (mLock)
        mHeaders[name] = value;
    }

    public void Open()
    {
      onConsole?.Invoke("CPLLCWS.Open " + mUrl);
      CancellationTokenSource stop = new CancellationTokenSource();
      lock (mLock)
      {
        mStop?.Cancel();
        mStop = stop;
      }
      Task.Run(() => run(stop.Token));
    }

    async Task run(CancellationToken stop)
    {
      int delay = 1;
      while (!stop.IsCancellationRequested)
      {
        ClientWebSocket socket = new ClientWebSocket();
        socket.Options.CollectHttpResponseDetails = true;
        lock (mLock)
          foreach (KeyValuePair<string, string> header in mHeaders)
            socket.Options.SetRequestHeader(header.Key, header.Value);
        try
        {
          using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop))
          {
            timeout.CancelAfter(TimeSpan.FromSeconds(ConnectTimeout));
            if (UseOwnClient)
              await socket.ConnectAsync(new Uri(mUrl), timeout.Token);
            else
              await socket.ConnectAsync(new Uri(mUrl), sharedClient, timeout.Token);
          }
        }
        catch (Exception e)
        {
          // A refusal's stated reason, such as an expired token, goes with the message.
          IEnumerable<string> reason = null;
          socket.HttpResponseHeaders?.TryGetValue("WWW-Authenticate", out reason);
          socket.Dispose();
          if (stop.IsCancellationRequested)
            return;
          onError?.Invoke(e.Message + (reason == null ? string.Empty : " " + string.Join(" ", reason)));
          try
          {
            await Task.Delay(TimeSpan.FromSeconds(delay), stop);
          }
          catch (OperationCanceledException)
          {
            return;
          }
          delay = Math.Min(Math.Max(1, MaxRetryDelay), delay * 2);
          continue;
        }
        mSocket = socket;
        onOpened?.Invoke();
        await receive(socket, stop);
        socket.Abort();
        if (!stop.IsCancellationRequested)
          onClosed?.Invoke();
        return;
      }
    }

    /// <summary>Hands on text messages until the socket drops, closes, goes silent or is stopped.</summary>
    async Task receive(ClientWebSocket socket, CancellationToken stop)
    {
      byte[] buffer = new byte[8192];
      MemoryStream message = new MemoryStream();
      try
      {
        while (true)
        {
          WebSocketReceiveResult result;
          using (CancellationTokenSource silent = CancellationTokenSource.CreateLinkedTokenSource(stop))
          {
            if (SilentSeconds > 0)
              silent.CancelAfter(TimeSpan.FromSeconds(SilentSeconds));
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), silent.Token);
          }
          if (result.MessageType == WebSocketMessageType.Close)
            return;
          message.Write(buffer, 0, result.Count);
          if (!result.EndOfMessage)
            continue;
          string text = Encoding.UTF8.GetString(message.ToArray());
          message.SetLength(0);
          if (result.MessageType == WebSocketMessageType.Text)
            onMessageReceived?.Invoke(text);
        }
      }
      catch (Exception e)
      {
        onConsole?.Invoke("CPLLCWS ended: " + e.Message);
      }
    }

    public void Send(string message)
    {
      ClientWebSocket socket = mSocket;
      if (socket == null)
        return;
      mSending.Wait();
      try
      {
        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message ?? string.Empty)), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
      }
      finally
      {
        mSending.Release();
      }
    }

    /// <summary>Ends the connection and its connect tries; with reopen a new connect starts.</summary>
    public void Close(bool reopen)
    {
      onConsole?.Invoke("CPLLCWS.Close " + reopen);
      lock (mLock)
      {
        mStop?.Cancel();
        mStop = null;
      }
      mSocket?.Abort();
      if (reopen)
        Open();
    }

    public void Dispose()
    {
      Close(false);
    }
  }
}
