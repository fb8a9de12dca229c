using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ServiceTests {
  static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/MoaNoteService.exe"));

  static (int code, string output) Run(string file, string args) {
    var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
    using var p = Process.Start(info);
    string output = p.StandardOutput.ReadToEndAsync().Result + p.StandardError.ReadToEnd();
    p.WaitForExit();
    return (p.ExitCode, output);
  }

  [Fact]
  public void NoConfigFails() {
    var (code, output) = Run("mono", "\"" + Exe + "\"");
    Assert.NotEqual(0, code);
    Assert.Contains("Expected service configuration file", output);
  }
}
