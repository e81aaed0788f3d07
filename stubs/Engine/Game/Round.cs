// Stand-in for the game's round objects: StartOfRound (the ship scene: items, the ship monitor, voice chat, the
// players), RoundManager (landing: outdoor hazards and the navmesh, enemy nests), SelectableLevel, EndOfGameStats,
// CauseOfDeath, DeadBodyInfo and EnemyAI, and the stand-in's own input state.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.AI.Navigation;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public AllItemsList allItemsList;
    public ManualCameraRenderer mapScreen;
    public DissonanceComms voiceChatModule;
    public SelectableLevel currentLevel;
    public EndOfGameStats gameStats = new();
    public PlayerControllerB localPlayerController;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Console.Out.WriteLine($"[Game] The ship is in orbit around {currentLevel.PlanetName}, day {gameStats.daysSpent + 1}.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        Console.Out.WriteLine("[Game] The ship scene is unloaded.");
    }

    /// <summary>The round's end: the ship takes off and the day is over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        gameStats.daysSpent++;
        Console.Out.WriteLine($"[Game] The ship leaves {currentLevel.PlanetName}; {gameStats.daysSpent} day(s) spent.");
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    public bool bakedNavMesh;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOutsideHazards()
    {
        bakedNavMesh = false;
        Console.Out.WriteLine("[Game] SpawnOutsideHazards: trees and rocks placed; rebuilding the outdoor navmesh.");
        GameObject.FindGameObjectWithTag("OutsideAINode").GetComponent<NavMeshSurface>().BuildNavMesh();
        bakedNavMesh = true;
        Console.Out.WriteLine($"[Game] SpawnOutsideHazards: done, bakedNavMesh {bakedNavMesh}.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PredictAllOutsideEnemies()
    {
        Console.Out.WriteLine(bakedNavMesh
            ? "[Game] PredictAllOutsideEnemies: outside enemy nests placed on the outdoor navmesh (bakedNavMesh True)."
            : "[Game] PredictAllOutsideEnemies: outside enemy nests placed on a stale navmesh (bakedNavMesh False).");
    }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
}

[Serializable]
public class EndOfGameStats
{
    public int daysSpent;
}

public enum CauseOfDeath
{
    Unknown, Mauling, Crushing,
}

public class DeadBodyInfo : MonoBehaviour
{
}

public class EnemyAI : MonoBehaviour
{
}

/// <summary>Stand-in only: the input the stand-in game holds down for the local player.</summary>
public static class StandInInput
{
    public static bool SprintHeld;
}
