// Stand-in for Unity Netcode's network manager, named messages, buffers and NetworkBehaviour,
// written for this plugin's tests; not Netcode. Host and clients are NetworkManager instances in one
// process; a named message is delivered at once to the target manager's handler with the sender's id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // Set by StartHost/StartClient to the manager most recently started; the host may also set it.
        public static NetworkManager Singleton { get; set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        NetworkManager server;                                   // on a client: the host it joined
        readonly List<NetworkManager> clients = new List<NetworkManager>(); // on the host: joined clients
        ulong nextClientId = 1;

        // Server only: every connected client id, the host's own id 0 first.
        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                if (!IsServer) throw new InvalidOperationException("ConnectedClientsIds can only be read on the server");
                return new[] { LocalClientId }.Concat(clients.Select(c => c.LocalClientId)).ToArray();
            }
        }

        // Host hook: start as host (server and client, id 0) and become the Singleton.
        public bool StartHost()
        {
            if (IsListening) return false;
            IsListening = IsServer = IsHost = IsClient = true;
            LocalClientId = ServerClientId;
            nextClientId = 1;
            CustomMessagingManager = new CustomMessagingManager(this);
            Singleton = this;
            return true;
        }

        // Host hook: connect to a listening host in this process, receiving the next id (1, 2, ...),
        // and become the Singleton.
        public bool StartClient(NetworkManager host)
        {
            if (IsListening || !host || !host.IsListening || !host.IsServer || host == this) return false;
            IsListening = IsClient = true;
            IsServer = IsHost = false;
            LocalClientId = host.nextClientId++;
            server = host;
            host.clients.Add(this);
            CustomMessagingManager = new CustomMessagingManager(this);
            Singleton = this;
            return true;
        }

        // Host hook: stop listening; a host also disconnects all its clients, a client leaves its host.
        public void Shutdown()
        {
            if (!IsListening) return;
            if (IsServer)
            {
                foreach (var c in clients.ToArray()) c.Disconnected();
                clients.Clear();
            }
            else server?.clients.Remove(this);
            Disconnected();
        }

        void Disconnected()
        {
            IsListening = IsServer = IsHost = IsClient = false;
            server = null;
            CustomMessagingManager = null;
        }

        void OnDestroy() => Shutdown();

        // The manager holding this connection id, as seen from this manager, or null.
        internal NetworkManager Peer(ulong clientId)
        {
            if (!IsListening) return null;
            if (clientId == LocalClientId) return this;
            if (IsServer) return clients.FirstOrDefault(c => c.LocalClientId == clientId && c.IsListening);
            return clientId == ServerClientId && server != null && server.IsListening ? server : null;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager owner;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }

        public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }

        // Delivers now to the target's handler; dropped when the target is not connected (a client
        // reaches only the server) or has no handler for the name.
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var data = messageStream.ToArray();
            if (owner.CustomMessagingManager != this) return;
            var target = owner.Peer(clientId);
            if (target?.CustomMessagingManager != null && target.CustomMessagingManager.handlers.TryGetValue(name, out var handler))
                handler(owner.LocalClientId, new FastBufferReader(data));
        }

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            foreach (var id in clientIds.ToArray()) SendNamedMessage(name, id, messageStream, networkDelivery);
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;
        int position, length;
        bool disposed;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            buffer = new byte[size];
        }

        // Writes the value's bytes; throws when the buffer is full, as the real one does without room.
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            if (disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
            int size = Unsafe.SizeOf<T>();
            if (position + size > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            MemoryMarshal.Write(buffer.AsSpan(position, size), in value);
            position += size;
            length = Math.Max(length, position);
        }

        internal byte[] ToArray()
        {
            if (disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
            return buffer.AsSpan(0, length).ToArray();
        }

        public void Dispose() { disposed = true; }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] data;
        int position;

        internal FastBufferReader(byte[] data) { this.data = data; }

        public bool TryBeginRead(int bytes) => bytes >= 0 && position + bytes <= data.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (position + size > data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(data.AsSpan(position, size));
            position += size;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        bool? isOwner;

        // Settable by the host (the game stand-in assigns each player's id).
        public ulong OwnerClientId { get; set; }

        // Unless the host sets it: OwnerClientId equals the listening Singleton's LocalClientId
        // (0 when no manager listens, as for a local game).
        public bool IsOwner
        {
            get
            {
                if (isOwner.HasValue) return isOwner.Value;
                var m = NetworkManager.Singleton;
                return OwnerClientId == (m && m.IsListening ? m.LocalClientId : NetworkManager.ServerClientId);
            }
            set { isOwner = value; }
        }
    }
}
