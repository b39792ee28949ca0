// Stand-in for fo-dicom, which no registry here serves: own code, with only the members that
// Fendavia calls. The DICOM upper layer (PS3.8 9) with a client and a server over TCP.
using Dicom.IO.Writer;
using Dicom.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dicom.Log
{
    /// <summary>
    /// Handed to each service; the stand-in logs nothing.
    /// </summary>
    public class Logger
    {
    }
}

namespace Dicom.Network
{
    public enum DicomRejectResult { Permanent = 1 }

    public enum DicomRejectSource { ServiceUser = 1 }

    public enum DicomRejectReason { CalledAENotRecognized = 7 }

    public enum DicomAbortSource { ServiceUser = 0, ServiceProvider = 2 }

    public enum DicomAbortReason { NotSpecified = 0 }

    public interface INetworkStream : IDisposable
    {
        Stream AsStream();
    }

    public interface IDicomServiceProvider
    {
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);

        Task OnReceiveAssociationReleaseRequestAsync();

        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);

        void OnConnectionClosed(Exception exception);
    }

    public interface IDicomCStoreProvider
    {
        DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request);

        void OnCStoreRequestException(string tempFileName, Exception e);
    }

    public interface IDicomCEchoProvider
    {
        DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request);
    }

    public interface IDicomServer : IDisposable
    {
        void Stop();
    }

    public class DicomAssociation
    {
        public string CalledAE { get; internal set; }
        internal string CallingAE { get; set; }
        public IList<DicomPresentationContext> PresentationContexts { get; } = new List<DicomPresentationContext>();
        internal int MaxPdu { get; set; }
    }

    public class DicomPresentationContext
    {
        internal byte ID { get; set; }

        /// <summary>
        /// 0 accepted, 3 abstract syntax not supported, 4 no transfer syntax supported (PS3.8
        /// 9.3.3.2).
        /// </summary>
        internal byte Result { get; set; } = 3;

        internal List<string> TransferSyntaxes { get; } = new List<string>();
        public DicomUID AbstractSyntax { get; internal set; }
        internal DicomTransferSyntax AcceptedTransferSyntax { get; private set; }

        /// <summary>
        /// Accepts the first of these that the caller proposed.
        /// </summary>
        public void AcceptTransferSyntaxes(params DicomTransferSyntax[] syntaxes)
        {
            AcceptedTransferSyntax = syntaxes.FirstOrDefault(s => TransferSyntaxes.Contains(s.UID));
            Result = AcceptedTransferSyntax == null ? (byte)4 : (byte)0;
        }
    }

    /// <summary>
    /// One TCP connection: PDUs, and DIMSE messages split into and joined from P-DATA-TF.
    /// </summary>
    internal sealed class DicomLink
    {
        private const int OwnMaxPdu = 16384;
        private readonly Stream stream;

        internal DicomLink(Stream stream)
        {
            this.stream = stream;
        }

        internal int PeerMaxPdu { get; set; }
        internal byte PduType { get; private set; }
        internal byte[] Pdu { get; private set; }

        internal static byte[] Item(byte type, params byte[][] parts)
        {
            var content = parts.SelectMany(p => p).ToArray();
            return new byte[] { type, 0, (byte)(content.Length >> 8), (byte)content.Length }.Concat(content).ToArray();
        }

        internal static byte[] Item(byte type, string text) => Item(type, Encoding.ASCII.GetBytes(text));

        private static IEnumerable<(byte Type, byte[] Content)> Items(byte[] data, int start)
        {
            for (int i = start, length; i + 4 <= data.Length; i += 4 + length)
            {
                length = data[i + 2] << 8 | data[i + 3];
                yield return (data[i], data.Skip(i + 4).Take(length).ToArray());
            }
        }

        private static string Text(byte[] data, int start = 0, int count = -1) =>
            Encoding.ASCII.GetString(data, start, count < 0 ? data.Length : count).Trim(' ', '\0');

        private static int BigEndian(byte[] data, int start) => data[start] << 24 | data[start + 1] << 16 | data[start + 2] << 8 | data[start + 3];

        private static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

        /// <summary>
        /// The body of an A-ASSOCIATE-RQ or -AC: the AE titles, the application context, the
        /// presentation context items and the user information.
        /// </summary>
        internal static byte[] Associate(string calledAe, string callingAe, IEnumerable<byte[]> contexts)
        {
            var userInfo = Item(0x50, Item(0x51, BigEndian(OwnMaxPdu)), Item(0x52, DicomFile.ImplementationClassUID));
            return new byte[] { 0, 1, 0, 0 }
                .Concat(Encoding.ASCII.GetBytes(calledAe.PadRight(16).Substring(0, 16) + callingAe.PadRight(16).Substring(0, 16)))
                .Concat(new byte[32])
                .Concat(Item(0x10, "1.2.840.10008.3.1.1.1"))
                .Concat(contexts.SelectMany(c => c))
                .Concat(userInfo).ToArray();
        }

        internal static DicomAssociation ParseAssociation(byte[] pdu)
        {
            var association = new DicomAssociation { CalledAE = Text(pdu, 4, 16), CallingAE = Text(pdu, 20, 16) };
            foreach (var item in Items(pdu, 68))
            {
                if (item.Type == 0x20 || item.Type == 0x21)
                {
                    var pc = new DicomPresentationContext { ID = item.Content[0] };
                    if (item.Type == 0x21)
                        pc.Result = item.Content[2];
                    foreach (var sub in Items(item.Content, 4))
                    {
                        if (sub.Type == 0x30)
                            pc.AbstractSyntax = DicomUID.Parse(Text(sub.Content));
                        else
                            pc.TransferSyntaxes.Add(Text(sub.Content));
                    }
                    association.PresentationContexts.Add(pc);
                }
                else if (item.Type == 0x50)
                    association.MaxPdu = Items(item.Content, 0).Where(s => s.Type == 0x51).Select(s => BigEndian(s.Content, 0)).FirstOrDefault();
            }
            return association;
        }

        internal void Write(byte type, byte[] body)
        {
            var pdu = new byte[] { type, 0 }.Concat(BigEndian(body.Length)).Concat(body).ToArray();
            stream.Write(pdu, 0, pdu.Length);
            stream.Flush();
        }

        internal void Read()
        {
            var header = ReadExactly(6);
            PduType = header[0];
            Pdu = ReadExactly(BigEndian(header, 2));
        }

        private byte[] ReadExactly(int count)
        {
            var data = new byte[count];
            for (int n = 0, r; n < count; n += r)
                if ((r = stream.Read(data, n, count - n)) == 0)
                    throw new EndOfStreamException("The peer closed the connection");
            return data;
        }

        /// <summary>
        /// Sends a command (implicit VR, with its group length) and then its data set, if any.
        /// </summary>
        internal void Send(byte pcid, DicomDataset command, DicomDataset dataset, bool explicitVR)
        {
            command.Add(DicomTag.CommandDataSetType, dataset == null ? (ushort)0x0101 : (ushort)0x0102);
            SendFragments(pcid, DicomWriter.Encode(command, false, true), 1);
            if (dataset != null)
                SendFragments(pcid, DicomWriter.Encode(dataset, explicitVR), 0);
        }

        private void SendFragments(byte pcid, byte[] data, byte control)
        {
            int chunk = (PeerMaxPdu > 0 ? Math.Min(PeerMaxPdu, OwnMaxPdu) : OwnMaxPdu) - 6;
            int offset = 0;
            do
            {
                int n = Math.Min(chunk, data.Length - offset);
                var pdv = BigEndian(n + 2).Concat(new[] { pcid, (byte)(control | (offset + n == data.Length ? 2 : 0)) }).Concat(new byte[n]).ToArray();
                Buffer.BlockCopy(data, offset, pdv, 6, n);
                Write(4, pdv);
                offset += n;
            } while (offset < data.Length);
        }

        /// <summary>
        /// Joins the next DIMSE message; false when a PDU other than P-DATA-TF comes instead,
        /// which is left in PduType and Pdu.
        /// </summary>
        internal bool Receive(out byte pcid, out DicomDataset command, out byte[] dataset)
        {
            var parts = new[] { new MemoryStream(), new MemoryStream() };
            command = null;
            dataset = null;
            pcid = 0;
            while (true)
            {
                Read();
                if (PduType != 4)
                    return false;
                for (int i = 0; i < Pdu.Length;)
                {
                    int length = BigEndian(Pdu, i);
                    int control = Pdu[i + 5];
                    pcid = Pdu[i + 4];
                    parts[control & 1].Write(Pdu, i + 6, length - 2);
                    i += 4 + length;
                    if ((control & 2) == 0)
                        continue;
                    if ((control & 1) == 0)
                    {
                        dataset = parts[0].ToArray();
                        return true;
                    }
                    command = DicomReader.Parse(parts[1].ToArray(), false);
                    if (command.GetUShort(DicomTag.CommandDataSetType) == 0x0101)
                        return true;
                }
            }
        }
    }

    /// <summary>
    /// The server side of one association; the derived class answers as the provider interfaces
    /// that it implements.
    /// </summary>
    public abstract class DicomService
    {
        private readonly INetworkStream networkStream;
        private readonly DicomLink link;
        private DicomAssociation association;
        private bool done;

        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Logger log)
        {
            // The encoding and logger are ignored here, whereas fo-dicom uses the fallback
            // encoding to read text in data sets that name no character set.
            networkStream = stream;
            link = new DicomLink(stream.AsStream());
        }

        protected Task SendAssociationAcceptAsync(DicomAssociation association)
        {
            var contexts = association.PresentationContexts.Select(pc =>
                DicomLink.Item(0x21, new byte[] { pc.ID, 0, pc.Result, 0 }, DicomLink.Item(0x40, (pc.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian).UID)));
            link.Write(2, DicomLink.Associate(association.CalledAE, association.CallingAE, contexts));
            return Task.FromResult(0);
        }

        protected Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            link.Write(3, new byte[] { 0, (byte)result, (byte)source, (byte)reason });
            done = true;
            return Task.FromResult(0);
        }

        protected Task SendAssociationReleaseResponseAsync()
        {
            link.Write(6, new byte[4]);
            done = true;
            return Task.FromResult(0);
        }

        internal void Run()
        {
            var provider = (IDicomServiceProvider)this;
            Exception error = null;
            try
            {
                while (!done)
                {
                    if (link.Receive(out var pcid, out var command, out var data))
                        Answer(association.PresentationContexts.First(pc => pc.ID == pcid), command, data);
                    else if (link.PduType == 1)
                    {
                        association = DicomLink.ParseAssociation(link.Pdu);
                        link.PeerMaxPdu = association.MaxPdu;
                        provider.OnReceiveAssociationRequestAsync(association).Wait();
                    }
                    else if (link.PduType == 5)
                        provider.OnReceiveAssociationReleaseRequestAsync().Wait();
                    else
                    {
                        provider.OnReceiveAbort((DicomAbortSource)link.Pdu[2], (DicomAbortReason)link.Pdu[3]);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            networkStream.Dispose();
            provider.OnConnectionClosed(error);
        }

        /// <summary>
        /// C-ECHO, else C-STORE; a store provider that throws is answered with a processing
        /// failure.
        /// </summary>
        private void Answer(DicomPresentationContext pc, DicomDataset command, byte[] data)
        {
            DicomResponse response;
            // Every command that is not C-ECHO is handled as C-STORE here, whereas fo-dicom hands
            // C-FIND, C-MOVE and the other services to their own provider interfaces.
            if (command.GetUShort(DicomTag.CommandField) == 0x0030)
                response = ((IDicomCEchoProvider)this).OnCEchoRequest(new DicomCEchoRequest { Command = command });
            else
            {
                var store = (IDicomCStoreProvider)this;
                var request = new DicomCStoreRequest(command, DicomReader.Parse(data, pc.AcceptedTransferSyntax.IsExplicitVR), pc.AcceptedTransferSyntax);
                try
                {
                    response = store.OnCStoreRequest(request);
                }
                catch (Exception e)
                {
                    // fo-dicom passes the name of the temporary file the data set was spooled to;
                    // this stub always passes null.
                    store.OnCStoreRequestException(null, e);
                    response = new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }
            }
            link.Send(pc.ID, response.Command, null, false);
        }
    }

    public static class DicomServer
    {
        /// <summary>
        /// Listens on every interface at once; each association gets its own T on its own thread.
        /// </summary>
        public static IDicomServer Create<T>(int port) where T : DicomService, IDicomServiceProvider => new Listener(typeof(T), port);

        private sealed class Listener : IDicomServer
        {
            private readonly TcpListener listener;
            private readonly Type serviceType;

            internal Listener(Type serviceType, int port)
            {
                this.serviceType = serviceType;
                listener = new TcpListener(IPAddress.Any, port);
                // Lets a new server take the port while closed connections linger.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                new Thread(Accept) { IsBackground = true }.Start();
            }

            private void Accept()
            {
                try
                {
                    while (true)
                    {
                        var service = (DicomService)Activator.CreateInstance(serviceType, new TcpStream(listener.AcceptTcpClient()), Encoding.ASCII, new Logger());
                        new Thread(service.Run) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // Stop closes the listener, which ends AcceptTcpClient.
                }
            }

            public void Stop() => listener.Stop();

            public void Dispose() => Stop();
        }

        private sealed class TcpStream : INetworkStream
        {
            private readonly TcpClient client;

            internal TcpStream(TcpClient client)
            {
                this.client = client;
            }

            public Stream AsStream() => client.GetStream();

            public void Dispose() => client.Close();
        }
    }

    public class DicomClient
    {
        private readonly List<DicomRequest> requests = new List<DicomRequest>();

        public void AddRequest(DicomRequest request) => requests.Add(request);

        /// <summary>
        /// Opens one association, sends every request added, calls OnResponseReceived for each
        /// response, and releases it. A refused connection or a rejected association faults the
        /// task; a request whose context the peer refuses is not sent.
        /// </summary>
        public Task SendAsync(string host, int port, bool useTls, string callingAe, string calledAe, int millisecondsTimeout)
        {
            // useTls is ignored and the connection is always plain TCP, whereas fo-dicom opens a
            // TLS connection when it is true.
            var queued = requests.ToList();
            requests.Clear();
            return Task.Run(() => Send(queued, host, port, callingAe, calledAe, millisecondsTimeout));
        }

        /// <summary>
        /// SendAsync has released the association already.
        /// </summary>
        public void Release(int millisecondsTimeout)
        {
        }

        private static void Send(List<DicomRequest> queued, string host, int port, string callingAe, string calledAe, int timeout)
        {
            // One presentation context (IDs 1, 3, 5, ...) per abstract and transfer syntax.
            var contexts = queued.Select(r => r.SOPClassUID + "|" + r.Syntax.UID).Distinct().ToList();
            using (var tcp = new TcpClient())
            {
                if (!tcp.ConnectAsync(host, port).Wait(timeout))
                    throw new TimeoutException($"No connection to {host}:{port}");
                tcp.ReceiveTimeout = timeout;
                var link = new DicomLink(tcp.GetStream());
                link.Write(1, DicomLink.Associate(calledAe, callingAe, contexts.Select((c, i) =>
                    DicomLink.Item(0x20, new byte[] { (byte)(2 * i + 1), 0, 0, 0 }, DicomLink.Item(0x30, c.Split('|')[0]), DicomLink.Item(0x40, c.Split('|')[1])))));
                link.Read();
                if (link.PduType != 2)
                    throw new IOException($"Association with {calledAe} at {host}:{port} rejected");
                var accepted = DicomLink.ParseAssociation(link.Pdu);
                link.PeerMaxPdu = accepted.MaxPdu;
                ushort messageId = 1;
                foreach (var request in queued)
                {
                    var pcid = (byte)(2 * contexts.IndexOf(request.SOPClassUID + "|" + request.Syntax.UID) + 1);
                    if (accepted.PresentationContexts.FirstOrDefault(pc => pc.ID == pcid)?.Result != 0)
                        continue;
                    request.Command.Add(DicomTag.MessageID, messageId++);
                    link.Send(pcid, request.Command, request.Dataset, request.Syntax.IsExplicitVR);
                    DicomDataset command;
                    do
                    {
                        if (!link.Receive(out _, out command, out var data))
                            throw new IOException("The association was aborted");
                        request.Respond(command, data == null ? null : DicomReader.Parse(data, request.Syntax.IsExplicitVR));
                    } while (DicomStatus.Lookup(command.GetUShort(DicomTag.Status)).IsPending);
                }
                link.Write(5, new byte[4]);
                link.Read();
            }
        }
    }
}
