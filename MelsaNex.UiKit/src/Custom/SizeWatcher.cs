using System;
using UnityEngine;

namespace MelsaNex.UiKit.Custom;

/// <summary>
/// Reports its own RectTransform's size whenever it really changes, like WidthWatcher does for
/// width alone.
/// </summary>
internal sealed class SizeWatcher : MonoBehaviour
{
    Action<Vector2>? _changed;
    /// <summary>
    /// A negative size cannot match any real one, so the first layout pass always reports.
    /// </summary>
    Vector2 _lastSize=new(-1f,-1f);

    public SizeWatcher(IntPtr ptr) : base(ptr) { }

    public void Bind(Action<Vector2>? changed)
    {
        _changed=changed;
        _lastSize=new Vector2(-1f,-1f);
    }

    void OnRectTransformDimensionsChange()
    {
        var changed=_changed;
        if(changed==null) return;
        try
        {
            var rect=transform.TryCast<RectTransform>();
            if(rect==null) return;
            var size=rect.rect.size;
            // Changes under half a unit are layout noise.
            if(Mathf.Abs(size.x-_lastSize.x)<0.5f&&Mathf.Abs(size.y-_lastSize.y)<0.5f) return;
            _lastSize=size;
            changed(size);
        }
        catch(Exception e)
        {
            UiLog.Once("layout:size-watch","size watcher callback failed: "+e.Message);
        }
    }

    void OnDestroy()
    {
        _changed=null;
    }
}
