/*
 * Loads Word packages from a path or byte array into memory and opens them read-only or for
 * editing. When opening fails on an unsupported compression method, the archive is re-zipped and
 * opened again. Editable packages are wrapped in WritableDocx, whose Commit passes the saved bytes
 * to AtomicReplace. AtomicReplace writes a temp file beside the target and swaps it in, retrying
 * while the target is locked; SweepStaleTemp clears leftovers of that temp naming.
 */
using DocumentFormat.OpenXml.Packaging;
using SharpCompress.Archives.Zip;

namespace Dorroza.NorraTo;

public static class DocxIo
{
    public static WordprocessingDocument Open(string path)
    {
        var bytes = ReadAllBytesShared(path);
        return Open(bytes);
    }

    public static WordprocessingDocument Open(byte[] bytes)
    {
        try
        {
            return WordprocessingDocument.Open(new MemoryStream(bytes), false);
        }
        catch (Exception ex) when (IsUnsupportedCompression(ex))
        {
            // Normalize rewrites every file entry with standard Deflate, then opening is tried
            // once more; a second failure is not caught.
            var normalized = Normalize(bytes);
            return WordprocessingDocument.Open(new MemoryStream(normalized), false);
        }
    }

    public static WritableDocx OpenWritable(string path)
        => OpenWritableStream(ReadAllBytesShared(path), path);

    public static WritableDocx OpenWritableBytes(byte[] bytes)
        => OpenWritableStream(bytes, null);

    /// <summary>把字节复制到内存流后以可读写方式打开 OpenXML 包；无路径时包只存在于内存中。</summary>
    private static WritableDocx OpenWritableStream(byte[] bytes, string? path)
    {
        // The bytes are written into an empty, expandable MemoryStream rather than wrapping the
        // array, because edits can make the package larger than the input.
        var ms = new MemoryStream();
        ms.Write(bytes, 0, bytes.Length);
        ms.Position = 0;
        try
        {
            return new WritableDocx(
                WordprocessingDocument.Open(ms, true, new OpenSettings { AutoSave = false }),
                ms, path);
        }
        catch (Exception ex) when (IsUnsupportedCompression(ex))
        {
            // The first stream is released before a new one is built from the re-packed bytes; the
            // same path is kept for Commit.
            ms.Dispose();
            var normalized = Normalize(bytes);
            var ms2 = new MemoryStream();
            ms2.Write(normalized, 0, normalized.Length);
            ms2.Position = 0;
            return new WritableDocx(
                WordprocessingDocument.Open(ms2, true, new OpenSettings { AutoSave = false }),
                ms2, path);
        }
    }

