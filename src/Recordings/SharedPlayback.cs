/*
 * Shows a chosen recording on the local monitor and on every client that has the mod, and keeps
 * them in step. Play reads the file, ends any running show, starts a new Show with a fresh playId
 * and sends the recording to the clients it found. Handle takes their replies and controls, and
 * Update runs each frame: it drops disconnected players, reports how many are ready and starts
 * playback once nobody is waiting. The current show and playId are shared by all three, and Attach
 * has to run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Multipla.Recordings;

/// <summary>
/// The show's host side: chooses a recording, sends it to everyone with the mod,
/// waits until each of them has read it, starts once all are ready and relays
/// playback controls to the rest.
/// </summary>
internal sealed class SharedPlayback : MonoBehaviour
{
    private MonitorPlayback monitor;
    private RecordingCopies copies;
    /// <summary>
    /// Goes up by one with every Play that reads its file, and tags every message sent, so replies
    /// to an earlier show can be told apart from the current one.
    /// </summary>
    private int playId;
    private Show show;

    public void Attach(MonitorPlayback localMonitor, RecordingCopies lobbyCopies)
    {
        monitor = localMonitor;
        copies = lobbyCopies;
    }

    /// <summary>
    /// Puts the recording on for everyone who has the mod and on the local monitor.
    /// </summary>
    public string Play(int number)
    {
        RecordingFolder.Entry? entry = RecordingLibrary.Lobby.At(number);
        if (entry is not { } chosen)
        {
            Plugin.Log.LogWarning($"There is no recording {number} to show.");
            return RecordingTexts.NoSuchRecording(number);
        }

        // The file is read before Stop is called, so a missing or broken recording leaves the
        // current show running; exceptions of any other kind are not caught here.
        Recording recording;
        try
        {
            recording = RecordingFile.Read(File.ReadAllBytes(chosen.Path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Plugin.Log.LogError($"Could not read recording {number}: {error.Message}");
            return RecordingTexts.CannotRead(number, error.Message);
        }

        // Stop runs before playId is raised, so its PlaybackEnd still carries the old show's id.
        Stop();
        playId++;
        // Only clients with the mod at this moment are asked to prepare; anyone joining later is
        // not part of the show.
        List<ulong> clients = RecordingNetwork.ClientsWithMod();
        show = new Show(playId, clients);
        monitor.Show(playId, recording, RecordingRules.Label(number, recording.Info));

        RecordingNetwork.Send(
            new PlaybackPrepare(playId, number, recording.Info, chosen.Bytes, copies.IdOf(chosen.Path)),
            clients);
        return RecordingTexts.Preparing(number);
    }

    /// <summary>
    /// Stops whatever is being shown.
    /// </summary>
    public string Stop()
    {
        if (show == null)
        {
            return RecordingTexts.NothingPlaying;
        }

        show = null;
        RecordingNetwork.Broadcast(new PlaybackEnd(playId));
        return RecordingTexts.Stopped;
    }

    /// <summary>
    /// Clears the show without broadcasting PlaybackEnd, unlike Stop.
    /// </summary>
    public void Cancel()
    {
        show = null;
    }

    public void Handle(ulong senderId, RecordingRequest request, int number)
    {
        if (show == null)
        {
            return;
        }

        switch (request)
        {
            case RecordingRequest.Ready:
                // Ready and Failed count only for the current PlayId, so a late reply to a
                // replaced show changes nothing.
                if (number == show.PlayId)
                {
                    show.Waiting.Remove(senderId);
                }
                break;
            case RecordingRequest.Failed:
                if (number == show.PlayId)
                {
                    Plugin.Log.LogWarning($"Player {senderId} cannot play the recording; it starts without them.");
                    show.Waiting.Remove(senderId);
                    // A failed client also leaves Players, so the total shrinks instead of the
                    // show waiting for it.
                    show.Players.Remove(senderId);
                }
                break;
            case RecordingRequest.Stop:
                // A number of 0 stops whatever show is running.
                if (number == 0 || number == show.PlayId)
                {
                    Stop();
                }
                break;
            case RecordingRequest.TogglePause:
                if (show.Started && number == show.PlayId)
                {
                    // Asks everyone for the opposite of the monitor's current playing state, at
                    // its current position.
                    RecordingNetwork.Broadcast(new PlaybackState(playId, !monitor.IsPlaying, monitor.PositionMs));
                }
                break;
            case RecordingRequest.Seek:
                // Here number is not checked against PlayId; it goes to RecordingRules.Seek with
                // the current position and duration to work out the new position.
                if (show.Started)
                {
                    RecordingNetwork.Broadcast(new PlaybackState(
                        playId, monitor.IsPlaying, RecordingRules.Seek(monitor.PositionMs, number, monitor.DurationMs)));
                }
                break;
            default:
                Plugin.Log.LogWarning($"Player {senderId} sent an unknown recording request {request}; it is ignored.");
                break;
        }
    }

    private void Update()
    {
        if (show == null)
        {
            return;
        }

        // Once started, the only remaining job is to end the show when the local monitor finishes.
        if (show.Started)
        {
            if (monitor.Finished)
            {
                Stop();
            }
            return;
        }

        IReadOnlyList<ulong> connected = NetworkManager.Singleton.ConnectedClientsIds;
        show.Players.RemoveWhere(id => !connected.Contains(id));
        show.Waiting.RemoveWhere(id => !connected.Contains(id));

        (int ready, int total) = (show.Players.Count - show.Waiting.Count + 1, show.Players.Count + 1);
        // LastReported starts at (0, 0) and total is at least 1, so the first frame always
        // reports; after that only changes are sent.
        if ((ready, total) != show.LastReported)
        {
            show.LastReported = (ready, total);
            RecordingNetwork.Broadcast(new PlaybackWaiting(playId, ready, total));
        }

        if (show.Waiting.Count > 0)
        {
            return;
        }

        // Started is set before the broadcast, so playback begins only once; with no modded
        // clients this happens on the first frame.
        show.Started = true;
        RecordingNetwork.Broadcast(new PlaybackState(playId, true, 0));
    }

    /// <summary>
    /// Players are the clients the show counts; Waiting is the subset not yet ready.
    /// </summary>
    private sealed class Show
    {
        public Show(int playId, IEnumerable<ulong> clients)
        {
            PlayId = playId;
            Players = [.. clients];
            Waiting = [.. Players];
        }

        public int PlayId { get; }
        public HashSet<ulong> Players { get; }
        public HashSet<ulong> Waiting { get; }
        public (int ready, int total) LastReported { get; set; }
        public bool Started { get; set; }
    }
}
