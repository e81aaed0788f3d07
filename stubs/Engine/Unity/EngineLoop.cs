// Stand-in for Unity's player loop: one call runs one frame of the scene (messages, async completions, camera
// rendering events, the audio mix, end-of-frame destruction). Only the stand-in game calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine;

public static class EngineLoop
{
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<Object> PendingDestroy = new();
    internal static readonly List<Action> Due = new();
    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

    /// <summary>Frame start, after Time advanced: the network pump.</summary>
    public static event Action BeforeUpdate;

    /// <summary>Frame end, before destruction: state broadcasts and printing.</summary>
    public static event Action AfterFrame;

    public static void Frame(float deltaTime = 1f / 60f)
    {
        Time.Advance(deltaTime);
        InputSystem.Keyboard.NextFrame();
        BeforeUpdate?.Invoke();
        RunDue();

        var behaviours = Live<MonoBehaviour>();
        foreach (var behaviour in behaviours.Where(b => !b.started && b.isActiveAndEnabled))
        {
            behaviour.started = true;
            Send(behaviour, "Start");
        }
        // No FixedUpdate is sent; this loop runs Update and LateUpdate once per frame, while Unity
        // also calls FixedUpdate on its fixed timestep.
        foreach (var behaviour in behaviours.Where(b => b.started && b.isActiveAndEnabled)) Send(behaviour, "Update");
        AsyncOperation.Tick();
        foreach (var behaviour in behaviours.Where(b => b.started && b.isActiveAndEnabled)) Send(behaviour, "LateUpdate");

        foreach (var camera in Live<Camera>().Where(c => c.isActiveAndEnabled))
        {
            // Nothing is drawn between the begin and end events, so no camera renders into its
            // target here, unlike Unity.
            RenderPipelineManager.RaiseBegin(camera);
            RenderPipelineManager.RaiseEnd(camera);
        }
        AudioMixer.Mix(deltaTime);
        AfterFrame?.Invoke();

        var doomed = PendingDestroy.ToList();
        PendingDestroy.Clear();
        foreach (var obj in doomed) DestroyNow(obj);
    }

    /// <summary>Callbacks queued for the next frame (GPU readbacks).</summary>
    private static void RunDue()
    {
        var due = Due.ToList();
        Due.Clear();
        foreach (var action in due) Guard(action, "a queued callback");
    }

    internal static List<T> Live<T>() =>
        Objects.Where(g => !g.destroyed).SelectMany(g => g.Components).Where(c => !c.destroyed).OfType<T>().ToList();

    internal static void Wake(Component component)
    {
        if (component.awoken || component.destroyed) return;
        component.awoken = true;
        Send(component, "Awake");
        if (component is Behaviour { enabled: true }) Send(component, "OnEnable");
    }

    internal static void Disable(Component component)
    {
        if (component.awoken && component is Behaviour { enabled: true }) Send(component, "OnDisable");
    }

    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj.destroyed) return;
        switch (obj)
        {
            case GameObject gameObject:
                foreach (var child in gameObject.transform.Children.ToList()) DestroyNow(child.gameObject);
                foreach (var component in gameObject.Components.Where(c => c is not Transform).ToList()) DestroyNow(component);
                gameObject.transform.destroyed = gameObject.destroyed = true;
                gameObject.transform.SetParent(null, false);
                Objects.Remove(gameObject);
                break;
            case Transform transform:
                DestroyNow(transform.gameObject);
                break;
            case Component component:
                // Only OnDestroy is sent, while Unity first sends OnDisable to an enabled
                // behaviour it destroys.
                if (component.awoken) Send(component, "OnDestroy");
                component.destroyed = true;
                component.gameObject.Components.Remove(component);
                break;
            default:
                obj.destroyed = true;
                break;
        }
    }

    /// <summary>Sends a Unity message by reflection, as the engine does: any access level, declared on any base.</summary>
    internal static void Send(Component component, string message, params object[] arguments)
    {
        var method = MessageOf(component.GetType(), message);
        if (method != null) Guard(() => method.Invoke(component, method.GetParameters().Length == 0 ? null : arguments), $"{component.GetType().Name}.{message}");
    }

    internal static MethodInfo MessageOf(Type type, string message)
    {
        if (Messages.TryGetValue((type, message), out var found)) return found;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var t = type; t != null && found == null && t != typeof(Component); t = t.BaseType)
            found = t.GetMethods(flags).FirstOrDefault(m => m.Name == message && m.GetParameters().Length == (message == "OnAudioFilterRead" ? 2 : 0));
        return Messages[(type, message)] = found;
    }

    /// <summary>An exception in one message is logged and the frame goes on, as in Unity.</summary>
    internal static void Guard(Action action, string where)
    {
        try
        {
            action();
        }
        catch (Exception error)
        {
            var inner = error is TargetInvocationException { InnerException: { } cause } ? cause : error;
            Console.Out.WriteLine($"[Error  :     Unity] {where}: {inner}");
        }
    }
}
