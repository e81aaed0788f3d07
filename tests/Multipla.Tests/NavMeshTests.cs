using Multipla.Performance;
using Unity.AI.Navigation;
using UnityEngine;
using Xunit;

namespace Multipla.Tests;

[Collection(GameCollection.Name)]
public class NavMeshTests
{
    static NavMeshSurface Outside => GameObject.FindGameObjectWithTag("OutsideAINode").GetComponent<NavMeshSurface>();

    // Landing rebuilds the outdoor navmesh in the background: the flag waits for the swap;
    // placing nests before it finishes the build on the main thread.
    [Fact]
    public void LandingRebuildsInTheBackground()
    {
        var surface = Outside;
        var old = surface.navMeshData;
        var builds = surface.StandInBuilds;
        Game.Run("land");
        Assert.Contains("pending 1", Game.Run("navmesh"));
        Assert.False(RoundManager.Instance.bakedNavMesh);
        Assert.Same(old, surface.navMeshData);
        Game.Frames(31);
        Assert.Equal((builds + 1, 0, true), (surface.StandInBuilds, surface.StandInPending, RoundManager.Instance.bakedNavMesh));
        Assert.NotSame(old, surface.navMeshData);
        Assert.True(surface.StandInDataAdded);

        Game.Run("land");
        var nests = Game.Run("nests");
        Assert.Contains("[Warning: Multipla] Outdoor navmesh was still rebuilding", nests);
        Assert.Contains("(bakedNavMesh True)", nests);
        Assert.Equal((builds + 2, 0), (surface.StandInBuilds, surface.StandInPending));
        Game.Frames(31);
        Assert.Equal(builds + 2, surface.StandInBuilds);
        Assert.DoesNotContain("Warning", Game.Run("nests"));
    }

    static NavMeshSurface NewSurface(bool built)
    {
        var surface = new GameObject("test surface").AddComponent<NavMeshSurface>();
        if (built) surface.BuildNavMesh();
        return surface;
    }

    // Without data the build blocks; a newer request supersedes an older one; FinishNow
    // cancels the async build; a surface destroyed meanwhile is dropped quietly.
    [Fact]
    public void BackgroundBuildPaths()
    {
        int done = 0;
        var fresh = NewSurface(built: false);
        BackgroundNavMesh.Start(fresh, "test", () => done++);
        Assert.Equal((1, 1, 0), (done, fresh.StandInBuilds, fresh.StandInPending));

        var surface = NewSurface(built: true);
        var first = 0;
        BackgroundNavMesh.Start(surface, "test", () => first++);
        Game.Frames(10);
        BackgroundNavMesh.Start(surface, "test", () => done++);
        Assert.Equal(1, surface.StandInPending);
        Game.Frames(31);
        Assert.Equal((0, 2, 2), (first, done, surface.StandInBuilds));

        var data = surface.navMeshData;
        BackgroundNavMesh.Start(surface, "test", () => done++);
        Assert.True(BackgroundNavMesh.FinishNow(surface));
        Assert.Equal((3, 0), (surface.StandInBuilds, surface.StandInPending));
        Assert.NotSame(data, surface.navMeshData);
        Assert.False(BackgroundNavMesh.FinishNow(surface));
        data = surface.navMeshData;
        Game.Frames(31);
        Assert.Equal(2, done);
        Assert.Same(data, surface.navMeshData);

        BackgroundNavMesh.Start(surface, "test", () => done++);
        Object.Destroy(surface.gameObject);
        var log = Game.Run("wait 0.6");
        Assert.DoesNotContain("Error", log);
        Assert.DoesNotContain("threw", log);
        Assert.Equal(2, done);
        Assert.False(BackgroundNavMesh.FinishNow(surface));
        Object.Destroy(fresh.gameObject);
    }

    // The prop placer's background rebuild supersedes the landing rebuild of the same surface:
    // once it is swapped in, placing nests counts the navmesh as baked, with no warning.
    [Fact]
    public void PropPlacerSupersedesTheLandingRebuild()
    {
        using var host = new GameProcess("host", Temp.Port(), "", "--plugins", JllPropNavMesh.JllGuid);
        host.WaitFor("[Game] Hosting");
        Assert.Contains("OutsideAINode: data #1, builds 0, pending 1", host.Run("land\nnavmesh", "\nbakedNavMesh"));
        var nests = host.Run("wait 0.6\nnests", "nests placed");
        Assert.Contains("(bakedNavMesh True)", nests);
        Assert.DoesNotContain("Warning", nests);
    }

    // With the navmesh plugin loaded the outdoor build stays vanilla (blocking); with the prop
    // plugin loaded both SpawnProps rebuilds go to the background; the round profiler logs
    // them at takeoff.
    [Fact]
    public void PropPlacerNavMeshPluginAndRoundProfiler()
    {
        using var host = new GameProcess("host", Temp.Port(), "[Diagnostics]\nRoundProfiler = true\n",
            "--plugins", JllPropNavMesh.JllGuid + "," + OutsideNavMesh.NavMeshLibGuid);
        Assert.Contains("already rebuilds the outdoor navmesh in the background", host.WaitFor("[Game] Hosting"));
        var landed = host.Run("land\nnavmesh", "bakedNavMesh True\n");
        Assert.Contains("done, bakedNavMesh True", landed);
        Assert.Matches(@"Navmesh OutsideAINode: data #\d+, builds 1, pending 1", landed);
        Assert.Matches(@"Navmesh CustomNavMesh: data #\d+, builds 0, pending 1", landed);
        var swapped = host.Run("wait 0.6\nnavmesh\ntakeoff", "leaves");
        Assert.Matches(@"Navmesh OutsideAINode: data #\d+, builds 2, pending 0", swapped);
        Assert.Matches(@"Navmesh CustomNavMesh: data #\d+, builds 1, pending 0", swapped);
        var profile = host.WaitFor("podmiana");
        Assert.Matches(@"Round profile: Siatka w tle: [^:]+: 2x, total [\d.]+ ms, longest", profile);
        Assert.Matches(@"Round profile: Siatka: podmiana \([^)]+\): 2x", profile);
    }
}
