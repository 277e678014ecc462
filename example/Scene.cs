// The host's part of the app's scene: Unity would load it from the scene file; here it is built in code.
// Every GameObject the scripts reach (public fields, GameObject.Find, transform.Find, GetComponent(s)InChildren)
// is made under an inactive root, the fields are wired, and the caller activates the root.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

public static partial class Scene
{
    public static GameObject Root;

    // Builds the scene under an inactive root and returns the root.
    public static GameObject Build()
    {
        Root = new GameObject("Scene");
        Root.SetActive(false);
        BuildCore(Root);
        BuildViews(Root);
        WireCore();
        WireViews();
        return Root;
    }

    // A GameObject named name under parent, with the given components.
    public static GameObject Make(string name, GameObject parent, params Type[] components)
    {
        GameObject obj = new GameObject(name);
        if (parent != null) obj.transform.SetParent(parent.transform, false);
        foreach (Type type in components) obj.AddComponent(type);
        return obj;
    }

    // The component T on a new child named name.
    public static T Add<T>(string name, GameObject parent) where T : Component
    {
        return Make(name, parent, typeof(T)).GetComponent<T>();
    }

    // A dialog: an Animator whose isHidden starts true.
    public static GameObject Dialog(string name, GameObject parent, params Type[] components)
    {
        GameObject obj = Make(name, parent, components.Prepend(typeof(Animator)).ToArray());
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        return obj;
    }

    // A handler the scene wires to an event, as the editor's persistent listener.
    public static void Wire(UnityEventBase ev, UnityEngine.Object target, string method, object argument = null)
    {
        ev.AddPersistentListener(target, method, argument);
    }

    // The object named name anywhere under under (the root when null), active or not; "A/B" is a B under A.
    public static GameObject Get(string name, GameObject under = null)
    {
        Transform t = (under ?? Root).transform;
        foreach (string part in name.Split('/')) t = t == null ? null : Find(t, part);
        return t?.gameObject;
    }

    static Transform Find(Transform t, string name)
    {
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform found = Find(t.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }
}
