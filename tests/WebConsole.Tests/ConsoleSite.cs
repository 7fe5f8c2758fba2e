using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using EMCore.Tests;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Stubs.VCenter;

namespace WebConsole.Tests
{
    /// <summary>
    /// The web console as it runs here: the EM's client API served from this process over
    /// loopback behind its licence check (EMCore.Tests' EmHost), the vCenter stand-in, and a copy
    /// of the 005 site (with the sign-in stand-in its build puts into bin/) under
    /// fastcgi-mono-server4 behind nginx, configured by 005's nginx.conf; the registry points the
    /// console at the EM.
    /// </summary>
    public sealed class ConsoleSite : IDisposable
    {
        private const string LogName = "Cyleno Virtualization Extensions";
        private const string ProductKey = @"SOFTWARE\Cyleno\Cyleno Virtualization Extensions for VMware";
        private readonly List<Process> m_processes = new List<Process>();
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "webconsole-" + Guid.NewGuid().ToString("N"));
        internal readonly EmHost Em;
        public readonly int VCenterPort;
        public readonly string Url;

        public ConsoleSite()
        {
            Directory.CreateDirectory(m_root);
            // The machine's registry (Mono keeps it in files) is shared by every test run here: this
            // process and the site keep theirs apart.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_root, "registry"));
            Em = new EmHost();
            // The registration ProductEventLogInstaller makes (Mono's EventLogInstaller does not install).
            EventLog.CreateEventSource(new EventSourceCreationData(LogName, LogName));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                key.SetValue("LicenseServer", "127.0.0.1");
                key.SetValue("LicenseServerPort", Em.Port, RegistryValueKind.DWord);
            }

            Environment.SetEnvironmentVariable("VIM_SDK_SCHEME", "http");
            // The connector takes ports below 32767.
            for (VCenterPort = FreePort(); VCenterPort >= 32767; VCenterPort = FreePort(new Random().Next(10000, 32767)))
            {
            }
            new VCenterServer(Inventory.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inventory.xml"))).Start(VCenterPort);

            string project = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(project, "Cyleno.Ves.UI")))
                project = Path.GetDirectoryName(project.TrimEnd('/'));
            project = Path.Combine(project, "Cyleno.Ves.UI");
            string site = Path.Combine(m_root, "site");
            Copy(Path.Combine(project, "site"), site);
            Directory.CreateDirectory(Path.Combine(m_root, "obj"));
            int http = FreePort(), fastcgi = FreePort();
            File.WriteAllText(Path.Combine(m_root, "nginx.conf"), File.ReadAllText(Path.Combine(project, "nginx.conf"))
                .Replace("127.0.0.1:8080", "127.0.0.1:" + http).Replace("127.0.0.1:9000", "127.0.0.1:" + fastcgi));
            Start("fastcgi-mono-server4", "/applications=/:" + site + "/ /socket=tcp:127.0.0.1:" + fastcgi);
            Start("nginx", "-p " + m_root + "/ -c nginx.conf -e stderr");
            Url = "http://127.0.0.1:" + http + "/";
            using (var client = new HttpClient())
                for (int i = 0; ; i++)
                {
                    try
                    {
                        if (client.GetAsync(Url + "JayrockHandler.ashx").Result.StatusCode == HttpStatusCode.MethodNotAllowed)
                            break;
                    }
                    catch (AggregateException) when (i < 120)
                    {
                    }
                    Thread.Sleep(500);
                }
        }

        private static int FreePort(int port = 0)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                return int.MaxValue;
            }
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        private void Start(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = m_root };
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            m_processes.Add(process);
        }

        /// <summary>A browser of the console: its own cookies, so its own ASP.NET session.</summary>
        public HttpClient NewClient()
        {
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };
        }

        /// <summary>A browser logged in through WinLogin.aspx with the Windows identity of the site's process.</summary>
        public HttpClient LoggedIn()
        {
            HttpClient client = NewClient();
            string reply = client.GetStringAsync("WinLogin.aspx").Result;
            if (reply != "{success: true}")
                throw new InvalidOperationException(reply);
            return client;
        }

        /// <summary>Posts a JSON-RPC call as the site's client does: the request text is the first form field.</summary>
        public static JObject Call(HttpClient client, string method, params object[] args)
        {
            string request = new JObject { { "id", 1 }, { "method", method }, { "params", JArray.FromObject(args) } }.ToString();
            return Post(client, request);
        }

        public static JObject Post(HttpClient client, string request)
        {
            var form = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("data", request) });
            return JObject.Parse(client.PostAsync("JayrockHandler.ashx", form).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>The call's result; a JSON-RPC error fails with its text.</summary>
        public static JToken Result(HttpClient client, string method, params object[] args)
        {
            JObject reply = Call(client, method, args);
            if (reply["error"] != null)
                throw new InvalidOperationException(reply["error"].ToString());
            return reply["result"];
        }

        public void Dispose()
        {
            foreach (Process process in m_processes)
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(m_root, true);
        }
    }
}
