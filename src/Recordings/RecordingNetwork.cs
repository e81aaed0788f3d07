/*
 * Carries recordings between the host and the players as Unity Netcode named messages. Players
 * upload finished recordings to the host in pieces; the host sends back the list of its recording
 * labels, copies of recordings, and playback steps. Install must run first: it stores the four
 * components every handler uses and registers the five handlers and the lobby events. Every
 * message begins with the protocol version byte, and each paired Write and Read helper handles the
 * fields after it in the same order. Handlers share the upload assemblies, the dropped upload ids,
 * the clients known to have the mod, the player's copy of the host list and the pending download,
 * and leaving the lobby clears all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Multipla.Networking;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Multipla.Recordings
{
    /// <summary>
    /// Network messages for recordings.
    /// </summary>
    internal static class RecordingNetwork
    {
        /// <summary>
        /// Written first in every message. Each handler passes it to NamedMessages.VersionMatches
        /// and reads nothing more when that returns false.
        /// </summary>
        private const byte ProtocolVersion = 2;
        /// <summary>
        /// Install registers the upload and request names on the host side, and the list, copy and
        /// playback names on the player side.
        /// </summary>
        private const string UploadMessage = "Multipla.RecordingUpload";
        private const string RequestMessage = "Multipla.RecordingRequest";
        private const string ListMessage = "Multipla.RecordingList";
        private const string CopyMessage = "Multipla.RecordingCopy";
        private const string PlaybackMessage = "Multipla.RecordingPlayback";

        // The writer starts small and grows as needed, up to the largest packet that is sent.
        private const int WriterStartBytes = 256;
        /// <summary>
        /// Caps one written message. An upload piece adds 21 header bytes (version 1, id 8, and
        /// three ints of 4), so the piece lengths callers pick plus those bytes must stay within
        /// it.
        /// </summary>
        private const int WriterMaxBytes = 256 * 1024;

        /// <summary>
        /// Keyed by sender client id, so the host holds at most one partly received upload per
        /// player.
        /// </summary>
        private static readonly Dictionary<ulong, PieceAssembly> Uploads = new();
        // Uploads that were given up: the sender may still be sending pieces
        // that are already on the way, and those must not start the upload
        // over again.
        private static readonly Dictionary<ulong, long> DroppedUploads = new();
        // Players who sent the host a request: whoever spoke has the mod.
        private static readonly HashSet<ulong> ModClients = new();

        /// <summary>
        /// Set once by Install; the handlers and senders below use them without null checks.
        /// </summary>
        private static RecordingUploader uploader;
        private static RecordingCopies copies;
        private static SharedPlayback shared;
        private static MonitorPlayback playback;

        /// <summary>
        /// Second field of a copy message, after the version; it decides which fields follow in
        /// OnCopy.
        /// </summary>
        private enum CopyKind : byte { Offer, Piece, Gone }

        /// <summary>
        /// Written right before the play id in every playback message; ReadPacket switches on it
        /// after reading both.
        /// </summary>
        private enum PacketKind : byte { Prepare, Waiting, State, End }

        /// <summary>Whether this device is the host.</summary>
        private static bool IsHost => NetworkManager.Singleton.IsServer;

        /// <summary>Connects recordings to the network. Called once.</summary>
        public static void Install(RecordingUploader uploaderComponent, RecordingCopies copiesComponent,
                                   SharedPlayback sharedComponent, MonitorPlayback playbackComponent)
        {
            uploader = uploaderComponent;
            copies = copiesComponent;
            shared = sharedComponent;
            playback = playbackComponent;

            // Each name is bound to one side only, so a player's upload or request reaches only
            // the host's handler.
            NamedMessages.OnHost(UploadMessage, OnUpload);
            NamedMessages.OnHost(RequestMessage, OnRequest);
            NamedMessages.OnClient(ListMessage, OnList);
            NamedMessages.OnClient(CopyMessage, OnCopy);
            NamedMessages.OnClient(PlaybackMessage, OnPlayback);

            // The host's lobby library is loaded when hosting starts, before any list or copy can
            // be sent from it.
            NamedMessages.HostStarted += RecordingLibrary.Load;
            NamedMessages.JoinedAsClient += () =>
            {
                // Asking for the list also makes the host add this player to ModClients. The reply
                // fills clientList, which Deliver and Handle use as the sign that the host runs
                // Multipla.
                Ask(RecordingRequest.List, 0);
                // A player who keeps others' recordings asks the host for copies.
                if (RecordingState.KeepOthersRecordings)
                {
                    Ask(RecordingRequest.KeepCopies, 0);
                }
            };
            // Clearing all shared state means a later lobby starts with no half-built uploads, no
            // stale dropped ids or list, and no pending download.
            NamedMessages.Left += () =>
            {
                Uploads.Clear();
                DroppedUploads.Clear();
                ModClients.Clear();
                clientList = null;
                download = null;
                uploader.Cancel();
                copies.Reset();
                shared.Cancel();
                playback.Abandon();
            };

            // On the host, any library change pushes the new list to every other client. On a
            // player, or with no network manager, the handler does nothing.
            RecordingLibrary.Changed += () =>
            {
                var manager = NetworkManager.Singleton;
                if (manager != null && manager.IsServer)
                {
                    SendList(NamedMessages.OtherClients());
                }
            };
        }

        /// <summary>Who among the players connected has the mod.</summary>
        public static List<ulong> ClientsWithMod()
        {
            // Only clients still connected are kept. A player who asked something and then left is
            // left out, though its id stays in ModClients until this device leaves.
            return NamedMessages.OtherClients().Where(ModClients.Contains).ToList();
        }

        /// <summary>
        /// Hands over a recording finished on this device: it may keep its own
        /// copy, the host keeps it for the lobby, a player sends it to the host.
        /// </summary>
        public static void Deliver(byte[] file)
        {
            // The own copy is saved before any network check, so it is kept even when the
            // recording cannot go anywhere else.
            if (RecordingState.KeepOwnCopies)
            {
                RecordingLibrary.Save(RecordingLibrary.Own, file);
            }

            var manager = NetworkManager.Singleton;
            // When the manager is no longer listening, the lobby has been left, and nothing more
            // is done.
            if (manager == null || !manager.IsListening)
            {
                Plugin.Log.LogWarning("A recording was finished after leaving the lobby; " +
                                      "only this player's copy is kept.");
                return;
            }

            if (manager.IsServer)
            {
                KeepInLobby(file);
                return;
            }

            // Only the host can keep it: without it, or before the list has arrived,
            // the player's own copy is all there is.
            if (clientList == null)
            {
                Plugin.Log.LogWarning("The host sent no recording list, so it lacks Multipla; " +
                                      "the recording stays only with this player.");
                return;
            }

            // The size is checked before queuing; the host checks each piece again with
            // FilePieces.IsValid.
            if (!FilePieces.IsValidSize(file.Length))
            {
                Plugin.Log.LogWarning($"The recording ({file.Length / 1024 / 1024} MB) is over the " +
                                      $"{FilePieces.MaxFileBytes / 1024 / 1024} MB that can be sent; " +
                                      "it is not sent to the host.");
                return;
            }

            uploader.Enqueue(file);
        }

        /// <summary>Interprets a Multipla subcommand typed to the terminal.</summary>
        public static string Handle(TerminalCommand command)
        {
            if (IsHost)
            {
                // The host answers from its own library and drives shared playback directly, with
                // no messages.
                return command.Action switch
                {
                    TerminalAction.Play => shared.Play(command.Number),
                    TerminalAction.Stop => shared.Stop(),
                    _ => RecordingTexts.List(RecordingLibrary.LobbyLabels()),
                };
            }

            // Until the host's list arrives there is nothing to look up; on a
            // host without Multipla it never does.
            if (clientList == null)
            {
                return RecordingTexts.NoListFromHost;
            }

            switch (command.Action)
            {
                case TerminalAction.Play:
                    // Numbers run from 1, as SendList lists them, so only the upper bound is
                    // checked here. With 3 labels, 4 is refused locally while 3 is sent; numbers
                    // of zero or below go to the host unchecked.
                    if (command.Number > clientList.Count)
                    {
                        return RecordingTexts.NoSuchRecording(command.Number);
                    }
                    Ask(RecordingRequest.Play, command.Number);
                    return RecordingTexts.AskedToPlay(command.Number);
                case TerminalAction.Stop:
                    // Stop needs no number, so 0 is sent.
                    Ask(RecordingRequest.Stop, 0);
                    return RecordingTexts.AskedToStop;
                default:
                    return RecordingTexts.List(clientList);
            }
        }

        /// <summary>
        /// Carries out a request on the host, or sends it to the host from a player.
        /// </summary>
        public static void Request(RecordingRequest request, int number)
        {
            // The host skips the message and uses ServerClientId, so shared.Handle sees the same
            // sender id it would for a remote request.
            if (IsHost)
            {
                // The host acts for itself, with its own client id as the sender.
                shared.Handle(NetworkManager.ServerClientId, request, number);
            }
            else
            {
                Ask(request, number);
            }
        }

        /// <summary>Sends a request to the host without a local argument check.</summary>
        public static void Ask(RecordingRequest request, int number, int bytes = 0)
        {
            using FastBufferWriter writer = new(10, Allocator.Temp);
            // Layout: version byte, request, int number, and an int byte count only for
            // CopyReceived, the one case in which OnRequest reads it.
            writer.WriteValueSafe(ProtocolVersion);
            writer.WriteValueSafe(request);
            writer.WriteValueSafe(number);
            if (request == RecordingRequest.CopyReceived)
            {
                writer.WriteValueSafe(bytes);
            }
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                RequestMessage, NetworkManager.ServerClientId, writer);
        }

        /// <summary>Sends one piece of a recording to the host.</summary>
        public static void SendUploadPiece(long id, byte[] file, int offset, int length)
        {
            using FastBufferWriter writer = new(WriterStartBytes, Allocator.Temp, WriterMaxBytes);
            // Layout: version, 64-bit upload id, then the piece. OnUpload reads them in this order
            // and uses the id to tell one upload from the next.
            writer.WriteValueSafe(ProtocolVersion);
            writer.WriteValueSafe(id);
            WritePiece(writer, file, offset, length);
            // ReliableFragmentedSequenced lets a piece bigger than one transport packet arrive
            // whole and in order.
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                UploadMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>Announces a copy of a recording, with its size.</summary>
        public static void SendCopyOffer(int copyId, RecordingFolder.Entry entry,
                                         IReadOnlyList<ulong> clients)
        {
            // With no receivers, it returns before the writer is created.
            if (clients.Count == 0)
            {
                return;
            }

            using FastBufferWriter writer = new(WriterStartBytes, Allocator.Temp, WriterMaxBytes);
            writer.WriteValueSafe(ProtocolVersion);
            writer.WriteValueSafe(CopyKind.Offer);
            writer.WriteValueSafe(copyId);
            // The size goes before the info. OnCopy refuses sizes that fail
            // FilePieces.IsValidSize, so no copy is expected for them.
            writer.WriteValueSafe(entry.Bytes);
            WriteInfo(writer, entry.Info);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                CopyMessage, clients, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>Sends one piece of a copy to one player.</summary>
        public static void SendCopyPiece(ulong client, int copyId, byte[] file, int offset, int length)
        {
            using FastBufferWriter writer = new(WriterStartBytes, Allocator.Temp, WriterMaxBytes);
            writer.WriteValueSafe(ProtocolVersion);
            writer.WriteValueSafe(CopyKind.Piece);
            writer.WriteValueSafe(copyId);
            WritePiece(writer, file, offset, length);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                CopyMessage, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>Says the host no longer has a copy.</summary>
        public static void SendCopyGone(ulong client, int copyId)
        {
            using FastBufferWriter writer = new(6, Allocator.Temp);
            writer.WriteValueSafe(ProtocolVersion);
            writer.WriteValueSafe(CopyKind.Gone);
            writer.WriteValueSafe(copyId);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                CopyMessage, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>Sends a playback step to everyone else, and runs it here.</summary>
        public static void Broadcast(PlaybackPacket packet)
        {
            // The host runs the step itself first, because it does not receive its own named
            // messages.
            playback.Receive(packet);
            Send(packet, NamedMessages.OtherClients());
        }

        /// <summary>Sends a playback step to the given players.</summary>
        public static void Send(PlaybackPacket packet, IReadOnlyList<ulong> clients)
        {
            // With no receivers, nothing is written or sent.
            if (clients.Count == 0)
            {
                return;
            }

            using FastBufferWriter writer = new(WriterStartBytes, Allocator.Temp, WriterMaxBytes);
            writer.WriteValueSafe(ProtocolVersion);
            WritePacket(writer, packet);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                PlaybackMessage, clients, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>Called when a copy being received changes: more pieces, or its end.</summary>
        public static void CopyChanged(int copyId, PieceAssembly file)
        {
            // Changes to any copy other than the one this device is waiting to watch are ignored.
            if (download is not { } current || current.copyId != copyId)
            {
                return;
            }

            var (playId, label, _) = current;

            // A null file means the copy failed. The host is told Failed with the play id, not the
            // copy id.
            if (file == null)
            {
                download = null;
                Ask(RecordingRequest.Failed, playId);
                return;
            }

            // While pieces are still arriving, only the progress is shown for the play.
            if (!file.IsComplete)
            {
                playback.DownloadProgress(playId, file.Progress);
                return;
            }

            // Cleared before Show, so any later change to the same copy no longer matches.
            download = null;
            Show(playId, file.File, label);
        }

        /// <summary>Puts a recording in the lobby and offers it to the players who asked for it.</summary>
        private static void KeepInLobby(byte[] file)
        {
            // Save may return null; then nothing is offered.
            if (RecordingLibrary.Save(RecordingLibrary.Lobby, file) is { } entry)
            {
                copies.OfferToReceivers(entry);
            }
        }

        /// <summary>Sends the labels of the recordings the host has, numbered from 1.</summary>
        private static void SendList(IReadOnlyList<ulong> clients)
        {
            if (clients.Count == 0)
            {
                return;
            }

            using FastBufferWriter writer = new(WriterStartBytes, Allocator.Temp, WriterMaxBytes);
            // Layout: version, int count, then each label. The first label is recording 1 in
            // Handle's number check.
            writer.WriteValueSafe(ProtocolVersion);
            var labels = RecordingLibrary.LobbyLabels();
            writer.WriteValueSafe(labels.Count);
            foreach (var label in labels)
            {
                writer.WriteValueSafe(label);
            }
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                ListMessage, clients, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }

        private static bool VersionMatches(ulong senderId, FastBufferReader reader)
        {
            return NamedMessages.VersionMatches(reader, ProtocolVersion, "recording", senderId);
        }

        // --- Messages: players to the host ----------------------------------

        private static void OnUpload(ulong senderId, FastBufferReader reader)
        {
            if (!VersionMatches(senderId, reader))
            {
                return;
            }

            // The id is read before the dropped check so it can be compared. Once upload 7 from a
            // player is dropped, its remaining pieces return here, and the first valid piece with
            // another id clears the mark.
            reader.ReadValueSafe(out long id);

            // Pieces of an upload that was given up are ignored, so that they
            // do not start it over again.
            if (DroppedUploads.TryGetValue(senderId, out long dropped) && dropped == id)
            {
                return;
            }

            // When the header fails FilePieces.IsValid, ReadPiece returns false without reading
            // the piece bytes.
            bool valid = ReadPiece(reader, out int fileBytes, out int offset, out byte[] piece);

            // Continue gets the sender's current assembly, or null if there is none. A null result
            // is logged as out of order.
            PieceAssembly continued = valid
                ? PieceAssembly.Continue(Uploads.GetValueOrDefault(senderId), id, fileBytes, offset, piece)
                : null;

            // A piece that does not fit the file, or comes out of order, breaks
            // one recording, not all the others.
            if (continued == null)
            {
                // fileBytes is logged even when invalid, because ReadPiece fills it before
                // checking.
                Plugin.Log.LogWarning(valid
                    ? $"Player {senderId} sent a recording piece out of order; the recording is dropped."
                    : $"Player {senderId} sent a recording piece that does not fit a file of {fileBytes} bytes " +
                      $"(at most {FilePieces.MaxFileBytes}); the recording is dropped.");
                Uploads.Remove(senderId);
                // Only one dropped id is kept per sender; a later drop overwrites it.
                DroppedUploads[senderId] = id;
                return;
            }

            // An accepted piece clears any dropped mark for this sender.
            DroppedUploads.Remove(senderId);
            if (!continued.IsComplete)
            {
                Uploads[senderId] = continued;
                return;
            }

            // The finished assembly is removed before the file is saved and offered, so the
            // sender's next upload starts with no assembly.
            Uploads.Remove(senderId);
            KeepInLobby(continued.File);
        }

        private static void OnRequest(ulong senderId, FastBufferReader reader)
        {
            if (!VersionMatches(senderId, reader))
            {
                return;
            }

            // The number is read for every request; the extra byte count is read only in the
            // CopyReceived case, matching Ask.
            reader.ReadValueSafe(out RecordingRequest request);
            reader.ReadValueSafe(out int number);
            // Anyone who speaks to the host has the mod.
            ModClients.Add(senderId);

            switch (request)
            {
                case RecordingRequest.List:
                    SendList(new[] { senderId });
                    break;
                case RecordingRequest.Play:
                    Plugin.Log.LogInfo($"Player {senderId} asked to show recording {number}.");
                    shared.Play(number);
                    break;
                case RecordingRequest.KeepCopies:
                    copies.AddReceiver(senderId);
                    break;
                case RecordingRequest.Missing:
                case RecordingRequest.MissingNow:
                    // Missing and MissingNow differ only in the flag passed to copies.Request.
                    copies.Request(senderId, number, request == RecordingRequest.MissingNow);
                    break;
                case RecordingRequest.CopyReceived:
                    reader.ReadValueSafe(out int bytes);
                    copies.Received(senderId, number, bytes);
                    break;
                default:
                    // Requests with no case above, such as Stop, Ready and Failed sent through
                    // Ask, go to shared playback with the sender id.
                    shared.Handle(senderId, request, number);
                    break;
            }
        }

        // --- Messages: host to the players ----------------------------------

        private static IReadOnlyList<string> clientList;

        /// <summary>
        /// Replaces the stored list as a whole. A count of zero gives an empty but non-null list,
        /// which still marks the host as having Multipla.
        /// </summary>
        private static void OnList(ulong senderId, FastBufferReader reader)
        {
            if (!VersionMatches(senderId, reader))
            {
                return;
            }

            reader.ReadValueSafe(out int count);
            var labels = new string[count];
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out labels[i]);
            }
            clientList = labels;
        }

        // (play id, label, copy id) while this device waits for the file to arrive.
        private static (int playId, string label, int copyId)? download;

        private static void OnCopy(ulong senderId, FastBufferReader reader)
        {
            if (!VersionMatches(senderId, reader))
            {
                return;
            }

            reader.ReadValueSafe(out CopyKind kind);
            reader.ReadValueSafe(out int copyId);
            // Gone carries nothing after the copy id.
            if (kind == CopyKind.Gone)
            {
                Plugin.Log.LogWarning($"The host cannot send recording copy {copyId}.");
                copies.Broken(copyId);
                return;
            }

            // An offer of a size that fails the check is logged and not passed on.
            if (kind == CopyKind.Offer)
            {
                reader.ReadValueSafe(out int bytes);
                var info = ReadInfo(reader);
                if (FilePieces.IsValidSize(bytes))
                {
                    copies.Offered(copyId, info, bytes);
                }
                else
                {
                    Plugin.Log.LogWarning($"The host offered a recording of {bytes} bytes; it is refused.");
                }
                return;
            }

            // A piece whose header fails the check marks the copy lost; its bytes are left unread.
            if (ReadPiece(reader, out int fileBytes, out int offset, out byte[] piece))
            {
                copies.Piece(copyId, fileBytes, offset, piece);
            }
            else
            {
                copies.Lost(copyId);
            }
        }

        private static void OnPlayback(ulong senderId, FastBufferReader reader)
        {
            if (!VersionMatches(senderId, reader))
            {
                return;
            }

            // ReadPacket throws ArgumentOutOfRangeException for an unknown kind, and the exception
            // leaves this handler.
            var packet = ReadPacket(reader);
            // Prepare is handled here and not passed to playback, because it may start a download
            // first.
            if (packet is PlaybackPrepare prepare)
            {
                Prepare(prepare);
                return;
            }

            // An End for the play being downloaded stops the wait, so later copy changes are
            // ignored; the End is still passed on.
            if (packet is PlaybackEnd stopped && download?.playId == stopped.PlayId)
            {
                download = null;
            }
            playback.Receive(packet);
        }

        private static void Prepare(PlaybackPrepare prepare)
        {
            // A new prepare drops any earlier pending download without telling the host it failed.
            download = null;
            string label = RecordingRules.Label(prepare.Number, prepare.Info);

            // A copy already on disk with the same name and size is shown right away.
            if (RecordingLibrary.FindLocal(RecordingRules.FileName(prepare.Info),
                                           prepare.FileBytes) is { } local)
            {
                try
                {
                    // Only the read is guarded here; a file that reads but is broken is handled
                    // inside Show.
                    Show(prepare.PlayId, File.ReadAllBytes(local), label);
                    return;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // The copy could not be read: it is fetched from the host instead.
                    Plugin.Log.LogWarning($"Could not read {local}, asking the host for it again: {e.Message}");
                }
            }

            // Otherwise the host is asked to send the file.
            if (!FilePieces.IsValidSize(prepare.FileBytes))
            {
                Plugin.Log.LogWarning($"The host announced a recording of {prepare.FileBytes} bytes; it is refused.");
                Ask(RecordingRequest.Failed, prepare.PlayId);
                return;
            }

            // Set before asking, so CopyChanged recognizes the pieces of this copy when they come.
            download = (prepare.PlayId, label, prepare.CopyId);
            playback.ShowDownload(prepare.PlayId, label);
            // The copy is asked for by copy id with MissingNow, which sets the third argument of
            // copies.Request to true on the host.
            Ask(RecordingRequest.MissingNow, prepare.CopyId);
        }

        private static void Show(int playId, byte[] file, string label)
        {
            try
            {
                // RecordingFile.Read throws InvalidDataException for a broken file; the host is
                // then told Failed, and Ready is sent only after Show succeeds.
                playback.Show(playId, RecordingFile.Read(file), label);
            }
            catch (InvalidDataException e)
            {
                Plugin.Log.LogError($"The recording to watch is broken: {e.Message}");
                Ask(RecordingRequest.Failed, playId);
                return;
            }

            // The host waits for this before sending the first playback step.
            Ask(RecordingRequest.Ready, playId);
        }

        // --- Serialization --------------------------------------------------

        // Each piece carries the size of the whole file, its offset and its
        // length; the reader checks them before reading the bytes.
        private static void WritePiece(FastBufferWriter writer, byte[] file, int offset, int length)
        {
            // For example, a 600000-byte file sent in 262144-byte pieces has its last piece at
            // offset 524288 with length 75712; every piece repeats 600000.
            writer.WriteValueSafe(file.Length);
            writer.WriteValueSafe(offset);
            writer.WriteValueSafe(length);
            // Netcode takes the byte count before the start offset here.
            writer.WriteBytesSafe(file, length, offset);
        }

        /// <summary>
        /// The three ints are checked together by FilePieces.IsValid before any array is made, so a
        /// bad length allocates nothing. On failure the piece is an empty array.
        /// </summary>
        private static bool ReadPiece(FastBufferReader reader, out int fileBytes, out int offset, out byte[] piece)
        {
            reader.ReadValueSafe(out fileBytes);
            reader.ReadValueSafe(out offset);
            reader.ReadValueSafe(out int length);
            piece = System.Array.Empty<byte>();
            if (!FilePieces.IsValid(fileBytes, offset, length))
            {
                return false;
            }
            // The reader copies exactly length bytes into the new array.
            piece = new byte[length];
            reader.ReadBytesSafe(ref piece, length);
            return true;
        }

        private static void WriteInfo(FastBufferWriter writer, RecordingInfo info)
        {
            // ReadInfo reads these five fields in the same order.
            writer.WriteValueSafe(info.Player);
            writer.WriteValueSafe(info.Moon);
            writer.WriteValueSafe(info.Day);
            writer.WriteValueSafe(info.Cause);
            // Only the ticks are sent. The reader always rebuilds them as a UTC DateTime.
            writer.WriteValueSafe(info.RecordedAtUtc.Ticks);
        }

        private static RecordingInfo ReadInfo(FastBufferReader reader)
        {
            reader.ReadValueSafe(out string player);
            reader.ReadValueSafe(out string moon);
            reader.ReadValueSafe(out int day);
            reader.ReadValueSafe(out string cause);
            reader.ReadValueSafe(out long ticks);
            return new RecordingInfo(player, moon, day, cause, new DateTime(ticks, DateTimeKind.Utc));
        }

        private static void WritePacket(FastBufferWriter writer, PlaybackPacket packet)
        {
            // Each case writes the kind, then the play id, then its own fields. ReadPacket reads
            // the kind and play id before switching, so the play id must stay second in every
            // case.
            switch (packet)
            {
                case PlaybackPrepare prepare:
                    writer.WriteValueSafe(PacketKind.Prepare);
                    writer.WriteValueSafe(prepare.PlayId);
                    writer.WriteValueSafe(prepare.Number);
                    // The wire order is number, file size, copy id, then info, and ReadPacket
                    // reads it the same way even though its constructor takes info before the
                    // size.
                    writer.WriteValueSafe(prepare.FileBytes);
                    writer.WriteValueSafe(prepare.CopyId);
                    WriteInfo(writer, prepare.Info);
                    break;
                case PlaybackWaiting waiting:
                    writer.WriteValueSafe(PacketKind.Waiting);
                    writer.WriteValueSafe(waiting.PlayId);
                    writer.WriteValueSafe(waiting.Ready);
                    writer.WriteValueSafe(waiting.Players);
                    break;
                case PlaybackState state:
                    writer.WriteValueSafe(PacketKind.State);
                    writer.WriteValueSafe(state.PlayId);
                    writer.WriteValueSafe(state.Playing);
                    writer.WriteValueSafe(state.PositionMs);
                    break;
                case PlaybackEnd end:
                    writer.WriteValueSafe(PacketKind.End);
                    writer.WriteValueSafe(end.PlayId);
                    break;
                // Writing is refused for any packet type without a case, so nothing is sent that
                // ReadPacket could not read.
                default:
                    throw new ArgumentOutOfRangeException(nameof(packet), packet.GetType().Name,
                                                          "Unknown playback packet.");
            }
        }

        private static PlaybackPacket ReadPacket(FastBufferReader reader)
        {
            // The play id is read for every kind; End has no further fields.
            reader.ReadValueSafe(out PacketKind kind);
            reader.ReadValueSafe(out int playId);
            switch (kind)
            {
                case PacketKind.Prepare:
                    reader.ReadValueSafe(out int number);
                    reader.ReadValueSafe(out int fileBytes);
                    reader.ReadValueSafe(out int copyId);
                    return new PlaybackPrepare(playId, number, ReadInfo(reader), fileBytes, copyId);
                case PacketKind.Waiting:
                    // Waiting carries two ints, the ready count and the player count.
                    reader.ReadValueSafe(out int ready);
                    reader.ReadValueSafe(out int players);
                    return new PlaybackWaiting(playId, ready, players);
                case PacketKind.State:
                    reader.ReadValueSafe(out bool playing);
                    reader.ReadValueSafe(out int position);
                    return new PlaybackState(playId, playing, position);
                case PacketKind.End:
                    return new PlaybackEnd(playId);
                default:
                    // A kind byte outside the four known values ends reading with an exception
                    // rather than a guessed packet.
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown playback packet from the host.");
            }
        }
    }
}
