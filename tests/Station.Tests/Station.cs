/*
 * Runs the built programs as separate dotnet processes against a throwaway home folder. Start
 * captures each child's stdout and stderr into one buffer and records the process so Dispose can
 * kill it. StartServer waits for the fixed port to be free, then polls until the port accepts
 * connections. WaitFor turns an early exit or a 30-second timeout into an exception that carries
 * the captured output. All program paths derive from the solution root, found by walking up from
 * the test binaries.
 */
using Xunit;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

// The programs listen on fixed ports, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Station.Tests;

/// <summary>
/// A temporary HOME with the programs started as their own processes from the solution's build
/// output; Dispose ends them and removes the folder.
/// </summary>
public sealed class Station : IDisposable
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// A test binary path containing "/Release/" selects the Release builds of the programs; any
    /// other path selects Debug.
    /// </summary>
    static readonly string Configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
    /// <summary>
    /// Every process started, with its output, in start order; Dispose stops them all.
    /// </summary>
    readonly List<(Process Process, StringBuilder Output)> started = [];

    /// <summary>
    /// Created once per Station under the system temp folder, with a station- prefix.
    /// </summary>
    public string Home { get; } = Directory.CreateTempSubdirectory("station-").FullName;
    // GetFolderPath answers "" for LocalApplicationData until the folder exists.
    public string DataDir => Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName;
    public string CredentialsDir => Path.Combine(DataDir, "MELDANIX Software Works", "MELDANIX RemoteWEB", "Credentials");
    public string RadioSettingsFile => Path.Combine(CredentialsDir, "radio-settings.json");
    public string KeyFile => Path.Combine(CredentialsDir, "gateway-access-key.txt");

    public void WriteRadioSettings(string radioIp = "127.0.0.1", string userId = "operator", string password = "radio-pass")
    {
        Directory.CreateDirectory(CredentialsDir);
        // The $$ raw string keeps single braces literal, so only the doubled-brace holes are
        // filled. The values are inserted exactly as passed.
        File.WriteAllText(RadioSettingsFile, $$"""{"RadioIp":"{{radioIp}}","UserId":"{{userId}}","Password":"{{password}}"}""");
    }

    /// <summary>The radio stand-in on 127.0.0.1 UDP 50001-50003.</summary>
    public Process StartRadio(string userId = "operator", string password = "radio-pass")
    {
        var (process, output) = Start(Dll("stubs/RadioStandIn", "net10.0", "RadioStandIn"), Root, [userId, password], []);
        // The RadioStandIn program counts as ready once its output mentions listening, not when a
        // port opens.
        WaitFor(() => output.ToString().Contains("listening"), process, output, "radio stand-in");
        return process;
    }

    /// <summary>The Host started managed, as the Startup starts it; waits for port 7610.</summary>
    public Process StartHost(params (string Name, string Value)[] environment)
        => StartServer(Dll("TelroRen", "net10.0-windows", "TelroRen"), Path.Combine(Root, "TelroRen"), 7610,
            [("MELDANIX_REMOTE_STARTUP_MANAGED", "1"), .. environment]);

    /// <summary>The Gateway; waits for port 8761.</summary>
    public Process StartGateway()
        => StartServer(Dll("Gateway", "net10.0", "Gateway"), Path.Combine(Root, "Gateway"), 8761, []);

    /// <summary>What a started process has written to stdout and stderr so far.</summary>
    public string OutputOf(Process process) => started.First(s => s.Process == process).Output.ToString();

    public static void Stop(Process process)
    {
        // Kill(true) ends the whole process tree. InvalidOperationException is ignored, so
        // stopping a process that has already ended does not fail.
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        // Waits at most ten seconds; a process still running after that is left as it is.
        process.WaitForExit(10000);
    }

    public void Dispose()
    {
        foreach (var (process, _) in started) Stop(process);
        // An IOException while deleting the temp home, such as from a file still held open, is
        // swallowed so cleanup never fails a test.
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }

    Process StartServer(string dll, string workingDirectory, int port, (string, string)[] environment)
    {
        // A program ended by the test before may still hold the port for a moment.
        SpinWait.SpinUntil(() => !Listening(port), 10000);
        var (process, output) = Start(dll, workingDirectory, [], environment);
        // The program counts as started only once its port accepts a TCP connection.
        WaitFor(() => Listening(port), process, output, Path.GetFileNameWithoutExtension(dll));
        return process;
    }

    (Process, StringBuilder) Start(string dll, string workingDirectory, string[] args, (string Name, string Value)[] environment)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // HOME and XDG_DATA_HOME point the child's per-user folders into the temp home, so the
        // settings files written here are the ones it reads.
        info.Environment["HOME"] = Home;
        info.Environment["XDG_DATA_HOME"] = DataDir;
        info.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        // Caller-supplied variables are applied last, so they override any variable above with the
        // same name.
        foreach (var (name, value) in environment) info.Environment[name] = value;
        var output = new StringBuilder();
        var process = new Process { StartInfo = info };
        // Output and error events arrive on separate threads, so both handlers lock the buffer
        // before appending.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        // Asynchronous reading has to begin after Start, or no data events are raised.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        started.Add((process, output));
        return (process, output);
    }

    static void WaitFor(Func<bool> ready, Process process, StringBuilder output, string name)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!ready())
        {
            // An early exit is reported at once with its output, rather than after the full 30
            // seconds.
            if (process.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException($"{name} did not start:\n{output}");
            Thread.Sleep(100);
        }
    }

    public static bool Listening(int port, string host = "127.0.0.1")
    {
        // A completed TCP connect means something is listening. A refusal raises SocketException
        // and counts as not listening.
        try { using var client = new TcpClient(host, port); return true; }
        catch (SocketException) { return false; }
    }

    static string Dll(string project, string framework, string name)
        => Path.Combine(Root, project, "bin", Configuration, framework, name + ".dll");

    /// <summary>
    /// Walks up from the test binaries to the folder holding Station.slnx. If no ancestor holds it,
    /// Parent becomes null and the loop fails.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Station.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
