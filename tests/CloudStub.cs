/*
 * Starts the cloud server program as a child dotnet process on a free loopback port, serving a
 * temporary copy of the account file so tests can edit it freely. The constructor copies the file,
 * picks the port and calls Start, which waits until the port accepts TCP connections. Stop kills
 * the process but keeps the port and file, so a later Start brings back the same endpoint. Dispose
 * stops the process and deletes the copy. Push writes to standard input, which the server sends as
 * an event to every open socket.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLNOTEC.Devices;

// Runs the cloud stand-in on 127.0.0.1, over its own copy of the account file.
sealed class CloudStub : IDisposable
{
  public readonly string AccountPath = Path.GetTempFileName();
  public readonly int Port;
  Process process;

  public CloudStub()
  {
    File.Copy(Path.Combine(Root(), "stubs", "HusqvarnaCloud", "account.json"), AccountPath, true);
    // Port 0 makes the system pick a free port; the listener is stopped at once so the server
    // process can bind that port.
    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    Start();
  }

  static string Root()
  {
    string folder = AppContext.BaseDirectory;
    // Walks up from the test binary folder until a folder holding stubs is found.
    while (!Directory.Exists(Path.Combine(folder, "stubs")))
      folder = Path.GetDirectoryName(folder);
    return folder;
  }

  public void Start()
  {
    // Takes the most recently written build when several configurations or frameworks exist under
    // bin.
    string dll = Directory.GetFiles(Path.Combine(Root(), "stubs", "HusqvarnaCloud", "bin"), "HusqvarnaCloud.dll", SearchOption.AllDirectories)
      .OrderByDescending(File.GetLastWriteTimeUtc).First();
    ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, UseShellExecute = false };
    foreach (string argument in new[] { dll, "--urls", "http://127.0.0.1:" + Port, "--account", AccountPath })
      start.ArgumentList.Add(argument);
    process = Process.Start(start);
    WaitFor(() => { try { using (new TcpClient("127.0.0.1", Port)) return true; } catch (SocketException) { return false; } });
  }

  public void Stop()
  {
    process.Kill();
    process.WaitForExit();
  }

  // Pushes one event line to the open sockets.
  public void Push(string line)
  {
    process.StandardInput.WriteLine(line);
    process.StandardInput.Flush();
  }

  public SOLNOTECHusqvarna Platform()
  {
    return new SOLNOTECHusqvarna { authHost = "http://127.0.0.1:" + Port + "/v1/", apiHost = "http://127.0.0.1:" + Port + "/v1/", wsUrl = "ws://127.0.0.1:" + Port + "/v1" };
  }

  public static bool WaitFor(Func<bool> condition, int seconds = 10)
  {
    // Polls every 100 ms until the condition holds or the deadline passes; the final call decides
    // the result, so a condition that turns true at the deadline still counts.
    for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < end;)
      Thread.Sleep(100);
    return condition();
  }

  public void Dispose()
  {
    Stop();
    File.Delete(AccountPath);
  }
}
