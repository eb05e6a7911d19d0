// Stand-in piece shared by the matchmaker and relay stand-in and the Play Games stand-in: state that
// every running copy on this machine sees (JSON files in the folder NETSTUB_DIR, default
// <temp>/netstub, locked while used), and datagrams between the copies over loopback
// (NETSTUB_ADDRESS, default this machine's loopback address).
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace UnityEngine.Networking
{
    public static class LocalNet
    {
        static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true };

        public static string Folder
        {
            get { return Environment.GetEnvironmentVariable("NETSTUB_DIR") ?? Path.Combine(Path.GetTempPath(), "netstub"); }
        }

        public static IPAddress Address
        {
            get { return IPAddress.Parse(Environment.GetEnvironmentVariable("NETSTUB_ADDRESS") ?? IPAddress.Loopback.ToString()); }
        }

        /// <summary>Reads the state in a file under its lock, lets use act on it, and writes it back when asked.</summary>
        public static R Use<T, R>(string file, bool write, Func<T, R> use) where T : new()
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, file);
            using (Lock(path + ".lock"))
            {
                var state = File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), json) : new T();
                var result = use(state);
                if (write) File.WriteAllText(path, JsonSerializer.Serialize(state, json));
                return result;
            }
        }

        static FileStream Lock(string path)
        {
            while (true)
            {
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { Thread.Sleep(1); }
            }
        }

        public static bool Alive(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return false; }
        }
    }

    /// <summary>A datagram socket of this copy, bound on the loopback address.</summary>
    public class LocalSocket : IDisposable
    {
        readonly UdpClient udp;

        public LocalSocket(int port = 0) { udp = new UdpClient(new IPEndPoint(LocalNet.Address, port)); }

        public int Port { get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; } }

        public void Send(string address, int port, byte[] data) { udp.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(address), port)); }

        public bool Receive(out int port, out byte[] data)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            data = udp.Available > 0 ? udp.Receive(ref from) : null;
            port = from.Port;
            return data != null;
        }

        public void Dispose() { udp.Dispose(); }
    }
}
