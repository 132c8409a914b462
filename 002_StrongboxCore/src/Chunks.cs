using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Strongbox.Core;

/// <summary>
/// Seals what is written to it into <paramref name="output"/>: a random nonce prefix of
/// <see cref="Crypto.PrefixBytes"/> bytes, then the plaintext padded with zeros to
/// <see cref="Crypto.PaddedLength"/>, in AES-256-GCM chunks of <see cref="Crypto.ChunkSize"/> bytes, each followed
/// by its tag. A chunk's nonce is the prefix, the chunk's index (4 bytes, big-endian) and a byte that is 1 on the
/// last chunk only, so chunks can be neither reordered nor cut off.
/// </summary>
public sealed class SealingStream(Stream output, ReadOnlySpan<byte> key, byte[] aad) : Stream
{
    private readonly AesGcm _gcm = new(key, Crypto.TagBytes);
    private readonly byte[] _prefix = WritePrefix(output);
    private readonly byte[] _plain = GC.AllocateArray<byte>(Crypto.ChunkSize, pinned: true);
    private readonly byte[] _sealed = GC.AllocateArray<byte>(Crypto.ChunkSize + Crypto.TagBytes, pinned: true);
    private int _filled;
    private uint _index;
    private long _length;
    private bool _finished;

    private static byte[] WritePrefix(Stream output)
    {
        var prefix = Crypto.RandomBytes(Crypto.PrefixBytes);
        output.Write(prefix);
        return prefix;
    }

