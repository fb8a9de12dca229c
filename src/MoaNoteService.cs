/*
 * Hosts a Node backend as a Windows service. The constructor loads a JSON config and prepares the
 * log folder, OnStart launches node on server.mjs with settings passed as environment variables,
 * and OnStop asks the backend to quit over standard input. Stdout and stderr lines from the child
 * all go to one log file through Log. The stopping flag links the two paths, because Exited ends
 * the process only while it is false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;

public class MoaNoteService : ServiceBase {
  private Process child;
  private Dictionary<string, object> config;
  private string logPath;
  private bool stopping = false;

  public MoaNoteService(string file) {
    ServiceName = "MoaNoteService";
    CanStop = true;
    AutoLog = true;
    // The config must contain dataRoot, backend, envFile, node and port, and a missing key throws
    // KeyNotFoundException here or in OnStart.
    config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
    logPath = Path.Combine((string)config["dataRoot"], "Logs", "service.log");
    Directory.CreateDirectory(Path.GetDirectoryName(logPath));
  }

  private void Log(string text) {
    // Output events pass null when a stream closes, so null and empty lines are skipped.
    if (string.IsNullOrEmpty(text)) return;
    // The lock serializes appends from the stdout and stderr callbacks, which may run on different
    // threads, and write errors are swallowed so logging never stops the service.
    try { lock (this) File.AppendAllText(logPath, DateTime.Now.ToString("s") + " " + text + Environment.NewLine, Encoding.UTF8); }
    catch { }
  }

  protected override void OnStart(string[] args) {
    string backend = (string)config["backend"];
    string envFile = (string)config["envFile"];
    string node = (string)config["node"];
    ProcessStartInfo info = new ProcessStartInfo(node, "--env-file-if-exists=\"" + envFile + "\" \"" + Path.Combine(backend, "server.mjs") + "\"");
    info.WorkingDirectory = backend;
    info.UseShellExecute = false;
    info.CreateNoWindow = true;
    info.RedirectStandardOutput = true;
    info.RedirectStandardError = true;
    info.RedirectStandardInput = true;
    info.StandardOutputEncoding = Encoding.UTF8;
    info.StandardErrorEncoding = Encoding.UTF8;
    info.EnvironmentVariables["PORT"] = config["port"].ToString();
    info.EnvironmentVariables["HOST"] = "127.0.0.1";
    info.EnvironmentVariables["DATA_DIR"] = Path.Combine((string)config["dataRoot"], "Data");
    info.EnvironmentVariables["MOA_WINDOWS_SERVICE"] = "1";
    child = new Process();
    child.StartInfo = info;
    child.EnableRaisingEvents = true;
    child.OutputDataReceived += (s, e) => Log(e.Data);
    child.ErrorDataReceived += (s, e) => Log(e.Data);
    // Exiting with code 1 ends the whole service process with a failure status.
    child.Exited += (s, e) => { if (!stopping) { Log("Backend exited unexpectedly"); Environment.Exit(1); } };
    child.Start();
    child.BeginOutputReadLine();
    child.BeginErrorReadLine();
    Log("MoaNote background service started");
  }

  protected override void OnStop() {
    // This is set before the child is signalled, so the Exited handler treats the coming exit as
    // expected.
    stopping = true;
    if (child != null && !child.HasExited) {
      try {
        child.StandardInput.WriteLine("stop");
        child.StandardInput.Flush();
        // Waits up to 20000 ms for a graceful exit, then kills the child. An error while writing
        // to stdin also falls back to Kill.
        if (!child.WaitForExit(20000)) child.Kill();
      } catch { try { child.Kill(); } catch { } }
    }
    Log("MoaNote service stopped");
  }

  public static void Main(string[] args) {
    if (args.Length != 1) throw new ArgumentException("Expected service configuration file");
    ServiceBase.Run(new MoaNoteService(args[0]));
  }
}
