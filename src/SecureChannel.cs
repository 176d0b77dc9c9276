using System.Buffers.Binary;
using System.Security.Cryptography;

namespace EndpointPilot;

/// <summary>
/// The viewer-host channel over a plain byte stream. Handshake: both sides send the protocol
/// version byte; the viewer sends a nonce; the host sends its RSA public key (modulus, exponent);
/// the viewer sends 64 random key bytes encrypted with RSA OAEP-SHA1; the host signs the
/// transcript with RSA PKCS#1 v1.5 / SHA-256. Then each message is one frame: 4-byte big-endian
/// length, IV, AES-256-CBC ciphertext, and HMAC-SHA256 over direction, sequence, IV and ciphertext.
/// </summary>
internal sealed class SecureChannel : IDisposable
{
    public const byte ProtocolVersion = 1;
    private const int MaximumFrame = 64 * 1024 * 1024;
    private readonly Stream _stream;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly byte[] _encryptionKey, _macKey;
    private readonly byte _sendDirection;
    private readonly CancellationTokenRegistration _registration;
    private long _sendSequence, _receiveSequence;

    private SecureChannel(Stream stream, byte[] keys, bool host, CancellationToken cancellationToken)
    {
        _stream = stream;
        _encryptionKey = keys.AsSpan(0, 32).ToArray();
        _macKey = keys.AsSpan(32, 32).ToArray();
        _sendDirection = host ? (byte)1 : (byte)0;
        // Reads on net48 ignore the token, so cancelling closes the stream instead.
        _registration = cancellationToken.Register(Dispose);
    }

