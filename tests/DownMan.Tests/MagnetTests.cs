/*
 * Runs the DownManMagnet executable as a child process, sends it one JSON request on standard
 * input and checks the JSON lines it prints and its exit code. Each test uses a fresh temporary
 * runtime folder holding a DownloadSDK.dll that is plain text, so the component check cannot pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class MagnetTests
{
    private static string[] Run(string runtimeDir, string infoHash, out int exitCode)
    {
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DownManMagnet.exe"))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        // Mono writes the console in the locale's character set.
        start.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
        using (Process process = Process.Start(start))
        {
            // Backslashes in the folder path are doubled so Windows paths stay valid JSON string
            // content.
            process.StandardInput.WriteLine("{\"runtimeDir\":\"" + runtimeDir.Replace("\\", "\\\\") + "\",\"infoHash\":\"" + infoHash + "\"}");
            process.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full output pipe cannot leave
            // both processes waiting.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    private static string RuntimeDir()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "DownloadSDK.dll"), "not the pinned build");
        return folder;
    }

    [Fact]
    public void UnpinnedSdkEndsUnavailableWithoutTorrent()
    {
        string folder = RuntimeDir();
        int exitCode;
        string[] lines = Run(folder, "0123456789abcdef0123456789abcdef01234567", out exitCode);
        Assert.Equal(new[] { "{\"type\":\"unavailable\",\"message\":\"解析组件版本校验失败。\"}", "{\"type\":\"stopped\",\"found\":false}" }, lines);
        Assert.Equal(1, exitCode);
        // The failed component check must leave no resolved.torrent behind in the runtime folder.
        Assert.False(File.Exists(Path.Combine(folder, "resolved.torrent")));
    }

    [Fact]
    public void MalformedInfoHashIsRefused()
    {
        int exitCode;
        // The same hash in uppercase hex is refused with the hash message rather than the
        // component message.
        string[] lines = Run(RuntimeDir(), "0123456789ABCDEF0123456789ABCDEF01234567", out exitCode);
        Assert.Equal(new[] { "{\"type\":\"unavailable\",\"message\":\"磁力链信息哈希无效。\"}", "{\"type\":\"stopped\",\"found\":false}" }, lines);
        Assert.Equal(1, exitCode);
    }
}
