/*
 * Base for widget wrappers: holds the RectTransform a widget lives on, reports whether it is still
 * usable, supplies its LayoutElement on demand and destroys its GameObject on Dispose.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom;

public abstract class UiElement : IDisposable
{
    private RectTransform _root;
    private LayoutElement _layout;
    private bool _disposed;

    protected UiElement(RectTransform root)
    {
        _root = root;
    }

    public RectTransform Root => _root;
    /// <summary>
    /// Unity's overloaded null check makes this false once the GameObject is destroyed, even
    /// without Dispose.
    /// </summary>
    public bool IsAlive => !_disposed && _root != null && _root.gameObject != null;

    internal LayoutElement Layout
    {
        get
        {
            if (_layout != null) return _layout;
            if (!IsAlive || _root == null) return null;
            // Cached after first use. An existing LayoutElement is reused before a new one is
            // added.
            _layout = UiGuard.Func("element.layout", () => _root.gameObject.GetComponent<LayoutElement>() ?? _root.gameObject.AddComponent<LayoutElement>());
            return _layout;
        }
    }

    public virtual void Dispose()
    {
        // Repeat calls return early, and the cleared references keep IsAlive false afterwards.
        if (_disposed) return;
        _disposed = true;
        if (_root != null && _root.gameObject != null)
        {
            try { UnityEngine.Object.Destroy(_root.gameObject); }
            catch (Exception exception)
            {
                UiLog.Error("element dispose failed: " + exception.Message);
            }
        }
        _root = null;
        _layout = null;
    }
}