    /// <summary>Readable SHA-256 fingerprint of a host public key, as the viewer pins it.</summary>
    public static string GetPin(byte[] modulus, byte[] exponent)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash([.. modulus, .. exponent])).Replace('-', ':');
    }

    /// <summary>Host side of the handshake, signed with the host's identity key.</summary>
    public static async Task<SecureChannel> AcceptAsync(Stream stream, RSA identity, CancellationToken cancellationToken)
    {
        using (cancellationToken.Register(stream.Dispose))
        {
            await ExchangeVersionAsync(stream, cancellationToken);
            var nonce = await ReadFrameAsync(stream);
            var key = identity.ExportParameters(false);
            await WriteFramesAsync(stream, cancellationToken, key.Modulus!, key.Exponent!);
            var wrapped = await ReadFrameAsync(stream);
            var keys = identity.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA1);
            var signature = identity.SignData(Transcript(nonce, key.Modulus!, key.Exponent!, wrapped),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            await WriteFramesAsync(stream, cancellationToken, signature);
            return new SecureChannel(stream, keys, true, cancellationToken);
        }
    }

    /// <summary>Viewer side: checks the host key against the pin kept for this code.</summary>
    public static async Task<SecureChannel> ConnectAsync(Stream stream, string code, Func<string, string?>? pinLookup,
        Action<string, string>? pinSaved, CancellationToken cancellationToken)
    {
        using (cancellationToken.Register(stream.Dispose))
        {
            await ExchangeVersionAsync(stream, cancellationToken);
            var nonce = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            await WriteFramesAsync(stream, cancellationToken, nonce);
            var modulus = await ReadFrameAsync(stream);
            var exponent = await ReadFrameAsync(stream);
            var pin = GetPin(modulus, exponent);
            var expected = pinLookup?.Invoke(code);
            if (expected is not null && expected != pin)
                throw new HostIdentityChangedException(code, expected, pin);

            using var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            var keys = new byte[64];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(keys);
            var wrapped = rsa.Encrypt(keys, RSAEncryptionPadding.OaepSHA1);
            await WriteFramesAsync(stream, cancellationToken, wrapped);
            var signature = await ReadFrameAsync(stream);
            if (!rsa.VerifyData(Transcript(nonce, modulus, exponent, wrapped), signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new CryptographicException("A assinatura do anfitrião não é válida.");
            if (expected is null)
                pinSaved?.Invoke(code, pin);
            return new SecureChannel(stream, keys, false, cancellationToken);
        }
    }

    public async Task SendAsync(byte[] message, CancellationToken cancellationToken = default)
    {
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            using var aes = Aes.Create();
            aes.Key = _encryptionKey;
            aes.GenerateIV();
            using var encryptor = aes.CreateEncryptor();
            var cipher = encryptor.TransformFinalBlock(message, 0, message.Length);
            var frame = new byte[4 + 16 + cipher.Length + 32];
            BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length - 4);
            aes.IV.CopyTo(frame, 4);
            cipher.CopyTo(frame, 20);
            ComputeMac(_sendDirection, _sendSequence++, frame, 4, 16 + cipher.Length).CopyTo(frame, 20 + cipher.Length);
            await _stream.WriteAsync(frame, 0, frame.Length, cancellationToken);
        }
        catch (ObjectDisposedException exception)
        {
            throw new IOException("A ligação foi fechada.", exception);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>The next message, or null when the peer closed the stream between messages.</summary>
    public async Task<byte[]?> ReceiveAsync()
    {
        var header = new byte[4];
        if (await ReadAsync(_stream, header, true) == 0)
            return null;
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length is < 16 + 16 + 32 or > MaximumFrame)
            throw new InvalidDataException("Mensagem com tamanho inválido.");
        var frame = new byte[length];
        await ReadAsync(_stream, frame, false);
        var cipherLength = length - 16 - 32;
        var mac = ComputeMac((byte)(1 - _sendDirection), _receiveSequence++, frame, 0, 16 + cipherLength);
        var difference = 0;
        for (var index = 0; index < mac.Length; index++)
            difference |= mac[index] ^ frame[16 + cipherLength + index];
        if (difference != 0)
            throw new CryptographicException("Mensagem adulterada.");
        using var aes = Aes.Create();
        aes.Key = _encryptionKey;
        aes.IV = frame.AsSpan(0, 16).ToArray();
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(frame, 16, cipherLength);
    }

    /// <summary>A message that must come; the end of the stream is an error here.</summary>
    public async Task<byte[]> ReceiveRequiredAsync()
        => await ReceiveAsync() ?? throw new EndOfStreamException();

    public void Dispose()
    {
        _registration.Dispose();
        _stream.Dispose();
    }

    private byte[] ComputeMac(byte direction, long sequence, byte[] data, int offset, int count)
    {
        using var hmac = new HMACSHA256(_macKey);
        var prefix = new byte[9];
        prefix[0] = direction;
        BinaryPrimitives.WriteInt64BigEndian(prefix.AsSpan(1), sequence);
        hmac.TransformBlock(prefix, 0, prefix.Length, null, 0);
        hmac.TransformFinalBlock(data, offset, count);
        return hmac.Hash!;
    }

    private static byte[] Transcript(byte[] nonce, byte[] modulus, byte[] exponent, byte[] wrapped)
        => [ProtocolVersion, .. nonce, .. modulus, .. exponent, .. wrapped];

    private static async Task ExchangeVersionAsync(Stream stream, CancellationToken cancellationToken)
    {
        await stream.WriteAsync([ProtocolVersion], 0, 1, cancellationToken);
        var remote = new byte[1];
        await ReadAsync(stream, remote, false);
        if (remote[0] != ProtocolVersion)
            throw new ProtocolVersionException(remote[0]);
    }

    private static async Task WriteFramesAsync(Stream stream, CancellationToken cancellationToken, params byte[][] frames)
    {
        foreach (var frame in frames)
        {
            var data = new byte[4 + frame.Length];
            BinaryPrimitives.WriteInt32BigEndian(data, frame.Length);
            frame.CopyTo(data, 4);
            await stream.WriteAsync(data, 0, data.Length, cancellationToken);
        }
    }

    private static async Task<byte[]> ReadFrameAsync(Stream stream)
    {
        var header = new byte[4];
        await ReadAsync(stream, header, false);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length is < 0 or > 64 * 1024)
            throw new InvalidDataException("Mensagem de negociação inválida.");
        var frame = new byte[length];
        await ReadAsync(stream, frame, false);
        return frame;
    }

    /// <summary>Fills the buffer; returns 0 only when allowed and the stream ended before any byte.</summary>
    private static async Task<int> ReadAsync(Stream stream, byte[] buffer, bool endAllowed)
    {
        var total = 0;
        try
        {
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer, total, buffer.Length - total);
                if (read == 0)
                    return total == 0 && endAllowed ? 0 : throw new EndOfStreamException();
                total += read;
            }
        }
        catch (ObjectDisposedException exception)
        {
            throw new IOException("A ligação foi fechada.", exception);
        }
        return total;
    }
}
