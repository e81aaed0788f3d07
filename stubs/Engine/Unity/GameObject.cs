// Stand-in for Unity's GameObject, Component, Behaviour, MonoBehaviour and Transform: a scene of objects with
// components whose messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) the EngineLoop sends.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class GameObject : Object
{
    /// <summary>The GameObject whose AddComponent is constructing a component, read by Component's constructor.</summary>
    [ThreadStatic] private static GameObject constructing;

    internal readonly List<Component> Components = new();
    private bool active = true;

    public GameObject(string name)
    {
        this.name = name;
        constructing = this;
        transform = new Transform();
        Components.Add(transform);
        EngineLoop.Objects.Add(this);
    }

    public Transform transform { get; }
    public string tag { get; set; } = "Untagged";
    public GameObject gameObject => this;
    public bool activeSelf => active;
    public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    internal static GameObject Constructing => constructing;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        constructing = this;
        var component = (Component)Activator.CreateInstance(componentType, true);
        Components.Add(component);
        if (activeInHierarchy) EngineLoop.Wake(component);
        return component;
    }

    public void SetActive(bool value)
    {
        if (active == value) return;
        var wasActive = activeInHierarchy;
        active = value;
        if (!wasActive && activeInHierarchy) WakeHierarchy();
        else if (wasActive && !activeInHierarchy) ForHierarchy(EngineLoop.Disable);
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        if (includeInactive || activeInHierarchy)
        {
            var own = GetComponent<T>();
            if (own != null) return own;
        }
        foreach (var child in transform.Children)
        {
            var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
            if (found != null) return found;
        }
        return default;
    }

    /// <summary>
    /// A tag that matches no object gives null in this stub, and no tag is checked for being
    /// defined, unlike Unity, which throws for an undefined tag.
    /// </summary>
    public static GameObject FindGameObjectWithTag(string tag) =>
        EngineLoop.Objects.FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);

    internal void WakeHierarchy() => ForHierarchy(EngineLoop.Wake);

    internal void ForHierarchy(Action<Component> action)
    {
        if (!activeInHierarchy && action != EngineLoop.Disable) return;
        foreach (var component in Components.ToList()) action(component);
        foreach (var child in transform.Children.ToList()) child.gameObject.ForHierarchy(action);
    }

    /// <summary>A copy of this object, its components (fields copied) and its children; nothing woken yet.</summary>
    internal GameObject CloneHierarchy(Transform parent, bool root = true)
    {
        var copy = new GameObject(root ? name + "(Clone)" : name) { tag = tag, active = active };
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = transform.localPosition;
        copy.transform.localRotation = transform.localRotation;
        foreach (var component in Components.Where(c => c is not Transform))
            copy.Components.Add(component.CloneFor(copy));
        foreach (var child in transform.Children.ToList()) child.gameObject.CloneHierarchy(copy.transform, false);
        return copy;
    }
}

public class Component : Object
{
    internal bool awoken, started;

    protected Component() => gameObject = GameObject.Constructing;

    public GameObject gameObject { get; private set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public string tag { get => gameObject.tag; set => gameObject.tag = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

    internal Component CloneFor(GameObject owner)
    {
        // MemberwiseClone copies every field shallowly, so references to other objects in the
        // original hierarchy still point at the originals, whereas Unity's Instantiate copies
        // serialized fields and remaps such references to the copies.
        var copy = (Component)MemberwiseClone();
        copy.gameObject = owner;
        copy.awoken = copy.started = false;
        copy.OnCloned();
        return copy;
    }

    /// <summary>Lets a copied component stop sharing arrays with its original.</summary>
    internal virtual void OnCloned() { }
}

public class Behaviour : Component
{
    private bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            isEnabled = value;
            if (awoken && gameObject.activeInHierarchy && !destroyed)
                EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
        }
    }

    public bool isActiveAndEnabled => !destroyed && isEnabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
}

public sealed class Transform : Component
{
    internal readonly List<Transform> Children = new();
    private Transform parentTransform;

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Transform parent { get => parentTransform; set => SetParent(value, true); }

    public Vector3 position
    {
        get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition;
        set => localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
    }

    public Quaternion rotation
    {
        get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        var (worldPosition, worldRotation) = (position, rotation);
        parentTransform?.Children.Remove(this);
        parentTransform = newParent;
        newParent?.Children.Add(this);
        if (!worldPositionStays) return;
        position = worldPosition;
        rotation = worldRotation;
    }
}
