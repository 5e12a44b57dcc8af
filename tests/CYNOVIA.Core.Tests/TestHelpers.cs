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
