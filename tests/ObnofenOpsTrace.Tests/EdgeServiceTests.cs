/*
 * Each test copies the built service executable, and the edge executable from stubs/video-edge,
 * into a new temporary folder. It then starts the service under mono-service with a lock file in
 * that folder and from then on only watches files: logs/service.log for start and stop lines, and
 * logs/edge-stdout.log for what the edge printed. Conditions are polled for up to 20 seconds. The
 * service is stopped with SIGTERM to the pid in service.lock, and a finally block ends anything
 * still running.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

// The ObnofenOpsTraceVideoEdge service run under mono-service from an install folder laid out as in README,
// with the stand-in video edge program (stubs/video-edge) beside it.
public class EdgeServiceTests
{
    private static string LayOut(bool withEntry)
    {
        var dir = Directory.CreateTempSubdirectory("edge-service-").FullName;
        // The name of the folder above the test output folder, such as Debug, so the service is
        // taken from the same build configuration.
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        File.Copy(Path.Combine(SdkHostTests.Root, "002_tools", "src", "ObnofenOpsTrace_Video", "tools", "bin", config, "net48",
            "ObnofenOpsTraceVideoEdgeService.exe"), Path.Combine(dir, "ObnofenOpsTraceVideoEdgeService.exe"));
        var edge = Path.Combine(SdkHostTests.Root, "stubs", "video-edge");
        File.Copy(Path.Combine(edge, "ObnofenOpsTraceVideoEdge.exe"), Path.Combine(dir, "ObnofenOpsTraceVideoEdge.exe"));
        if (withEntry)
            File.Copy(Path.Combine(edge, "dist", "main.cjs"), Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "dist")).FullName, "main.cjs"));
        // mono-service writes its pid to the -l lock file and runs the service from -d; Run
        // returns once the launcher exits while the service keeps running.
        Run("mono-service", $"-l:{dir}/service.lock", $"-d:{dir}", "ObnofenOpsTraceVideoEdgeService.exe");
        return dir;
    }

    private static void Run(string file, params string[] args) =>
        Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })!.WaitForExit();

    private static string Log(string dir, string name)
    {
        var path = Path.Combine(dir, "logs", name);
        // A log not yet written reads as empty, so polling keeps waiting instead of throwing.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    private static void WaitFor(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }

    private static List<int> Started(string dir) =>
        Regex.Matches(Log(dir, "service.log"), @"started pid=(\d+) args=dist\\main\.cjs serve").Select(m => int.Parse(m.Groups[1].Value)).ToList();

    private static bool Alive(int pid)
    {
        // GetProcessById throws ArgumentException once no process has that id.
        try { return !Process.GetProcessById(pid).HasExited; }
        catch (ArgumentException) { return false; }
    }

    private static void Terminate(string dir)
    {
        Run("kill", "-TERM", File.ReadAllText(Path.Combine(dir, "service.lock")).Trim());
        WaitFor(() => Log(dir, "service.log").Contains("service stop"), "service stop");
    }

    // Ends whatever a failed test left running.
    private static void CleanUp(string dir, List<int> edges)
    {
        if (File.Exists(Path.Combine(dir, "service.lock")))
            Run("kill", "-TERM", File.ReadAllText(Path.Combine(dir, "service.lock")).Trim());
        foreach (var pid in edges.Where(Alive))
            Process.GetProcessById(pid).Kill();
    }

    [Fact]
    public void KeepsTheVideoEdgeRunningUntilStopped()
    {
        var dir = LayOut(withEntry: true);
        var edges = new List<int>();
        try
        {
            // Assigning edges inside the condition keeps the newest list visible to the finally
            // block even if the wait times out.
            WaitFor(() => (edges = Started(dir)).Count == 1 && Log(dir, "edge-stdout.log").Contains("VIDEO_EDGE_ROOT="), "the edge");
            Assert.Contains("service start", Log(dir, "service.log"));
            Assert.Contains("VIDEO_EDGE_SERVE=true", Log(dir, "edge-stdout.log"));
            Assert.Matches("VIDEO_EDGE_ROOT=.*ObnofenOpsTrace", Log(dir, "edge-stdout.log"));

            // Killing the edge must make the service start another one, shown by a second start
            // line with a different, live pid.
            Process.GetProcessById(edges[0]).Kill();
            WaitFor(() => (edges = Started(dir)).Count == 2 && Alive(edges[1]), "a new edge");
            Assert.NotEqual(edges[0], edges[1]);

            Terminate(dir);
            // Stopping the service must also end the edge it started.
            Assert.False(Alive(edges[1]));
        }
        finally
        {
            CleanUp(dir, edges);
        }
    }

    [Fact]
    public void LogsAMissingEntry()
    {
        var dir = LayOut(withEntry: false);
        try
        {
            // The message must name the install folder, and no start line may follow it.
            WaitFor(() => Log(dir, "service.log").Contains("missing host or entry under " + dir), "the missing entry");
            Assert.Empty(Started(dir));
            Terminate(dir);
        }
        finally
        {
            CleanUp(dir, []);
        }
    }
}
