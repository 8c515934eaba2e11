/*
 * Runs the game for the tests in two ways. Play starts a world in this process, takes over Console
 * output and advances frames itself, so every line it runs gets its output back. Host starts a
 * separate dotnet process as the host on a free port and gathers its output on a background
 * thread. Joined tests use both and poll across them with time limits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HostGame;
using StandIn;
using Xunit;

// The game's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BazaarLoadout.Tests
{
    // examples/HostGame in this process, as host or joined player: lines typed as a player types
    // them, and what the game prints since the last look.
    internal sealed class Play
    {
        readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Length of output already returned, so New hands back only what came after it.
        /// </summary>
        int read;

        public Play(bool join = false, int port = 0, string folder = null)
        {
            // Passing an earlier Play's folder reuses its saved config; otherwise each Play gets a
            // fresh temp folder.
            Folder = folder ?? Directory.CreateTempSubdirectory().FullName;
            // Console.SetOut is process-wide, so the newest Play captures all output from here on.
            Console.SetOut(output);
            World.Start(join, Folder, port);
            Frames(2);
        }

        public string Folder { get; }

        public string Config => File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "com.brisavo.BazaarLoadout.cfg"));

        public string Run(string line, int frames = 5)
        {
            Lines.Run(line);
            Frames(frames);
            return New();
        }

        public string New()
        {
            string all = output.ToString();
            string text = all.Substring(read);
            read = all.Length;
            return text;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Game.Frame();
            }
        }

        public void Seconds(float seconds)
        {
            // 60 frames to a second, plus one: 2.5 seconds gives 151 frames.
            Frames((int)(seconds * 60) + 1);
        }

        // Frames until the condition holds; a host in another process answers in between.
        public bool Until(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                // Gives up after 15 seconds of wall-clock time and answers false; the 2 ms sleep
                // lets the other process run.
                if (clock.Elapsed > TimeSpan.FromSeconds(15))
                {
                    return false;
                }
                Game.Frame();
                Thread.Sleep(2);
            }
            return true;
        }

        public bool Saw(string text) => Until(() => output.ToString().Contains(text));
    }

    // examples/HostGame as the host, in its own process, on a free port.
    internal sealed class Host : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Host()
        {
            // Port 0 makes the OS choose a free port; it is freed again so the host process can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(World).Assembly.Location);
            start.ArgumentList.Add("host");
            start.ArgumentList.Add(Directory.CreateTempSubdirectory().FullName);
            start.Environment["HOSTGAME_PORT"] = Port.ToString();
            process = Process.Start(start);
            process.OutputDataReceived += (sender, line) =>
            {
                // Output arrives on another thread, so every read and write takes the lock.
                lock (output)
                {
                    output.AppendLine(line.Data);
                }
            };
            process.BeginOutputReadLine();
            Assert.True(Saw("loaded."));
        }

        public int Port { get; }

        public void Type(string line) => process.StandardInput.WriteLine(line);

        public bool Saw(string text)
        {
            // Polls up to 300 times 50 ms, 15 seconds in all.
            for (int i = 0; i < 300 && !Output.Contains(text); i++)
            {
                Thread.Sleep(50);
            }
            return Output.Contains(text);
        }

        public string Output
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        public void Dispose()
        {
            // A second Dispose, as when a test already disposed the host inside its using block,
            // finds the process exited and does nothing.
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
