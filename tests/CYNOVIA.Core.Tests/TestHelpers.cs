using System.Collections.Concurrent;
using System.IO.Compression;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CYNOVIA.Core.Tests
{
    /// <summary>A temporary folder removed after the test, and small file helpers.</summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("daldenor_").FullName;

        public string File(string relative, string content = "data")
        {
            string full = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
            System.IO.File.WriteAllText(full, content);
            return full;
        }

        /// <summary>A zip holding top.txt, docs/a.txt and docs/sub/b.txt.</summary>
        public string Zip(string name = "a.zip")
        {
            string zip = System.IO.Path.Combine(Path, name);
            using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
            foreach (var (entry, text) in new[] { ("top.txt", "top"), ("docs/a.txt", "alpha"), ("docs/sub/b.txt", "beta") })
            {
                using var w = new StreamWriter(archive.CreateEntry(entry).Open());
                w.Write(text);
            }
            return zip;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}

namespace CYNOVIA.Core.Tests
{
    using CYNOVIA.Core.Models;

    /// <summary>The loopback FTP and SSH servers that test.sh starts, read from its variables.</summary>
    public static class TestServers
    {
        private static string Env(string name) =>
            Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run the tests through test.sh");

        public static ConnectionProfile Ftp() => new()
        {
            Name = "Test FTP",
            Protocol = FileSystemType.Ftp,
            Host = Env("DALDENOR_FTP_HOST"),
            Port = int.Parse(Env("DALDENOR_FTP_PORT")),
            Username = Env("DALDENOR_FTP_USER"),
            Password = Env("DALDENOR_FTP_PASS")
        };

        public static ConnectionProfile Sftp() => new()
        {
            Name = "Test SFTP",
            Protocol = FileSystemType.Sftp,
            Host = Env("DALDENOR_SSH_HOST"),
            Port = int.Parse(Env("DALDENOR_SSH_PORT")),
            Username = Env("DALDENOR_SSH_USER"),
            PrivateKeyPath = Env("DALDENOR_SSH_KEY"),
            InitialRemotePath = Env("DALDENOR_SFTP_DIR")
        };

        /// <summary>A fresh folder on the server: below the FTP root, or below the SFTP test folder.</summary>
        public static string NewRemoteDir(ConnectionProfile profile) =>
            (profile.Protocol == FileSystemType.Ftp ? "" : profile.InitialRemotePath) + "/t" + Guid.NewGuid().ToString("N")[..8];
    }
}

namespace CYNOVIA.Core.Tests
{
    /// <summary>
    /// A synchronization context that runs every continuation on its one thread, as WPF's
    /// dispatcher does, so a synchronous wait on that thread for async work hangs as in the app.
    /// </summary>
    public sealed class OneThreadContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        /// <summary>Runs the work on a new thread with this context; false when it did not end in time.</summary>
        public static bool Run(Func<Task> work, TimeSpan limit)
        {
            var context = new OneThreadContext();
            Task? task = null;
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(context);
                task = work();
                task.ContinueWith(_ => context._queue.CompleteAdding(), TaskScheduler.Default);
                foreach (var (d, state) in context._queue.GetConsumingEnumerable()) d(state);
            }) { IsBackground = true };
            thread.Start();
            if (!thread.Join(limit)) return false;
            task!.GetAwaiter().GetResult();
            return true;
        }
    }
}
