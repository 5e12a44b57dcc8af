using System;
using System.Threading.Tasks;
using CYNOVIA.Core.VFS;

namespace CYNOVIA.Core.Models
{
    public enum FileOverwriteDecision
    {
        Overwrite,
        OverwriteAll,
        Skip,
        SkipAll,
        Cancel
    }

    /// <summary>
    /// Shared by all items of one operation, so an OverwriteAll or SkipAll answer is reused.
    /// </summary>
    public class TransferConflictContext
    {
        public FileOverwriteDecision? GlobalDecision { get; set; }
    }

    public delegate Task<FileOverwriteDecision> OverwritePromptHandler(FileSystemItem source, string targetPath, IFileSystemProvider targetProvider);

    public enum ErrorActionDecision
    {
        Retry,
        Ignore,
        IgnoreAll,
        Cancel
    }

    /// <summary>
    /// Shared by all items of one operation, so an IgnoreAll answer is reused.
    /// </summary>
    public class ErrorActionContext
    {
        public ErrorActionDecision? GlobalDecision { get; set; }
    }

    public delegate Task<ErrorActionDecision> ErrorPromptHandler(Exception error, FileSystemItem item, string operationName);
}