    public override void Write(ReadOnlySpan<byte> data)
    {
        if (_finished) throw new InvalidOperationException("The data is already sealed.");
        while (data.Length > 0)
        {
            // A full chunk is sealed only once more data comes, since until then it may be the last.
            if (_filled == Crypto.ChunkSize) Seal(last: false);
            var n = Math.Min(data.Length, Crypto.ChunkSize - _filled);
            data[..n].CopyTo(_plain.AsSpan(_filled));
            (_filled, _length) = (_filled + n, _length + n);
            data = data[n..];
        }
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    /// <summary>Pads, seals the last chunk and returns the plaintext length.</summary>
    public long Finish()
    {
        if (_finished) throw new InvalidOperationException("The data is already sealed.");
        for (var pad = Crypto.PaddedLength(_length) - _length; pad > 0;)
        {
            if (_filled == Crypto.ChunkSize) Seal(last: false);
            var n = (int)Math.Min(pad, Crypto.ChunkSize - _filled);
            _plain.AsSpan(_filled, n).Clear();
            (_filled, pad) = (_filled + n, pad - n);
        }
        Seal(last: true);
        _finished = true;
        return _length;
    }

    private void Seal(bool last)
    {
        Span<byte> nonce = stackalloc byte[Crypto.NonceBytes];
        Chunk.Nonce(_prefix, _index, last, nonce);
        _gcm.Encrypt(nonce, _plain.AsSpan(0, _filled), _sealed.AsSpan(0, _filled), _sealed.AsSpan(_filled, Crypto.TagBytes), aad);
        output.Write(_sealed, 0, _filled + Crypto.TagBytes);
        (_index, _filled) = (_index + 1, 0);
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !_finished;
    public override long Length => _length;
    public override long Position { get => _length; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        CryptographicOperations.ZeroMemory(_plain);
        CryptographicOperations.ZeroMemory(_sealed);
        if (disposing) _gcm.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Reads what a <see cref="SealingStream"/> wrote, starting at <paramref name="offset"/> in <paramref name="file"/>,
/// which it owns. Read gives the first <paramref name="size"/> bytes, then 0; each chunk is checked before any of
/// it is handed out. <see cref="VerifyTail"/> checks the rest.
/// </summary>
public sealed class ChunkReadStream : Stream
{
    private readonly Stream _file;
    private readonly long _offset, _size, _padded;
    private readonly byte[] _aad;
    private readonly AesGcm _gcm;
    private readonly byte[] _prefix = new byte[Crypto.PrefixBytes];
    private readonly byte[] _plain = GC.AllocateArray<byte>(Crypto.ChunkSize, pinned: true);
    private readonly byte[] _sealed = GC.AllocateArray<byte>(Crypto.ChunkSize + Crypto.TagBytes, pinned: true);
    private long _loaded = -1, _position;

    public ChunkReadStream(Stream file, long offset, ReadOnlySpan<byte> key, byte[] aad, long size, long padded)
    {
        (_file, _offset, _aad, _size, _padded) = (file, offset, aad, size, padded);
        _gcm = new AesGcm(key, Crypto.TagBytes);
        _file.Position = offset;
        if (_file.ReadAtLeast(_prefix, _prefix.Length, throwOnEndOfStream: false) != _prefix.Length)
            throw new VaultDamagedException("The stored data for this file is cut short.");
    }

    private long Chunks => (_padded + Crypto.ChunkSize - 1) / Crypto.ChunkSize;

    private void Load(long index)
    {
        var length = (int)Math.Min(Crypto.ChunkSize, _padded - index * Crypto.ChunkSize);
        _file.Position = _offset + Crypto.PrefixBytes + index * (Crypto.ChunkSize + Crypto.TagBytes);
        if (_file.ReadAtLeast(_sealed.AsSpan(0, length + Crypto.TagBytes), length + Crypto.TagBytes, throwOnEndOfStream: false) != length + Crypto.TagBytes)
            throw new VaultDamagedException("The stored data for this file is cut short.");
        Span<byte> nonce = stackalloc byte[Crypto.NonceBytes];
        Chunk.Nonce(_prefix, (uint)index, index == Chunks - 1, nonce);
        try { _gcm.Decrypt(nonce, _sealed.AsSpan(0, length), _sealed.AsSpan(length, Crypto.TagBytes), _plain.AsSpan(0, length), _aad); }
        catch (CryptographicException)
        {
            CryptographicOperations.ZeroMemory(_plain);
            throw new VaultDamagedException("The stored data for this file failed its integrity check.");
        }
        _loaded = index;
    }

    public override int Read(Span<byte> buffer)
    {
        if (_position >= _size || buffer.Length == 0) return 0;
        var index = _position / Crypto.ChunkSize;
        if (index != _loaded) Load(index);
        var within = (int)(_position % Crypto.ChunkSize);
        var n = (int)Math.Min(Math.Min(buffer.Length, Crypto.ChunkSize - within), _size - _position);
        _plain.AsSpan(within, n).CopyTo(buffer);
        _position += n;
        return n;
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    /// <summary>Checks what the reads did not reach: the padding chunks, the last-chunk flag, and that the file ends where the chunks do.</summary>
    public void VerifyTail()
    {
        for (var i = _loaded + 1; i < Chunks; i++) Load(i);
        if (_file.Length != _offset + Crypto.PrefixBytes + Crypto.ChunkAreaLength(_padded))
            throw new VaultDamagedException("The stored data for this file does not end where it should.");
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _size;
    public override long Position { get => _position; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        CryptographicOperations.ZeroMemory(_plain);
        CryptographicOperations.ZeroMemory(_sealed);
        if (disposing) { _gcm.Dispose(); _file.Dispose(); }
        base.Dispose(disposing);
    }
}

internal static class Chunk
{
    /// <summary>The prefix, the chunk's index as 4 big-endian bytes, and 1 on the last chunk, else 0.</summary>
    public static void Nonce(ReadOnlySpan<byte> prefix, uint index, bool last, Span<byte> nonce)
    {
        prefix.CopyTo(nonce);
        BinaryPrimitives.WriteUInt32BigEndian(nonce[Crypto.PrefixBytes..], index);
        nonce[^1] = (byte)(last ? 1 : 0);
    }
}
