// Stand-in for Unity's Object, ScriptableObject and HideFlags: named engine objects whose destroyed instances compare
// equal to null, with Destroy, Instantiate and the scene searches the plugin uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

[Flags]
public enum HideFlags { HideAndDontSave = 61 }

public class Object
{
    internal bool destroyed;
    private string objectName = "";

    public virtual string name { get => objectName; set => objectName = value; }
    public HideFlags hideFlags { get; set; }

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    public override string ToString() => name;

    /// <summary>Destroyed at the end of the frame.</summary>
    public static void Destroy(Object obj)
    {
        if (obj is not null && !obj.destroyed) EngineLoop.PendingDestroy.Add(obj);
    }

    /// <summary>
    /// The body is empty, so nothing changes, while Unity moves the object to a scene that survives
    /// scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        // Any other Object throws here, while Unity's Instantiate also copies assets such as
        // materials and ScriptableObjects.
        var source = original is Component c ? c.gameObject : original as GameObject
            ?? throw new ArgumentException("Only GameObjects and components can be instantiated here.");
        var copy = source.CloneHierarchy(parent);
        copy.WakeHierarchy();
        return original is Component component
            ? (T)(Object)copy.GetComponent(component.GetType())
            : (T)(Object)copy;
    }

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    public static T[] FindObjectsOfType<T>() where T : Object =>
        EngineLoop.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
}
