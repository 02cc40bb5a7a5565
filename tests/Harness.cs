using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The launchers that the tests start share one X display, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reaches Launcher.exe's private members by reflection and starts it as a process, against the
/// stand-in update server on a port of this run's own. Expects HOME to be a folder of the run's
/// own: its Mono registry gets the WebView2 value and its certificate store the server's.
/// </summary>
internal static class Harness
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    public static readonly string LauncherExe = Path.Combine(Root, "src", "bin", "Debug", "net48", "Launcher.exe");
    public static readonly string Package = Path.Combine(Root, "stubs", "update-server", "package");
    public static readonly int Port = FreePort();
    public static readonly string Server = "https://localhost:" + Port;
    public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
    public static readonly Type Launcher;

    static Harness()
    {
        // Set before Launcher.exe is loaded, so that its UpdateServerUrl names the stand-in.
        Environment.SetEnvironmentVariable("LMU_TRAINER_UPDATE_SERVER", Server);
        Launcher = Assembly.LoadFrom(LauncherExe).GetType("Launcher");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
        {
            key.SetValue("pv", "120.0.0.0");
            key.Flush();
        }
        // The first start of the server makes its certificate.
        using (new UpdateServer("1.0.0"))
        {
        }
        Run("cert-sync", "--quiet --user \"" + Path.Combine(Root, "stubs", "update-server", "cert.pem") + "\"");
    }

    public static object Call(object target, string name, params object[] arguments)
    {
        MethodInfo method = Launcher.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
        try
        {
            return method.Invoke(target, arguments);
        }
        catch (TargetInvocationException exception)
        {
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            throw;
        }
    }

    public static object NewLauncher()
    {
        return Activator.CreateInstance(Launcher, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { new string[0] }, null);
    }

    /// <summary>Makes one of Launcher.exe's data classes, with the members given as name, value pairs.</summary>
    public static object New(string type, params object[] members)
    {
        object instance = Activator.CreateInstance(Launcher.Assembly.GetType(type), true);
        for (int i = 0; i < members.Length; i += 2)
            Swap(instance, (string)members[i], members[i + 1]);
        return instance;
    }

    public static object Member(object target, string name)
    {
        PropertyInfo property = target.GetType().GetProperty(name);
        return property != null ? property.GetValue(target) : target.GetType().GetField(name).GetValue(target);
    }

    /// <summary>Sets a property or field and returns its former value.</summary>
    public static object Swap(object target, string name, object value)
    {
        object former = Member(target, name);
        PropertyInfo property = target.GetType().GetProperty(name);
        if (property != null)
            property.SetValue(target, value);
        else
            target.GetType().GetField(name).SetValue(target, value);
        return former;
    }

    public static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void Run(string program, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    public static Process Start(string data, string home, string server, params string[] flags)
    {
        var start = new ProcessStartInfo("mono", "\"" + LauncherExe + "\" " + string.Join(" ", flags));
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["LMU_TRAINER_UPDATE_SERVER"] = server;
        return Process.Start(start);
    }

    /// <summary>Starts the launcher and returns the line that the shell it starts writes.</summary>
    public static string RunToShell(string data, string server, params string[] flags)
    {
        string log = Path.Combine(data, "LMU Trainer", "data", "shell.log");
        int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        using (Process launcher = Start(data, Home, server, flags))
        {
            for (int wait = 0; wait < 600 && !launcher.HasExited && (!File.Exists(log) || File.ReadAllLines(log).Length == before); wait++)
                Thread.Sleep(100);
            // Mono can keep the launcher alive after its window has closed.
            if (!launcher.HasExited)
                launcher.Kill();
            launcher.WaitForExit();
        }
        string[] lines = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        Assert.True(lines.Length > before, "The shell was not started.");
        return lines[lines.Length - 1];
    }

    /// <summary>Answers the launcher's dialog with Return until it ends; false when it does not.</summary>
    public static bool EndsWithReturn(Process launcher)
    {
        using (launcher)
        {
            for (int wait = 0; wait < 60; wait++)
            {
                if (launcher.WaitForExit(1000))
                    return true;
                Run("xdotool", "key Return");
            }
            launcher.Kill();
            return false;
        }
    }
}

/// <summary>The stand-in update server, offering the stand-in shell's package folder as a version.</summary>
internal sealed class UpdateServer : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _log = new StringBuilder();

    public UpdateServer(string version)
    {
        var start = new ProcessStartInfo("python3", "\"" + Path.Combine(Harness.Root, "stubs", "update-server", "server.py") + "\" " + Harness.Port + " " + version + " \"" + Harness.Package + "\"");
        start.UseShellExecute = false;
        start.RedirectStandardError = true;
        _process = Process.Start(start);
        _process.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs line) { lock (_log) _log.AppendLine(line.Data); };
        _process.BeginErrorReadLine();
        for (int wait = 0; ; wait++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", Harness.Port))
                    return;
            }
            catch (SocketException) when (wait < 200 && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>The requests that the server has logged.</summary>
    public string Log
    {
        get { lock (_log) return _log.ToString(); }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
