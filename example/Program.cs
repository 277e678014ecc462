// The host: builds the scene, runs the frame loop and takes the user's hand from standard input, one line a frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public static class Program
{
    public static void Main(string[] args)
    {
        // Build leaves the root inactive with every field already set, so activating it here is
        // where Unity first wakes the scene's components.
        Scene.Build().SetActive(true);
        var lines = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so a separate thread fills a concurrent queue and enqueues null
        // at end of input as the marker that stops the frame loop.
        var reader = new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Enqueue(l); lines.Enqueue(null); });
        reader.IsBackground = true;
        reader.Start();
        while (true)
        {
            Engine.Frame();
            // At most one queued line is handled per pass, so commands are a frame apart; an empty
            // queue just runs the next frame, and the loop ends on the null marker or when Handle
            // returns false.
            if (lines.TryDequeue(out string line) && (line == null || !Handle(line))) break;
        }
    }

    // Runs one input line; false on quit.
    public static bool Handle(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return true;
        int sp = line.IndexOf(' ');
        // The first word is the command and the trimmed rest its argument, null without a space:
        // "type Name Bob" gives head "type" and arg "Name Bob".
        string head = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? null : line.Substring(sp + 1).Trim();
        try
        {
            if (head == "quit") return false;
            // Keywords are matched first, then any head with a dot is a reflective call, and every
            // other line goes whole to the debug console.
            if (head == "type") TypeText(arg);
            else if (head == "drag") Drag(arg);
            else if (head == "pick") SimpleFileBrowser.FileBrowser.Answer(arg == null ? new string[0] : arg.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            else if (head == "show") { if (Scene.Get(arg) is GameObject o) Show(o); else Console.WriteLine("Unknown object " + arg); }
            else if (head.Contains('.')) Call(head, arg);
            else IngameDebugConsole.DebugLogConsole.ExecuteCommand(line);
        }
        catch (Exception e)
        {
            // Invoke wraps a method's exception in TargetInvocationException, so the inner one is
            // printed; any failure leaves the loop running.
            Console.WriteLine((e is TargetInvocationException ? e.InnerException : e).ToString());
        }
        return true;
    }

    // <Component>.<Method> or <Object>/<Component>.<Method>; the GameObject itself as "<Object>/GameObject.<Method>".
    static void Call(string head, string arg)
    {
        // With no slash, slash is -1 and the type name starts at 0: "Menu/Foo.Bar" gives object
        // "Menu", type "Foo", method "Bar"; "BKManager.Connect" gives no object.
        int dot = head.LastIndexOf('.'), slash = head.LastIndexOf('/');
        string typeName = head.Substring(slash + 1, dot - slash - 1), name = head.Substring(dot + 1);
        GameObject obj = slash < 0 ? null : Scene.Get(head.Substring(0, slash));
        // Otherwise the first component in depth-first order whose runtime type name matches; if
        // the path finds no object, obj is null and the whole scene is searched.
        object target = typeName == "GameObject" ? obj : All().Where(o => obj == null || o == obj)
            .SelectMany(o => o.GetComponents<Component>()).FirstOrDefault(c => c.GetType().Name == typeName);
        // The overload whose parameter count fits (one with an argument, none without) sorts
        // first; OrderBy is stable, and a misfit is still taken if nothing fits.
        MethodInfo m = target?.GetType().GetMethods().Where(x => x.Name == name)
            .OrderBy(x => x.GetParameters().Length == (arg == null ? 0 : 1) ? 0 : 1).FirstOrDefault();
        if (m == null) { Console.WriteLine("Unknown " + (target == null ? "component " + typeName : "method " + head)); return; }
        ParameterInfo[] ps = m.GetParameters();
        // Only the first parameter is filled, converted with the target's own GameObject as search
        // scope.
        object result = m.Invoke(target, ps.Length == 0 ? null : new[] { Convert(arg, ps[0].ParameterType, (target as Component)?.gameObject) });
        if (result is IEnumerator routine) ((MonoBehaviour)target).StartCoroutine(routine);
    }

    static object Convert(string arg, Type type, GameObject scope)
    {
        // Tried by name under the scope, then anywhere, then by label text under the scope, then
        // anywhere.
        if (type == typeof(GameObject)) return Scene.Get(arg, scope) ?? Scene.Get(arg) ?? Label(arg, scope) ?? Label(arg);
        if (type == typeof(string)) return arg ?? string.Empty;
        if (type == typeof(bool)) return bool.Parse(arg);
        return System.Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
    }

    // The row (an instantiated copy) holding a text equal to label, or the text's own object.
    static GameObject Label(string label, GameObject scope = null)
    {
        Component text = All(scope?.transform).SelectMany(o => o.GetComponents<Component>())
            .FirstOrDefault(c => (c as TMP_Text)?.text == label || (c as Text)?.text == label);
        if (text == null) return null;
        // Walks up to the nearest object, itself included, whose name ends in "(Clone)", the
        // suffix Instantiate adds, so a label in a listed row yields the whole row.
        for (Transform t = text.transform; t != null; t = t.parent)
            if (t.name.EndsWith("(Clone)")) return t.gameObject;
        return text.gameObject;
    }

    // Drags an object onto a target as the EventSystem does: OnBeginDrag and OnDrag on the object, then, unless
    // OnBeginDrag cleared pointerDrag, OnDrop on the target.
    static void Drag(string arg)
    {
        // At most two parts: the first word is the dragged object, the rest, spaces included, the
        // target.
        string[] names = arg.Split(' ', 2);
        GameObject obj = Find(names[0]), target = Find(names[1]);
        // pointerDrag starts as the object so a begin-drag handler can clear it to cancel.
        var data = new PointerEventData(EventSystem.current) { pointerDrag = obj };
        foreach (IBeginDragHandler h in obj.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(data);
        if (data.pointerDrag == null) return;
        foreach (IDragHandler h in obj.GetComponents<IDragHandler>()) h.OnDrag(data);
        foreach (IDropHandler h in target.GetComponents<IDropHandler>()) h.OnDrop(data);
    }

    // An object by name, else by label; "A/label" is a label under A.
    static GameObject Find(string name)
    {
        int slash = name.LastIndexOf('/');
        // Scene.Get reads "A/B" as a path, so "AliasList/Bob" first seeks an object Bob under
        // AliasList, then a text "Bob" there; an unknown prefix widens the search.
        return Scene.Get(name) ?? Label(name.Substring(slash + 1), slash < 0 ? null : Scene.Get(name.Substring(0, slash)));
    }

    static void TypeText(string arg)
    {
        int sp = arg.IndexOf(' ');
        GameObject obj = Scene.Get(sp < 0 ? arg : arg.Substring(0, sp));
        // The rest after the object name, spaces kept, becomes the field's text; a bare name
        // clears it.
        string text = sp < 0 ? string.Empty : arg.Substring(sp + 1);
        obj.GetComponent<TMP_InputField>().text = text;
    }

    static void Show(GameObject obj)
    {
        // activeSelf checks only this object's own flag, and returning skips its whole subtree.
        if (!obj.activeSelf) return;
        foreach (Component c in obj.GetComponents<Component>())
        {
            if (c is TMP_Text t) Console.WriteLine(obj.name + ": " + t.text);
            else if (c is Text u) Console.WriteLine(obj.name + ": " + u.text);
            else if (c is Toggle g) Console.WriteLine(obj.name + ": " + g.isOn);
            else if (c is Leguar.SegmentDisplay.SegmentDisplay d) Console.WriteLine(obj.name + ": " + d.Text);
        }
        for (int i = 0; i < obj.transform.childCount; i++) Show(obj.transform.GetChild(i).gameObject);
    }

    // Every object under the root, active or not, depth-first.
    static System.Collections.Generic.IEnumerable<GameObject> All(Transform t = null)
    {
        t = t ?? Scene.Root.transform;
        // Pre-order: a parent before its children, each child subtree in sibling order.
        yield return t.gameObject;
        for (int i = 0; i < t.childCount; i++)
            foreach (GameObject o in All(t.GetChild(i))) yield return o;
    }
}
