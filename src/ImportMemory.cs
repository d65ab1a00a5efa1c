using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// The pending import of one card, kept on disk until its operation ends.
internal static class ImportMemory
{
    /// <summary>
    /// Serialises writes against the read-compare-delete in Forget within this process.
    /// </summary>
    static readonly object Sync = new object();

    public static string Write(string path, Dictionary<string, object> record)
    {
        string text = Cloud.Json.Serialize(record);
        lock (Sync) DesktopQueueStore.AtomicWrite(path, text);
        return text;
    }

    public static string Read(string path)
    {
        // A null path, a missing file or a missing folder all mean "no record" and return null.
        try { return path == null ? null : File.ReadAllText(path, Encoding.UTF8); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    // A newer import written meanwhile is kept.
    public static void Forget(string path, string text)
    {
        // The read and the delete happen under the same lock, so a Write cannot slip in between
        // them.
        lock (Sync) if (text != null && Read(path) == text) File.Delete(path);
    }

    /// <summary>
    /// Exercises write, overwrite and compare-delete in a throwaway folder. Returns 2 as its check
    /// count.
    /// </summary>
    public static int Verify()
    {
        // The folder is never created here, so the first Read goes through the
        // DirectoryNotFoundException path.
        string folder = Path.Combine(Path.GetTempPath(), "yl-import-" + Guid.NewGuid().ToString("N")), path = Path.Combine(folder, "import.json");
        try
        {
            if (Read(path) != null) throw new Exception("没有导入记录时读到内容");
            string first = Write(path, Cloud.Body("request_key", "a"));
            string second = Write(path, Cloud.Body("id", "b", "request_key", "a"));
            if (Read(path) != second) throw new Exception("导入记录未更新");
            Forget(path, first);
            if (Read(path) != second) throw new Exception("旧导入结束删除了新的导入记录");
            Forget(path, second);
            if (Read(path) != null) throw new Exception("导入结束后记录未删除");
            return 2;
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }
}
