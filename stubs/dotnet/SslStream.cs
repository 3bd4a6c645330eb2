// Stand-in: Mono's SslStream stops at TLS 1.2, and the client will only talk TLS 1.3. This
// SslStream runs a TLS 1.3-only client with BouncyCastle's TlsClientProtocol in its non-blocking
// mode: the records are read from and written to the inner stream here, so reads and writes are
// truly asynchronous and one read may run alongside writes, as with the real SslStream.
// A global-namespace type wins over `using System.Net.Security` for the callers.
// Trust rests entirely on the caller's validation callback, which gets the server's leaf
// certificate. No chain or host name check is made, so the callback is always told
// RemoteCertificateChainErrors and gets no X509Chain; without a callback every server is refused.
// SslClientAuthenticationOptions is here too, since net48 lacks it.
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

public sealed class SslClientAuthenticationOptions
{
    public string? TargetHost { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
}

public sealed class SslStream : Stream
{
    private readonly Stream innerStream;
    private readonly bool leaveInnerStreamOpen;
    private readonly RemoteCertificateValidationCallback? validationCallback;
    // Every call into the protocol object is made under a lock on it. The send gate keeps the
    // records in order on the wire when a read (answering a key update or a close) and a write
    // both have output to send.
    private readonly TlsClientProtocol protocol = new();
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly byte[] receiveBuffer = new byte[16 * 1024 + 512];
    private Tls13Client? client;
    private Task<int>? pendingReceive;
    private bool authenticated;
    private bool inputEnded;
    private bool disposed;

    public SslStream(
        Stream innerStream,
        bool leaveInnerStreamOpen,
        RemoteCertificateValidationCallback? userCertificateValidationCallback)
    {
        this.innerStream = innerStream ?? throw new ArgumentNullException(nameof(innerStream));
        this.leaveInnerStreamOpen = leaveInnerStreamOpen;
        validationCallback = userCertificateValidationCallback;
    }

    /// <summary>
    /// Tls13 once the handshake has completed, None before.
    /// </summary>
    public SslProtocols SslProtocol
    {
        get
        {
            lock (protocol)
            {
                return authenticated && ProtocolVersion.TLSv13.Equals(client?.ServerVersion)
                    ? SslProtocols.Tls13
                    : SslProtocols.None;
            }
        }
    }

    public override bool CanRead => authenticated && !disposed;
    public override bool CanWrite => authenticated && !disposed;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Handshake failures, a refused certificate included, throw AuthenticationException;
    /// cancellation throws OperationCanceledException.
    /// </summary>
    public async Task AuthenticateAsClientAsync(
        SslClientAuthenticationOptions sslClientAuthenticationOptions,
        CancellationToken cancellationToken = default)
    {
        if (sslClientAuthenticationOptions is null)
        {
            throw new ArgumentNullException(nameof(sslClientAuthenticationOptions));
        }
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(SslStream));
        }
        if (authenticated)
        {
            throw new InvalidOperationException("The TLS handshake has already been done.");
        }
        SslProtocols enabled = sslClientAuthenticationOptions.EnabledSslProtocols;
        if (enabled != SslProtocols.None && (enabled & SslProtocols.Tls13) == 0)
        {
            throw new NotSupportedException("This SslStream stand-in offers TLS 1.3 only.");
        }
        if (sslClientAuthenticationOptions.CertificateRevocationCheckMode != X509RevocationMode.NoCheck)
        {
            throw new NotSupportedException("This SslStream stand-in cannot check revocation.");
        }

        client = new(
            new BcTlsCrypto(new SecureRandom()),
            sslClientAuthenticationOptions.TargetHost,
            CheckServerCertificate);
        try
        {
            lock (protocol)
            {
                protocol.Connect(client);
            }
            await SendPendingOutputAsync(cancellationToken).ConfigureAwait(false);
            while (true)
            {
                lock (protocol)
                {
                    if (!protocol.IsHandshaking)
                    {
                        break;
                    }
                }
                if (!await ReceiveAsync(cancellationToken).ConfigureAwait(false))
                {
                    throw new AuthenticationException(
                        "The server closed the connection during the TLS handshake.");
                }
            }
            lock (protocol)
            {
                if (!protocol.IsConnected)
                {
                    throw new AuthenticationException("The TLS handshake did not complete.");
                }
            }
        }
        catch (TlsException exception)
        {
            // The alert that BouncyCastle queued (bad_certificate, for one) is sent if it can be.
            try
            {
                await SendPendingOutputAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            throw new AuthenticationException("The TLS 1.3 handshake failed: " + exception.Message, exception);
        }
        authenticated = true;
    }

    public override async Task<int> ReadAsync(
        byte[] buffer,
        int offset,
        int count,
        CancellationToken cancellationToken)
    {
        CheckArguments(buffer, offset, count);
        if (count == 0)
        {
            return 0;
        }
        while (true)
        {
            lock (protocol)
            {
                int available = protocol.GetAvailableInputBytes();
                if (available > 0)
                {
                    return protocol.ReadInput(buffer, offset, Math.Min(available, count));
                }
                if (protocol.IsFailed)
                {
                    throw new IOException("The TLS connection has failed.");
                }
                if (protocol.IsClosed || inputEnded)
                {
                    return 0;
                }
            }
            if (!await ReceiveAsync(cancellationToken).ConfigureAwait(false))
            {
                return 0;
            }
        }
    }

