/*
 * Runs as a Windows service that keeps a child host process alive, launching the bundled
 * executable with a script entry point and the "serve" argument. OnStart starts a background
 * watcher thread that checks every three seconds and restarts the child if it is absent or has
 * exited. OnStop sets the stopping flag, kills the child and waits up to eight seconds for the
 * watcher. StartChild builds the child's environment from machine-level variables and from files
 * found under the install directory, and copies the child's stdout and stderr line by line into
 * log files. All logging goes to a logs folder beside the service assembly, and logging failures
 * are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

sealed class EdgeService : ServiceBase {
    private Process child;
    /// <summary>
    /// Marked volatile so the watcher thread sees the value OnStop writes.
    /// </summary>
    private volatile bool stopping;
    private Thread watcher;
    public EdgeService() { ServiceName = "ObnofenOpsTraceVideoEdge"; CanStop = true; AutoLog = true; }
    public static void Main() { ServiceBase.Run(new EdgeService()); }
    private static string InstallDir() { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
    protected override void OnStart(string[] args) { stopping = false; Log("service start"); watcher = new Thread(Watch); watcher.IsBackground = true; watcher.Start(); }
    /// <summary>
    /// The flag is set before the kill so the watcher loop can end at its next check instead of
    /// starting the child again.
    /// </summary>
    protected override void OnStop() { stopping = true; KillChild(); if (watcher != null) watcher.Join(8000); Log("service stop"); }
    /// <summary>
    /// An exception from a start attempt is logged, and the loop tries again after the same
    /// three-second pause.
    /// </summary>
    private void Watch() { while (!stopping) { try { if (child == null || child.HasExited) StartChild(); } catch (Exception ex) { Log("watch: " + ex.Message); } Thread.Sleep(3000); } }
    private void StartChild() {
        KillChild();
        string dir = InstallDir(); string exe = Path.Combine(dir, "ObnofenOpsTraceVideoEdge.exe");
        string mainCjs = Path.Combine(dir, "dist", "main.cjs"); string mainJs = Path.Combine(dir, "dist", "main.js");
        // When both entry files exist, main.cjs wins. The relative path resolves against
        // WorkingDirectory.
        string rel = File.Exists(mainCjs) ? "dist\\main.cjs" : "dist\\main.js";
        if (!File.Exists(exe) || (!File.Exists(mainCjs) && !File.Exists(mainJs))) { Log("missing host or entry under " + dir); return; }
        string root = Environment.GetEnvironmentVariable("VIDEO_EDGE_ROOT", EnvironmentVariableTarget.Machine);
        // If the machine variable is unset, the root is D:\ObnofenOpsTrace when a D: drive exists,
        // otherwise ObnofenOpsTrace under the common application data folder.
        if (string.IsNullOrEmpty(root)) root = Directory.Exists("D:\\") ? "D:\\ObnofenOpsTrace" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObnofenOpsTrace");
        var psi = new ProcessStartInfo();
        psi.FileName = exe; psi.Arguments = rel + " serve"; psi.WorkingDirectory = dir; psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        psi.EnvironmentVariables["VIDEO_EDGE_SERVE"] = "true"; psi.EnvironmentVariables["VIDEO_EDGE_DRAIN"] = "true"; psi.EnvironmentVariables["VIDEO_EDGE_ROOT"] = root;
        string sdk = Environment.GetEnvironmentVariable("HIKVISION_SDK_PATH", EnvironmentVariableTarget.Machine);
        if (string.IsNullOrEmpty(sdk) && Directory.Exists("C:\\HikvisionSDK")) sdk = "C:\\HikvisionSDK";
        if (!string.IsNullOrEmpty(sdk)) psi.EnvironmentVariables["HIKVISION_SDK_PATH"] = sdk;
        string host = Path.Combine(dir, "sdk-host", "HikvisionSdkHost.exe");
        if (File.Exists(host)) psi.EnvironmentVariables["HIKVISION_SDK_HOST_PATH"] = host;
        string toolFfmpeg = Path.Combine(dir, "tools", "ffmpeg.exe");
        string toolFfprobe = Path.Combine(dir, "tools", "ffprobe.exe");
        // A bundled tool overrides the machine variable. If neither is present, the child keeps
        // whatever value it inherits.
        string ffmpeg = File.Exists(toolFfmpeg) ? toolFfmpeg : Environment.GetEnvironmentVariable("FFMPEG_PATH", EnvironmentVariableTarget.Machine);
        string ffprobe = File.Exists(toolFfprobe) ? toolFfprobe : Environment.GetEnvironmentVariable("FFPROBE_PATH", EnvironmentVariableTarget.Machine);
        if (!string.IsNullOrEmpty(ffmpeg)) psi.EnvironmentVariables["FFMPEG_PATH"] = ffmpeg;
        if (!string.IsNullOrEmpty(ffprobe)) psi.EnvironmentVariables["FFPROBE_PATH"] = ffprobe;
        child = Process.Start(psi);
        if (child == null) { Log("Process.Start returned null"); return; }
        child.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) Append("edge-stdout.log", e.Data); };
        child.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) Append("edge-stderr.log", e.Data); };
        child.BeginOutputReadLine(); child.BeginErrorReadLine(); Log("started pid=" + child.Id + " args=" + rel + " serve");
    }
    /// <summary>
    /// The field is set to null before the kill, so it reads as empty even if Kill or Dispose
    /// throws. Errors from both calls are ignored.
    /// </summary>
    private void KillChild() { Process local = child; child = null; if (local == null) return; try { if (!local.HasExited) { local.Kill(); local.WaitForExit(8000); } } catch {} try { local.Dispose(); } catch {} }
    private void Log(string message) { Append("service.log", DateTime.Now.ToString("o") + " " + message); }
    /// <summary>
    /// The logs directory is created on every append, and any IO failure silently drops the line.
    /// </summary>
    private void Append(string name, string line) { try { string logs = Path.Combine(InstallDir(), "logs"); Directory.CreateDirectory(logs); File.AppendAllText(Path.Combine(logs, name), line + Environment.NewLine); } catch {} }
}
