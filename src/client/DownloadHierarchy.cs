/*
 * Groups queued downloads by the cloud folder they came from. A job's Directory is a slash path
 * that ends in the file name, so SourceDirectory strips the last segment to get the folder. Filter
 * keeps the jobs under a folder subtree, and Parent walks one level up for navigation. Verify runs
 * three self-checks and returns how many there are.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class DownloadHierarchy {
    public static string SourceDirectory(QueueJob job) {
        string directory = job.Directory ?? "";
        // A null or relative path has no source folder, so it yields "", the root.
        if (!directory.StartsWith("/", StringComparison.Ordinal)) return "";
        int index = directory.LastIndexOf('/');
        // "/course/a/same.bin" gives "/course/a", while "/root.bin" has its slash at index 0 and
        // gives "".
        return index > 0 ? directory.Substring(0, index) : "";
    }

    public static string Label(QueueJob job) {
        return "你的空间" + SourceDirectory(job);
    }

    public static QueueJob[] Filter(IEnumerable<QueueJob> jobs, string directory) {
        if (string.IsNullOrEmpty(directory)) return jobs.ToArray();
        return jobs.Where(job => {
            string source = SourceDirectory(job);
            // The added "/" makes "/course" match "/course/a" but not "/courses/a".
            return source == directory || (directory != "" && source.StartsWith(directory + "/", StringComparison.Ordinal));
        }).ToArray();
    }

    /// <summary>
    /// "" is the root, so it returns null because there is nothing above it; "/course" gives "".
    /// </summary>
    public static string Parent(string directory) {
        if (string.IsNullOrEmpty(directory)) return null;
        int index = directory.LastIndexOf('/');
        return index > 0 ? directory.Substring(0, index) : "";
    }

    public static int Verify() {
        var first = new QueueJob { Name = "same.bin", Directory = "/course/a/same.bin" };
        var second = new QueueJob { Name = "same.bin", Directory = "/other/b/same.bin" };
        // Files with the same name from different folders must get different labels.
        if (Label(first) == Label(second)) throw new Exception("不同来源同名文件无法区分");
        if (!object.ReferenceEquals(Filter(new[] { first, second }, "/course").Single(), first)) throw new Exception("目录筛选丢失来源层级");
        if (SourceDirectory(new QueueJob { Directory = "/root.bin" }) != "" || Parent("/course/a") != "/course") throw new Exception("来源目录父级错误");
        return 3;
    }
}
