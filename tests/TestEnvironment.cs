using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

namespace pGina.Tests
{
    /// <summary>
    /// Gives the whole test run one temporary Mono registry and working folder, set before the
    /// first registry access.
    /// </summary>
    internal static class TestEnvironment
    {
        public const string PluginKeyPath = @"SOFTWARE\pGina3\Plugins\ffd3547a-c950-4ef4-bb0e-b6523965c021";

        static TestEnvironment()
        {
            string root = Path.Combine(Path.GetTempPath(), "pGina.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "registry"));
            Directory.CreateDirectory(Path.Combine(root, "work"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            Environment.CurrentDirectory = Path.Combine(root, "work");
        }

        /// <summary>
        /// Runs the static constructor; call it before touching the registry or the files.
        /// </summary>
        public static void Ensure()
        {
        }

        public static void SetPluginValue(string name, object value)
        {
            SetValue(PluginKeyPath, name, value);
        }

        /// <summary>
        /// Sets a value under HKLM, or deletes it when value is null.
        /// </summary>
        public static void SetValue(string keyPath, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Finds a file of the checkout, searching upwards from the test assembly's folder.
        /// </summary>
        public static string RepositoryFile(string relativePath)
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, relativePath);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new FileNotFoundException(relativePath);
        }
    }

    /// <summary>
    /// Runs a stand-in server from stubs/ on a free loopback port and collects what it prints.
    /// </summary>
    internal class StubServer : IDisposable
    {
        private readonly Process m_process;
        private readonly List<string> m_output = new List<string>();

        protected StubServer(string script, Func<int, string> arguments, int port)
        {
            Port = port == 0 ? TestEnvironment.FreePort() : port;
            var start = new ProcessStartInfo("python3", $"\"{TestEnvironment.RepositoryFile(script)}\" {Port} {arguments(Port)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            m_process = Process.Start(start);
            m_process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    lock (m_output)
                    {
                        m_output.Add(e.Data);
                    }
                }
            };
            m_process.ErrorDataReceived += (sender, e) => { };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
            WaitUntilListening();
        }

        public int Port { get; }

        /// <summary>
        /// The lines printed on stdout so far.
        /// </summary>
        public List<string> Output
        {
            get
            {
                Thread.Sleep(200);
                lock (m_output)
                {
                    return new List<string>(m_output);
                }
            }
        }

        private void WaitUntilListening()
        {
            for (int i = 0; i < 300 && !m_process.HasExited; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            throw new TimeoutException("stand-in did not start");
        }

        public void Dispose()
        {
            if (!m_process.HasExited)
            {
                m_process.Kill();
            }

            m_process.WaitForExit();
            m_process.Dispose();
        }
    }

    /// <summary>
    /// The cloud stand-in (stubs/cloud_stub.py); its output is the audit records it stored.
    /// </summary>
    internal sealed class CloudStub : StubServer
    {
        public const string CustomerKey = "customer-1";
        public const string ApiKey = "api-key-1";

        public CloudStub(string version = "5.3.0", int port = 0)
            : base("stubs/cloud_stub.py", p => $"--customer {CustomerKey}:{ApiKey} --user jane@example.com=jdoe --user \"EXAMPLE\\jane=jane\" --version {version}", port)
        {
        }

        public string Host => $"http://127.0.0.1:{Port}/moas";

        /// <summary>
        /// Points the plugin settings that the clients read at this stand-in.
        /// </summary>
        public CloudStub Configure()
        {
            TestEnvironment.SetPluginValue("Host", Host);
            TestEnvironment.SetPluginValue("CustomerKey", CustomerKey);
            TestEnvironment.SetPluginValue("APIKey", ApiKey);
            return this;
        }
    }
}
