/*
 * Creates a clickable key display by cloning a key-binding input from the game's settings UI. The
 * clone keeps its key box and label, but the game's input component is removed so that clicks go
 * to a supplied callback instead. The template is found by scanning loaded objects. A failed
 * search is retried at most once per second, and a found template is cached in a static field for
 * every later field.
 */
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
namespace MelsaNex.UiKit.Native;

internal sealed class NativeKeyField
{
    private static DiceKingdoms.Meta.SettingInterfaceInputPath _template;
    private static float _nextSearch;

    private TMP_Text _text;

    public GameObject Go { get; private set; }
    public RectTransform Rt { get; private set; }

    public static NativeKeyField Create(Transform parent, string text, System.Action clicked)
    {
        DiceKingdoms.Meta.SettingInterfaceInputPath template = Template();
        if (template == null) return null;

        GameObject go = Object.Instantiate(template.gameObject, Staging.Root);
        go.name = "DM Key";
        NativeButton.StripForeign(go);

        DiceKingdoms.Meta.SettingInterfaceInputPath input = go.GetComponent<DiceKingdoms.Meta.SettingInterfaceInputPath>();
        // The key box and label are read before the component is destroyed, since they are reached
        // through its fields.
        RectTransform box = input != null ? input.key : null;
        TMP_Text label = input != null && input.keyLabel != null ? input.keyLabel.visual : null;
        if (input != null) Object.DestroyImmediate(input);

        // Without the component's label, the first TMP_Text under the clone is used, including
        // inactive children.
        if (label is null) label = go.GetComponentInChildren<TMP_Text>(true);

        RectTransform target = box != null ? box : go.GetComponent<RectTransform>();
        UnityEngine.UI.Graphic graphic = target != null ? target.GetComponent<UnityEngine.UI.Graphic>() : null;
        // A fully transparent Image gives the target something to receive raycasts when it has no
        // Graphic of its own.
        if (graphic == null && target != null)
        {
            UnityEngine.UI.Image backing = target.gameObject.AddComponent<UnityEngine.UI.Image>();
            backing.color = new Color(0f, 0f, 0f, 0f);
            graphic = backing;
        }
        if (graphic != null) graphic.raycastTarget = true;

        go.transform.SetParent(parent, false);
        go.SetActive(true);

        NativeKeyField field = new NativeKeyField
        {
            Go = go,
            Rt = go.GetComponent<RectTransform>(),
            _text = label
        };
        field.SetText(text);

        if (target != null)
        {
            MelsaNex.UiKit.Custom.PointerReceiver pointer =
                target.gameObject.AddComponent<MelsaNex.UiKit.Custom.PointerReceiver>();
            pointer.Bind(target);
            MelsaNex.UiKit.Custom.PointerRegistry.SetPointer(pointer, e =>
            {
                // Only Click events with button 0 call the callback, and exceptions from it are
                // logged instead of leaving the pointer handler.
                if (e.Kind != MelsaNex.UiKit.Custom.UiPointerKind.Click || e.Button != 0) return;
                try { clicked?.Invoke(); }
                catch (System.Exception ex) { UiLog.Error("native key field: " + ex); }
            });
        }

        return field;
    }

    public void SetText(string text)
    {
        // Null or empty text shows a dash, so the box is not left blank.
        if (_text != null) _text.text = string.IsNullOrEmpty(text) ? "-" : text;
    }

    public void Destroy()
    {
        // Only Go is cleared here; Rt keeps its last value.
        if (Go != null) Object.Destroy(Go);
        Go = null;
    }

    private static DiceKingdoms.Meta.SettingInterfaceInputPath Template()
    {
        if (_template != null) return _template;

        float now = Time.realtimeSinceStartup;
        // Misses are throttled: after a failed search, no new scan runs until one second of real
        // time has passed, and Create returns null meanwhile.
        if (now < _nextSearch) return null;
        _nextSearch = now + 1f;

        try
        {
            foreach (UnityEngine.Object found in Resources.FindObjectsOfTypeAll(Il2CppType.Of<DiceKingdoms.Meta.SettingInterfaceInputPath>()))
            {
                DiceKingdoms.Meta.SettingInterfaceInputPath path =
                    found?.TryCast<DiceKingdoms.Meta.SettingInterfaceInputPath>();
                // Clones under the staging root are skipped, so the cached template is never one
                // of this kit's own copies.
                if (path != null && !Staging.IsOurs(path.transform)) return _template = path;
            }
        }
        catch (System.Exception ex) { UiLog.Once("templates:key", "native key template search failed: " + ex.Message); }

        return null;
    }
}
