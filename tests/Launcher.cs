/*
 * Runs the launcher for tests against a LauncherServer on a free loopback port, using a copy of
 * the build's data folder and a separate data folder of its own. The constructor copies the data
 * and starts the server, then Start resets the static Player and PlayerPrefs state and loads the
 * scene. Helpers drive the UI through Player.Command text commands. Dispose stops both the scene
 * and the server and deletes both folders. Because Player state is static, the assembly attribute
 * runs tests one at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The launcher as the start runs it: its own server replacement on a free loopback port,
/// with a copy of the server's data, and its own data folder.</summary>
public sealed class Launcher : IDisposable
{
    public readonly LauncherServer server;
    public readonly string data, serverData;
    public LauncherScene scene;

    public Launcher(string dataFolder = null, double tokenLifetime = 3600)
    {
        // The Guid's "N" format has no hyphens, and the server's copy sits beside this folder with
        // a "-server" suffix.
        data = dataFolder ?? Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        serverData = data + "-server";
        Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), serverData);
        // Port 0 lets the OS choose a free port, and the listener is stopped so the server can
        // bind that port.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        server = new LauncherServer(port, serverData, tokenLifetime);
        server.Start();
        Start();
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // The source prefix and separator are stripped, so ".../data/a/b.json" becomes
            // "a/b.json" under the target.
            string target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    /// <summary>A start of the launcher on the data folder, as the README's start does.</summary>
    public void Start()
    {
        // These statics outlive a Stop, so each start resets them first.
        Player.quitting = false;
        Player.dataPath = data;
        Player.version = "1.0.0";
        PlayerPrefs.Reload();
        Directory.CreateDirectory(data);
        scene = LauncherScene.Load(server.BaseUrl);
    }

    /// <summary>A new start with no saved licence, since the licence server refuses to validate it.</summary>
    public void RestartPastLicence()
    {
        // The key is saved as deleted before Stop, so the next Start finds no licence.
        PlayerPrefs.DeleteKey("license");
        PlayerPrefs.Save();
        Stop();
        Start();
        PastLicence();
    }

    public void Stop()
    {
        UnityEngine.Object.Destroy(scene.root);
        // Object.Destroy is deferred, so a frame is run before any later Start.
        Player.Frame();
        BorderlessWindow.framed = true;
    }

    public string Do(params string[] commands)
    {
        var output = new StringWriter();
        // All commands write to one writer, so the output of each one is concatenated in order.
        foreach (var c in commands) Player.Command(c, output);
        return output.ToString();
    }

    public string Screen => Player.Screen();
    public T Find<T>(string name) => Player.Find(name).GetComponent<T>();
    public string Apps => Path.Combine(data, "Apps");

    public void SignIn(string email = "ana@example.com", string password = "secret") =>
        Do("type EmailField " + email, "type PasswordField " + password, "click LoginButton");

    /// <summary>Past the licence check as a successful activation leaves it.</summary>
    public void PastLicence()
    {
        SignIn();
        var licence = new LicenseDTO { id = "lic-1", licenseActivationId = "act-1", machineName = "lab-1", machineIdentity = "m-1" };
        LicenseManager.Instance.SaveLicense(licence);
        SessionManager.instance.SetCurrentLicense(licence);
        Do("wait 0.3");
    }

    public void Until(Func<bool> condition, double seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The message carries the current screen text to show what the UI was doing.
            if (DateTime.UtcNow > end) throw new TimeoutException(Screen);
            Do("wait 0.05");
        }
    }

    public void Dispose()
    {
        Stop();
        server.Stop();
        // This also deletes a dataFolder that the caller passed in.
        Directory.Delete(data, true);
        Directory.Delete(serverData, true);
    }
}
