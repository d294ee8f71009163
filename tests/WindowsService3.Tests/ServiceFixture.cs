using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;
using IOPath = System.IO.Path;
using File = System.IO.File;

namespace WindowsService3.Tests
{
    /// <summary>
    /// Two stand-in GRBL machines (/dev/ttyACM0, saved as "Laser", and /dev/ttyACM1) and the service
    /// started by mono-service as the README says, from a folder of its own, under a culture that
    /// writes a decimal comma.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A new Guid per fixture gives each test run its own folder, so the copied exe, config and
        /// lock file never collide.
        /// </summary>
        public readonly string Folder = IOPath.Combine(IOPath.GetTempPath(), "ws3-" + Guid.NewGuid().ToString("N"));
        public readonly StandIn Laser = new StandIn("/dev/ttyACM0");
        public readonly StandIn Other = new StandIn("/dev/ttyACM1");
        Process service;

        public ServiceFixture()
        {
            System.IO.Directory.CreateDirectory(Folder);
            File.Copy(IOPath.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindowsService3.exe"), IOPath.Combine(Folder, "WindowsService3.exe"));
            // Every occurrence of value="0" /> in App.config becomes value="1" /> and gains a
            // following MaquinaConocida0 entry mapping /dev/ttyACM0 to Laser.
            File.WriteAllText(IOPath.Combine(Folder, "WindowsService3.exe.config"), File.ReadAllText(IOPath.Combine(Root, "App.config"))
                .Replace("value=\"0\" />", "value=\"1\" />\n    <add key=\"MaquinaConocida0\" value=\"/dev/ttyACM0:Laser\" />"));
            Start();
        }

        public void Start()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Folder + "/lock " + Folder + "/WindowsService3.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = Folder,
            };
            // The shared library from stubs/ is preloaded into the service process, and LANG
            // selects a Spanish locale.
            info.EnvironmentVariables["LD_PRELOAD"] = IOPath.Combine(Root, "stubs/ptyioctl.so");
            info.EnvironmentVariables["LANG"] = "es_ES.UTF-8";
            service = Process.Start(info);
            // Up to 100 attempts 200 ms apart, about 20 seconds in total, before giving up; a
            // refused connection raises SocketException and triggers another try.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 1980).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            throw new Exception("the service did not start");
        }

        public void Stop()
        {
            // SIGTERM is tried first; Kill is used only if the process is still running after 10
            // seconds. The -l lock file is deleted afterwards, so Stop then Start can restart the
            // service in the same folder.
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            if (!service.WaitForExit(10000))
            {
                service.Kill();
            }
            File.Delete(Folder + "/lock");
        }

        public void Dispose()
        {
            Stop();
            Laser.Dispose();
            Other.Dispose();
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder, for example /r/tests/bin/Debug/ to /r/tests/bin to
            // /r/tests, until stubs/grbl_standin.py is found. TrimEnd is needed because
            // GetDirectoryName of a path ending in '/' would return the same folder.
            while (!File.Exists(IOPath.Combine(dir, "stubs/grbl_standin.py")))
            {
                dir = IOPath.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Service")] share one ServiceFixture, created once and
    /// disposed after the last of them.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The stand-in GRBL device of stubs/, with the lines it printed as it took them.
    /// </summary>
    public class StandIn : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public StandIn(string path)
        {
            process = Process.Start(new ProcessStartInfo("python3", "-u " + IOPath.Combine(ServiceFixture.Root, "stubs/grbl_standin.py") + " " + path + " 0.1")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Output arrives on a thread-pool thread, so the list is locked; a null Data marks end
            // of stream and is dropped.
            process.OutputDataReceived += (s, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
            process.BeginOutputReadLine();
            // Waits up to 5 seconds (50 × 100 ms) for the script to create the device path; no
            // error is raised if it never appears.
            for (int i = 0; i < 50 && !File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
        }

        public List<string> Lines
        {
            // Returns a copy, so callers can enumerate it while new lines keep arriving.
            get { lock (lines) { return lines.ToList(); } }
        }

        public void Clear()
        {
            lock (lines) { lines.Clear(); }
        }

        public void WaitFor(Func<List<string>, bool> condition, int seconds = 20)
        {
            DateTime limit = DateTime.Now.AddSeconds(seconds);
            // Each check works on a fresh snapshot, polled every 50 ms; once the limit passes, the
            // assertion fails and lists everything received.
            while (!condition(Lines))
            {
                Assert.True(DateTime.Now < limit, "the machine got: " + string.Join(" | ", Lines));
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(5000);
        }
    }

    /// <summary>
    /// A web client: a WebSocket to 127.0.0.1:1980 that keeps every text frame the service sends.
    /// </summary>
    public class Client : IDisposable
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly BlockingCollection<string> received = new BlockingCollection<string>();
        public readonly List<string> Seen = new List<string>();

        public Client()
        {
            socket.ConnectAsync(new Uri("ws://127.0.0.1:1980"), CancellationToken.None).Wait();
            new Thread(Receive) { IsBackground = true }.Start();
            // Consumes the first Configuracion message here, so tests' own Expect calls start
            // after it.
            Expect("Configuracion");
        }

        void Receive()
        {
            // Fragments are appended until EndOfMessage, so each queued string is one whole frame.
            // Any exception, including the one from Abort in Dispose, ends the thread quietly.
            byte[] buffer = new byte[1 << 20];
            StringBuilder message = new StringBuilder();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage)
                    {
                        received.Add(message.ToString());
                        message.Clear();
                    }
                }
            }
            catch
            {
            }
        }

        public void Send(string text)
        {
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>The next message that starts with the prefix, skipping the others; null if none comes in time.</summary>
        public string Next(string prefix, int milliseconds = 15000)
        {
            DateTime limit = DateTime.Now.AddMilliseconds(milliseconds);
            string message;
            // The timeout is recomputed as the time left, clamped at 0: with 15000 ms and 4000
            // already spent, it waits at most 11000. Skipped messages are consumed but kept in
            // Seen.
            while (received.TryTake(out message, Math.Max(0, (int)(limit - DateTime.Now).TotalMilliseconds)))
            {
                Seen.Add(message);
                if (message.StartsWith(prefix))
                {
                    return message;
                }
            }
            return null;
        }

        public string Expect(string prefix)
        {
            string message = Next(prefix);
            // Shows the last 20 messages seen; with fewer than 20, Skip gets a negative count and
            // skips nothing.
            Assert.True(message != null, "no " + prefix + " in: " + string.Join(" | ", Seen.Skip(Seen.Count - 20)));
            return message;
        }

        public string Ask(string text, string prefix)
        {
            Send(text);
            return Expect(prefix);
        }

        public void Dispose()
        {
            socket.Abort();
        }
    }
}
