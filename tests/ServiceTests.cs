/*
 * Runs the built service end to end under mono-service, with a fresh temp folder as its data root
 * and a different port in each test so tests cannot collide. Start writes the config and launches
 * the service, WaitForLog polls the service log for a line, and Stop signals the process and
 * checks a clean exit and a final "stopped" line. The tests check start-up settings, graceful and
 * forced backend shutdown, backend failure, and missing configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ServiceTests {
  /// <summary>
  /// Four levels above the test binaries' folder; both the service exe and the stub backend paths
  /// are built from it.
  /// </summary>
  static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
  static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/MoaNoteService.exe");

  // Writes a config into a new temp folder and runs the service under mono-service, as for real.
  // A script, when given, becomes the backend's server.mjs. An empty envFile keeps node's warning out.
  static (Process service, string data) Start(int port, string script = null, bool withBackend = true) {
    string data = Directory.CreateTempSubdirectory().FullName, backend = Path.Combine(Root, "stubs/backend");
    // Assigning backend inside the call points the backend setting at the temp folder before
    // server.mjs is written there.
    if (script != null) File.WriteAllText(Path.Combine(backend = data, "server.mjs"), script);
    // Leaving out withBackend drops the backend key altogether, which MissingBackendKeyFails
    // relies on.
    string config = "{\"dataRoot\":\"" + data + "\",\"envFile\":\"/dev/null\",\"node\":\"node\",\"port\":" + port
      + (withBackend ? ",\"backend\":\"" + backend + "\"}" : "}");
    File.WriteAllText(Path.Combine(data, "config.json"), config);
    // --no-daemon keeps the service in this process so its exit code can be read, and -l names the
    // lock file whose pid Stop signals.
    var service = Process.Start("mono-service", $"--no-daemon -l:{data}/service.lock \"{Exe}\" {data}/config.json");
    return (service, data);
  }

  static string Log(string data) {
    string file = Path.Combine(data, "Logs/service.log");
    return File.Exists(file) ? File.ReadAllText(file) : "";
  }

  static string WaitForLog(string data, string text) {
    // Re-reads the whole log every 100 ms for up to 30 seconds.
    for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 30; Thread.Sleep(100)) {
      if (Log(data).Contains(text)) return Log(data);
    }
    throw new TimeoutException(text + " not logged: " + Log(data));
  }

  static int Exit(Process service) {
    Assert.True(service.WaitForExit(60000));
    return service.ExitCode;
  }

  // Sends SIGTERM to the pid in the lock file and returns the seconds until the service exits.
  static double Stop(Process service, string data) {
    var watch = Stopwatch.StartNew();
    // kill with no signal option sends SIGTERM.
    Process.Start("kill", File.ReadAllText(Path.Combine(data, "service.lock")).Trim()).WaitForExit();
    Assert.Equal(0, Exit(service));
    Assert.EndsWith("MoaNote service stopped", Log(data).TrimEnd());
    return watch.Elapsed.TotalSeconds;
  }

  [Fact]
  public void NoConfigFails() {
    using var p = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\"") { RedirectStandardError = true });
    // Stderr is read to the end before waiting, so a full pipe cannot block the child.
    string output = p.StandardError.ReadToEnd();
    Assert.NotEqual(0, Exit(p));
    Assert.Contains("Expected service configuration file", output);
  }

  [Fact]
  public async Task StartPassesSettingsAndLogsOutput() {
    var (service, data) = Start(18081);
    string log = WaitForLog(data, "Listening on 127.0.0.1:18081");
    Assert.Contains("MoaNote background service started", log);
    string answer = await new HttpClient().GetStringAsync("http://127.0.0.1:18081/");
    // The stub backend echoes the settings it received, so this checks that the Data folder and
    // the service flag reached it.
    Assert.Contains(Path.Combine(data, "Data"), answer);
    Assert.Contains("\"MOA_WINDOWS_SERVICE\":\"1\"", answer);
    Stop(service, data);
  }

  [Fact]
  public void StopAsksBackendToQuit() {
    var (service, data) = Start(18082);
    WaitForLog(data, "Listening on");
    Assert.True(Stop(service, data) < 10);
    Assert.Contains("Backend stopped", Log(data));
  }

  [Fact]
  public void StopKillsBackendThatIgnoresIt() {
    var (service, data) = Start(18083, "setInterval(() => {}, 1000); console.log('running');");
    WaitForLog(data, "running");
    // A stop taking at least 19 seconds shows the service waited before killing the backend.
    Assert.True(Stop(service, data) >= 19);
  }

  [Fact]
  public void BackendExitFailsService() {
    // Under Mono, Exited can end the service before a last stderr line is read, hence the delay.
    var (service, data) = Start(18084, "console.error('backend failed'); setTimeout(() => process.exit(3), 2000);");
    // The backend exits with 3, but the service reports its own failure code 1.
    Assert.Equal(1, Exit(service));
    Assert.Matches("backend failed(.|\n)*Backend exited unexpectedly", Log(data));
  }

  [Fact]
  public void MissingBackendKeyFails() {
    var (service, data) = Start(18085, withBackend: false);
    Assert.NotEqual(0, Exit(service));
    Assert.DoesNotContain("started", Log(data));
  }
}
