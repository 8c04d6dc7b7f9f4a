/*
 * Parallel file downloader with retries and integrity checks. RunAsync throttles DlItem jobs
 * through a semaphore, and each job calls DownloadOneAsync. That method skips files IsValid
 * already accepts; otherwise it streams to a temporary file, checks the SHA1 and only then moves
 * the file into place. Failures of single items are counted and logged rather than thrown, and the
 * caller gets back the number of failed items; only cancellation propagates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PclPglDownloader
{
    /// <summary>一项下载任务：URL、本地路径、可选 SHA1 校验、期望文件大小。</summary>
    public class DlItem
    {
        public string Url;
        public string Path;
        public string Sha1;     // 可为 null
        public long Size = -1;  // -1 表示未知
        /// <summary>
        /// Text used in failure messages; when it is null the path is shown instead.
        /// </summary>
        public string Label;

        public DlItem(string url, string path, string sha1 = null, long size = -1, string label = null)
        {
            Url = url;
            Path = path;
            Sha1 = sha1;
            Size = size;
            Label = label;
        }
    }

    /// <summary>
    /// 多线程下载引擎。
    /// 特点：已存在且大小/哈希校验通过的文件直接跳过；
    /// 先下到 .pgltmp 临时文件，校验通过后再改名。
    /// </summary>
    public static class DownloadEngine
    {
        /// <summary>
        /// threads caps concurrent downloads. progress receives (done, total) after every item,
        /// success or failure, and is called from pool threads.
        /// </summary>
        public static async Task<int> RunAsync(IList<DlItem> items, int threads, Action<string> log, Action<int, int> progress, CancellationToken ct)
        {
            int total = items.Count;
            int done = 0;
            int failed = 0;
            SemaphoreSlim gate = new SemaphoreSlim(threads);
            List<Task> tasks = new List<Task>();
            try
            {
                foreach (DlItem item in items)
                {
                    // Waiting before each task starts pauses the loop once threads jobs are
                    // running, so the jobs are not all created up front.
                    await gate.WaitAsync(ct).ConfigureAwait(false);
                    tasks.Add(Task.Run(async delegate
                    {
                        try
                        {
                            await DownloadOneAsync(item, log, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            // Cancellation is not counted as a failure; it faults the task and
                            // surfaces from WhenAll. A timeout of the shared client is a failure.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref failed);
                            if (log != null) log("失败：" + (item.Label ?? item.Path) + " —— " + ex.Message);
                        }
                        finally
                        {
                            // Release sits in finally so a slot is freed whatever the outcome. The
                            // count comes from Increment, so each progress value is unique and
                            // total is reported exactly once.
                            int d = Interlocked.Increment(ref done);
                            gate.Release();
                            if (progress != null) progress(d, total);
                        }
                    }, ct));
                }
                // Only cancellation can surface here, because other errors were already
                // absorbed inside each task.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            finally
            {
                // Jobs still running when a cancellation ends the loop release the gate as they
                // end, so it is disposed only after them; the cancellation already thrown goes on.
                try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
                gate.Dispose();
            }
            return failed;
        }

        private static async Task DownloadOneAsync(DlItem item, Action<string> log, CancellationToken ct)
        {
            // 已存在且校验通过 → 直接跳过
            if (IsValid(item)) return;

            Directory.CreateDirectory(Path.GetDirectoryName(item.Path));
            // The body goes to path + .pgltmp, so a half-written file never sits at the final
            // path. FileMode.Create overwrites a leftover temp file from an earlier run.
            string tmp = item.Path + ".pgltmp";
            Exception last = null;

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // ResponseHeadersRead streams the body to disk instead of buffering it in
                    // memory. There is no 5xx special case here: any non-success throws and is
                    // retried.
                    using (HttpResponseMessage resp = await Http.Client.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            await src.CopyToAsync(dst, 81920, ct).ConfigureAwait(false);
                        }
                    }
                    // Without a hash, the file is accepted as soon as the copy ends; the expected
                    // size is not checked after download.
                    if (!string.IsNullOrEmpty(item.Sha1))
                    {
                        string got = Sha1Of(tmp);
                        if (!string.Equals(got, item.Sha1, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("SHA1 校验不通过（期望 " + item.Sha1.Substring(0, 8) + "…，实际 " + got.Substring(0, 8) + "…）");
                    }
                    // The stale file that failed IsValid is removed first, because File.Move does
                    // not overwrite an existing target.
                    if (File.Exists(item.Path)) File.Delete(item.Path);
                    File.Move(tmp, item.Path);
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    last = ex;
                    // A timeout of the shared client is retried like any other failure. A failed or
                    // rejected temp file is removed before the next attempt; errors while deleting
                    // it are ignored.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    // Waits 400 ms and then 800 ms between the three attempts.
                    if (attempt < 3) await Task.Delay(400 * attempt, ct).ConfigureAwait(false);
                }
            }
            throw last ?? new Exception("未知错误");
        }

        /// <summary>
        /// Decides whether an existing file can be skipped. Length must match when Size is known,
        /// and the hash must match when Sha1 is given. Without a hash, any non-empty file passes,
        /// and an empty one passes only when Size is exactly 0. For example, with Size -1 and no
        /// Sha1 a 10-byte file is skipped but a 0-byte file is downloaded again. Any I/O error
        /// counts as not valid.
        /// </summary>
        private static bool IsValid(DlItem item)
        {
            try
            {
                if (!File.Exists(item.Path)) return false;
                FileInfo fi = new FileInfo(item.Path);
                if (item.Size > 0 && fi.Length != item.Size) return false;
                if (!string.IsNullOrEmpty(item.Sha1))
                {
                    if (fi.Length == 0) return false; // 空文件不能仅凭哈希跳过
                    return string.Equals(Sha1Of(item.Path), item.Sha1, StringComparison.OrdinalIgnoreCase);
                }
                return fi.Length > 0 || item.Size == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Hashes the whole file and returns 40 lowercase hex characters; callers compare
        /// case-insensitively.
        /// </summary>
        public static string Sha1Of(string file)
        {
            using (SHA1 sha = SHA1.Create())
            using (FileStream fs = File.OpenRead(file))
            {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++)
                    sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