    /// <summary>共享读整个文件字节（允许其它程序同时读写该文件）。</summary>
    private static byte[] ReadAllBytesShared(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            return ms.ToArray();
        }
        catch (Exception ex)
        {
            // Any read failure, such as a missing file or denied access, reaches the caller as an
            // InvalidParams RPC error with the original message.
            throw new Rpc.RpcException(Rpc.RpcErrorCodes.InvalidParams, $"读取文件失败：{ex.Message}");
        }
    }

    /// <summary>原子写回：先写同目录临时文件，再用 File.Replace 覆盖原文件（目标不存在时直接移动）；
    /// 目标被占用时重试，失败则删除临时文件并抛出。</summary>
    internal static void AtomicReplace(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full) ?? ".";
        // The temp file sits in the same directory so Replace and Move stay on one volume. Its
        // name looks like ".report.docx.dorroza-1a2b3c4d.tmp", which is the pattern
        // SweepStaleTemp matches.
        var tmp = Path.Combine(dir, $".{Path.GetFileName(full)}.dorroza-{Guid.NewGuid().ToString("N")[..8]}.tmp");
        try
        {
            File.WriteAllBytes(tmp, bytes);
            WithLockRetry(() =>
            {
                if (File.Exists(full))
                {
                    // Replace moves the finished temp file over the existing target without
                    // keeping a backup, so the target changes only once the new bytes are fully
                    // written.
                    File.Replace(tmp, full, null);
                }
                else
                {
                    File.Move(tmp, full);
                }
            });
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>仅重试 IO 占用与访问拒绝（例如 Word 短暂占用），其它异常直接抛出。</summary>
    private static void WithLockRetry(Action action)
    {
        // Sleeps grow by 100 ms per failed try (100, 200, 300, 400, 500), so about 1.5 s passes
        // before the sixth failure becomes an RpcException.
        const int attempts = 6;
        for (var i = 1; ; i++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && i < attempts)
            {
                // Word 仍占用目标文件：退避后重试
                System.Threading.Thread.Sleep(100 * i);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new Rpc.RpcException(
                    Rpc.RpcErrorCodes.InvalidParams, $"保存失败：目标文件可能被 Word 或其它程序占用，多次重试仍无法写入。请关闭正在打开该文档的程序后重试。（{ex.Message}）");
            }
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) { File.Delete(path); } } catch { }
    }

    /// <summary>清掉该文件所在目录下残留的临时件（文件名匹配 .文件名.dorroza-*.tmp）。</summary>
    internal static void SweepStaleTemp(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // The search pattern is built from the target's own file name, so temp files belonging
            // to other documents in the directory are left alone.
            foreach (var f in Directory.EnumerateFiles(Path.GetDirectoryName(full) ?? ".", $".{Path.GetFileName(full)}.dorroza-*.tmp"))
            {
                TryDelete(f);
            }
        }
        catch { }
    }

    // 用 SharpCompress 读出各部件（可解 Deflate64 等 .NET 不支持的压缩方法），
    // 再用 System.IO.Compression 按标准 Deflate 重新打包。
    private static byte[] Normalize(byte[] input)
    {
        using var src = new MemoryStream(input);
        using var archive = ZipArchive.Open(src);
        using var outMs = new MemoryStream();
        // leaveOpen keeps outMs usable after the writer is disposed; disposing the writer at the
        // end of this block writes the zip directory, so ToArray must come after it.
        using (var zw = new System.IO.Compression.ZipArchive(outMs, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            foreach (var entry in archive.Entries)
            {
                // Directory entries and entries with no name are dropped; every other entry keeps
                // its name.
                if (entry.IsDirectory || entry.Key is null) continue;
                using var ws = zw.CreateEntry(entry.Key, System.IO.Compression.CompressionLevel.Optimal).Open();
                using var s = entry.OpenEntryStream();
                s.CopyTo(ws);
            }
        }
        return outMs.ToArray();
    }

    /// <summary>沿异常链查找“不支持的压缩方法”类错误，用于判断是否走 Normalize 兜底。</summary>
    private static bool IsUnsupportedCompression(Exception ex)
    {
        for (var e = (Exception?)ex; e is not null; e = e.InnerException)
        {
            // Detection works by message text along the whole InnerException chain, so it depends
            // on the zip libraries' wording.
            if (e.Message.Contains("unsupported compression", StringComparison.OrdinalIgnoreCase)
                || e.Message.Contains("compression method", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>基于内存流的可读写 OpenXML 包。Commit 原子写回原路径，CommitToBytes 返回字节；
/// Dispose 只释放内存资源，不碰磁盘。</summary>
public sealed class WritableDocx : IDisposable
{
    private readonly MemoryStream _stream;
    private readonly string? _path;
    private bool _committed;

    public WordprocessingDocument Doc { get; }

    internal WritableDocx(WordprocessingDocument doc, MemoryStream stream, string? path)
    {
        Doc = doc;
        _stream = stream;
        _path = path;
    }

    public void Commit()
    {
        // Packages opened from bytes have no path and can only be committed with CommitToBytes.
        if (_path is null) throw new InvalidOperationException("这是内存可写包（无路径），请用 CommitToBytes 取字节。");
        DocxIo.AtomicReplace(_path, ToBytes());
    }

    public byte[] CommitToBytes() => ToBytes();

    private byte[] ToBytes()
    {
        Doc.Save();
        // The package is closed before the stream is copied, so everything it buffered is in
        // _stream; Doc cannot be used afterwards, and _committed keeps Dispose from disposing it
        // again.
        Doc.Dispose();
        _committed = true;
        return _stream.ToArray();
    }

    public void Dispose()
    {
        if (!_committed) Doc.Dispose();
        _stream.Dispose();
    }
}