    public override async Task WriteAsync(
        byte[] buffer,
        int offset,
        int count,
        CancellationToken cancellationToken)
    {
        CheckArguments(buffer, offset, count);
        cancellationToken.ThrowIfCancellationRequested();
        lock (protocol)
        {
            protocol.WriteApplicationData(buffer, offset, count);
        }
        await SendPendingOutputAsync(cancellationToken).ConfigureAwait(false);
    }

    public override Task FlushAsync(CancellationToken cancellationToken) =>
        innerStream.FlushAsync(cancellationToken);

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    public override void Flush() => innerStream.Flush();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// Like the real SslStream, disposing sends no close_notify; it closes the inner stream unless
    /// asked to leave it open.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            if (!leaveInnerStreamOpen)
            {
                innerStream.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Reads one chunk from the inner stream and offers it to TLS, then sends any reply it caused.
    /// False at the end of the inner stream. A read left running by a cancelled call is picked up
    /// by the next call, so no bytes are lost.
    /// </summary>
    private async Task<bool> ReceiveAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        pendingReceive ??= innerStream.ReadAsync(receiveBuffer, 0, receiveBuffer.Length);
        if (!pendingReceive.IsCompleted && cancellationToken.CanBeCanceled)
        {
            TaskCompletionSource<bool> cancelled = new(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                await Task.WhenAny(pendingReceive, cancelled.Task).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
        int received;
        try
        {
            received = await pendingReceive.ConfigureAwait(false);
        }
        finally
        {
            pendingReceive = null;
        }
        if (received == 0)
        {
            inputEnded = true;
            return false;
        }
        lock (protocol)
        {
            protocol.OfferInput(receiveBuffer, 0, received);
        }
        await SendPendingOutputAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task SendPendingOutputAsync(CancellationToken cancellationToken)
    {
        await sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            byte[] output;
            lock (protocol)
            {
                output = new byte[protocol.GetAvailableOutputBytes()];
                protocol.ReadOutput(output, 0, output.Length);
            }
            if (output.Length > 0)
            {
                await innerStream.WriteAsync(output, 0, output.Length, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            sendGate.Release();
        }
    }

    /// <summary>
    /// Called by BouncyCastle while it processes the server's Certificate message. The leaf
    /// certificate goes to the caller's callback; a false answer fails the handshake with a
    /// bad_certificate alert.
    /// </summary>
    private void CheckServerCertificate(TlsServerCertificate serverCertificate)
    {
        Certificate chain = serverCertificate.Certificate;
        X509Certificate? leaf = chain is null || chain.IsEmpty
            ? null
            : new X509Certificate(chain.GetCertificateAt(0).GetEncoded());
        if (validationCallback is null ||
            !validationCallback(this, leaf, null, SslPolicyErrors.RemoteCertificateChainErrors))
        {
            throw new TlsFatalAlert(AlertDescription.bad_certificate);
        }
    }

    private void CheckArguments(byte[] buffer, int offset, int count)
    {
        if (buffer is null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(SslStream));
        }
        if (!authenticated)
        {
            throw new InvalidOperationException("The TLS handshake has not been done.");
        }
    }

    private sealed class Tls13Client : DefaultTlsClient
    {
        private readonly string? targetHost;
        private readonly Action<TlsServerCertificate> checkServerCertificate;

        public Tls13Client(
            BcTlsCrypto crypto,
            string? targetHost,
            Action<TlsServerCertificate> checkServerCertificate)
            : base(crypto)
        {
            this.targetHost = targetHost;
            this.checkServerCertificate = checkServerCertificate;
        }

        /// <summary>
        /// The version the server chose, once its ServerHello has been read.
        /// </summary>
        public ProtocolVersion? ServerVersion { get; private set; }

        protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersion.TLSv13.Only();

        public override void NotifyServerVersion(ProtocolVersion serverVersion)
        {
            base.NotifyServerVersion(serverVersion);
            ServerVersion = serverVersion;
        }

        /// <summary>
        /// The target host goes out as SNI, as SslStream does, unless it is empty or an IP address.
        /// </summary>
        protected override IList<ServerName>? GetSniServerNames() =>
            string.IsNullOrEmpty(targetHost) || IPAddress.TryParse(targetHost, out _)
                ? null
                : new List<ServerName> { new(NameType.host_name, Encoding.ASCII.GetBytes(targetHost)) };

        public override TlsAuthentication GetAuthentication() =>
            new ServerCertificateCheck(checkServerCertificate);
    }

    private sealed class ServerCertificateCheck : TlsAuthentication
    {
        private readonly Action<TlsServerCertificate> check;

        public ServerCertificateCheck(Action<TlsServerCertificate> check) => this.check = check;

        public void NotifyServerCertificate(TlsServerCertificate serverCertificate) => check(serverCertificate);

        // No client certificate is offered.
        public TlsCredentials? GetClientCredentials(
            Org.BouncyCastle.Tls.CertificateRequest certificateRequest) => null;
    }
}
