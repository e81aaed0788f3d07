using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Multipla.Networking;
using Unity.Netcode;
using UnityEngine;

namespace Multipla.Recordings
{
    /// <summary>
    ///     Sends recording copies between this player and the others, and remembers when each copy of one
    ///     has arrived.
    /// </summary>
    internal sealed class RecordingCopies : MonoBehaviour
    {
        /// <summary>Pieces sent per second for a copy asked for in the background.</summary>
        private const int BackgroundPiecesPerSecond = 32;

        /// <summary>Pieces sent per second for a copy asked for urgently.</summary>
        private const int UrgentPiecesPerSecond = 48;
        private readonly Dictionary<int, string> paths = new();
        private readonly Dictionary<string, int> ids = new();
        private readonly HashSet<ulong> receivers = new();
        private readonly Dictionary<ulong, CopyTransfer> transfers = new();
        private PieceAssembly incoming;
        private int? lost;

        /// <summary>The number of the copy at a path; the same path always gets the same number.</summary>
        public int IdOf(string path)
        {
            if (ids.TryGetValue(path, out var id)) return id;
            // Numbers start at 1 and grow by one for each new path. Nothing is removed until
            // Reset, so the third path seen gets 3 and no number is reused.
            id = ids.Count + 1;
            ids[path] = id;
            paths[id] = path;
            return id;
        }

        /// <summary>Offers a copy to every other player registered as a receiver.</summary>
        public void OfferToReceivers(RecordingFolder.Entry entry)
        {
            if (!FilePieces.IsValidSize(entry.Bytes))
            {
                // Integer division rounds down, so 70,000,000 bytes shows as 66 MB.
                Plugin.Log.LogWarning($"The recording {entry.Path} ({entry.Bytes / 1024 / 1024} MB) is over the {FilePieces.MaxFileBytes / 1024 / 1024} MB that can be sent; the other players do not get it.");
                return;
            }

            // Only other players who are also registered receivers get the offer.
            var connected = NamedMessages.OtherClients(NetworkManager.ServerClientId).Where(receivers.Contains).ToList();
            RecordingNetwork.SendCopyOffer(IdOf(entry.Path), entry, connected);
        }

        /// <summary>
        ///     Registers a player as a receiver and offers it, in reverse order, every lobby recording small
        ///     enough to be sent.
        /// </summary>
        public void AddReceiver(ulong client)
        {
            receivers.Add(client);
            // Files too big to send are skipped here without a warning.
            foreach (var entry in RecordingLibrary.Lobby.Files.AsEnumerable().Reverse().Where(e => FilePieces.IsValidSize(e.Bytes)))
                RecordingNetwork.SendCopyOffer(IdOf(entry.Path), entry, new[] { client });
        }

        /// <summary>
        ///     A player asks for a copy. An urgent request starts it at once; otherwise it is queued, but
        ///     only for a registered receiver.
        /// </summary>
        public void Request(ulong client, int copyId, bool urgent)
        {
            if (!paths.ContainsKey(copyId))
            {
                Plugin.Log.LogWarning($"Player {client} asked for an unknown recording copy {copyId}.");
                RecordingNetwork.SendCopyGone(client, copyId);
                return;
            }

            if (!transfers.TryGetValue(client, out var transfer)) transfers[client] = transfer = new CopyTransfer();

            if (urgent)
            {
                // A copy that is already being sent is only sped up, not started over.
                if (transfer.IsSending(copyId))
                {
                    transfer.Urgent = true;
                    return;
                }

                if (receivers.Contains(client)) transfer.Interrupt();
                else transfer.Stop();
                transfer.Remove(copyId);
                // An urgent copy is sent even to a player who is not a registered receiver.
                Start(client, transfer, copyId, urgent: true);
                return;
            }

            // A background request for the copy being sent stops it. Only a registered receiver
            // gets it queued again; for anyone else it simply ends.
            if (transfer.IsSending(copyId)) transfer.Stop();
            if (receivers.Contains(client)) transfer.Enqueue(copyId, NameOf(copyId));
        }

        /// <summary>A player confirms how many bytes of a copy it has assembled.</summary>
        public void Received(ulong client, int copyId, int bytes)
        {
            // Confirmations from a player with no transfer are ignored.
            if (transfers.TryGetValue(client, out var transfer)) transfer.Acknowledge(copyId, bytes);
        }

        /// <summary>
        ///     A copy is offered; asked for, when this player wants to keep other players' recordings.
        ///     A copy already held is not asked for.
        /// </summary>
        public void Offered(int copyId, RecordingInfo info, int fileBytes)
        {
            if (RecordingState.KeepOthersRecordings && RecordingLibrary.FindLocal(RecordingRules.FileName(info), fileBytes) is null)
                RecordingNetwork.Ask(RecordingRequest.Missing, copyId, 0);
        }

