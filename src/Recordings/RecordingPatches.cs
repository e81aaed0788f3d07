/*
 * Sets up the death-recording feature and hooks it into the game. Install binds the config first.
 * If recordings are enabled, it builds one hidden persistent object that carries the recorder,
 * monitor playback, copies, shared playback and uploader, and gives them to RecordingNetwork. Only
 * then does it apply the Harmony patches in this class. When Enabled is false, nothing is patched
 * and the terminal word reaches the game untouched. The patches answer the terminal command and
 * delete recordings tied to a save file that is reset or deleted.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Multipla.Recordings.Web;
using System;
using UnityEngine;

namespace Multipla.Recordings;

[HarmonyPatch]
static class RecordingPatches
{
    /// <summary>
    /// One terminal node reused for every recording reply, created on the first recognised command.
    /// </summary>
    static TerminalNode page;
    /// <summary>
    /// Stays null when the web page setting is off or the server failed to start; OpenWebPage
    /// relies on this.
    /// </summary>
    static RecordingServer webPage;

    public static void Install(ConfigFile config, Harmony harmony)
    {
        RecordingState.Bind(config);

        if (!RecordingState.Enabled)
        {
            Plugin.Log.LogInfo("Recordings are turned off in the config.");
            return;
        }

        var recordings = new GameObject("Multipla.Recordings") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(recordings);
        recordings.AddComponent<DeathRecorder>();
        var monitor = recordings.AddComponent<MonitorPlayback>();
        var copies = recordings.AddComponent<RecordingCopies>();
        var shared = recordings.AddComponent<SharedPlayback>();
        shared.Attach(monitor, copies);
        RecordingNetwork.Install(recordings.AddComponent<RecordingUploader>(), copies, shared, monitor);

        // Patching comes after all components exist, so HandleCommand never runs before
        // RecordingNetwork.Install.
        harmony.PatchAll(typeof(RecordingPatches));

        if (RecordingState.WebPage)
        {
            StartWebPage();
        }
    }

    static void StartWebPage()
    {
        var server = new RecordingServer(RecordingLibrary.Root, RecordingState.WebPagePort,
                                         message => Plugin.Log.LogWarning(message));
        if (!server.Start())
        {
            // A failed server is disposed and webPage stays null, so the terminal later reports
            // the failure instead of opening an address nobody serves.
            server.Dispose();
            return;
        }

        webPage = server;
        Application.quitting += server.Dispose;
        Plugin.Log.LogInfo("Recordings web page: " + server.Address);
    }

    static string OpenWebPage()
    {
        if (webPage == null)
        {
            // A null server has two causes, and the setting tells them apart: turned off, or
            // failed to start.
            return RecordingState.WebPage
                ? RecordingTexts.WebPageFailed(RecordingState.WebPagePort)
                : RecordingTexts.WebPageOff;
        }

        Application.OpenURL(webPage.Address);
        return RecordingTexts.WebPageOpened(webPage.Address);
    }

    // The terminal reads the command and answers in one call, so it is intercepted here rather
    // than driven from the networking code.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
    [HarmonyPrefix]
    static bool HandleCommand(Terminal __instance, ref TerminalNode __result)
    {
        string text = __instance.screenText.text;
        // The last textAdded characters of the screen text are taken as the phrase just typed.
        // Empty entries are dropped, so repeated spaces do not create empty words.
        var words = text[(text.Length - __instance.textAdded)..]
                    .Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        TerminalCommand? command = RecordingRules.ParseCommand(words);
        if (command is null)
        {
            // Not a recording command, so the game's own parser runs.
            return true;
        }

        if (page == null)
        {
            page = ScriptableObject.CreateInstance<TerminalNode>();
            page.clearPreviousText = true;
        }

        // The web page is handled locally; list, stop and play go through the network layer, which
        // returns the reply text.
        page.displayText = command.Value.Action == TerminalAction.WebPage
            ? OpenWebPage()
            : RecordingNetwork.Handle(command.Value);
        __result = page;
        // Returning false skips the game's parser, so it does not answer the same phrase again.
        return false;
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
    [HarmonyPostfix]
    static void DeleteWhenFired(GameNetworkManager __instance)
    {
        // Only the hosting game deletes the recordings of its current save on reset.
        if (__instance.isHostingGame)
        {
            RecordingLibrary.DeleteFor(__instance.currentSaveFileName);
        }
    }

    /// <summary>
    /// Any deletion through ES3.DeleteFile(string) also deletes the recordings for that path,
    /// whether or not this player hosts.
    /// </summary>
    [HarmonyPatch(typeof(ES3), nameof(ES3.DeleteFile), typeof(string))]
    [HarmonyPostfix]
    static void DeleteWithSaveFile(string filePath) => RecordingLibrary.DeleteFor(filePath);
}