        /// <summary>
        ///     One piece arrives. A piece that does not continue the assembly drops the copy, which is then
        ///     asked for again.
        /// </summary>
        public void Piece(int copyId, int fileBytes, int offset, byte[] bytes)
        {
            // Lost pieces carry on arriving until the host starts the copy again.
            if (lost == copyId && offset != 0) return;

            // Continue returns null when the piece does not fit the assembly so far.
            var assembled = PieceAssembly.Continue(incoming, copyId, fileBytes, offset, bytes);
            if (assembled is null)
            {
                Lost(copyId);
                return;
            }

            // A fitting piece ends the lost state, so a later failure of the same copy is reported
            // again.
            lost = null;
            incoming = assembled;
            // Progress is confirmed only when it is due, not for every piece.
            if (CopyTransfer.IsAckDue(assembled.Received, assembled.File.Length))
                RecordingNetwork.Ask(RecordingRequest.CopyReceived, copyId, assembled.Received);

            if (assembled.IsComplete)
            {
                // The finished copy is reported through CopyChanged either way. It is saved only
                // when this player keeps other players' recordings.
                incoming = null;
                if (RecordingState.KeepOthersRecordings) RecordingLibrary.Save(RecordingLibrary.Others, assembled.File);
            }

            RecordingNetwork.CopyChanged(copyId, assembled);
        }

        /// <summary>
        ///     A copy's pieces are missing or broken; the copy is dropped and asked for again.
        ///     Called twice for one copy, only the first takes any action.
        /// </summary>
        public void Lost(int copyId)
        {
            // Repeated reports for the same copy send only one request.
            if (lost == copyId) return;
            Plugin.Log.LogWarning($"A piece of recording copy {copyId} is missing or broken; the copy is dropped.");
            // This is set first, so later pieces of this copy are ignored until it restarts at
            // offset 0.
            lost = copyId;
            Broken(copyId);
            RecordingNetwork.Ask(RecordingRequest.Missing, copyId, 0);
        }

        /// <summary>
        ///     A copy arrived unreadable; it is dropped if it is the one being assembled.
        /// </summary>
        public void Broken(int copyId)
        {
            // A different copy that is being assembled is kept.
            if (incoming is { Id: var id } && id == copyId) incoming = null;
            RecordingNetwork.CopyChanged(copyId, null);
        }

        /// <summary>Forgets every copy, receiver and transfer.</summary>
        public void Reset()
        {
            paths.Clear();
            ids.Clear();
            receivers.Clear();
            transfers.Clear();
            incoming = null;
            lost = null;
        }

        private void Update()
        {
            if (transfers.Count == 0) return;

            var connected = NetworkManager.Singleton.ConnectedClientsIds;
            // The loop walks a copy of the keys, since entries are removed inside it and changing
            // a Dictionary while enumerating it throws.
            foreach (var client in transfers.Keys.ToList())
            {
                var transfer = transfers[client];

                // Transfers to players who left, or with nothing left to send, are dropped.
                if (connected.Contains(client)) SendPieces(client, transfer);

                // Removal is checked after sending, so a transfer that sends its last piece this
                // frame is dropped in the same frame.
                if (!connected.Contains(client) || transfer.IsIdle) transfers.Remove(client);
            }
        }

        /// <summary>
        ///     Pieces go out until this frame's rate is used up, then the transfer waits. A transfer the
        ///     player has not confirmed in time is dropped.
        /// </summary>
        private void SendPieces(ulong client, CopyTransfer transfer)
        {
            if (transfer.Stalled(Time.unscaledDeltaTime))
            {
                Plugin.Log.LogWarning($"Player {client} has not confirmed recording copy {transfer.CopyId} for {CopyTransfer.StallSeconds} s; it is dropped.");
                transfer.Stop();
                RecordingNetwork.SendCopyGone(client, transfer.CopyId);
            }

            var due = transfer.Rate.Due(Time.unscaledDeltaTime, transfer.Urgent ? UrgentPiecesPerSecond : BackgroundPiecesPerSecond);
            var sent = 0;
            while (sent < due)
            {
                // Starting a queued copy uses none of this frame's pieces.
                if (transfer.File is null && transfer.TryDequeue(out var next))
                {
                    Start(client, transfer, next, urgent: false);
                    continue;
                }

                if (transfer.File is not { } file || !transfer.TryNextPiece(out var offset, out var length)) return;

                RecordingNetwork.SendCopyPiece(client, transfer.CopyId, file, offset, length);
                sent++;
            }
        }

        /// <summary>Starts sending a copy to a player; a file that cannot be read is reported gone.</summary>
        private void Start(ulong client, CopyTransfer transfer, int copyId, bool urgent)
        {
            try
            {
                // The whole file is read at once. Only read and access errors are caught; others
                // propagate.
                transfer.Start(copyId, NameOf(copyId), File.ReadAllBytes(paths[copyId]), urgent);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Plugin.Log.LogWarning($"Could not read {paths[copyId]} to copy it: {ex.Message}");
                RecordingNetwork.SendCopyGone(client, copyId);
            }
        }

        /// <summary>
        /// Only the file name, without its folder, goes with the copy.
        /// </summary>
        private string NameOf(int copyId) => Path.GetFileName(paths[copyId]);
    }
}
