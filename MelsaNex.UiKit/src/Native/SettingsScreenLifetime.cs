/*
 * Unity component that unregisters itself from SettingsScreenLifetimeRegistry when its GameObject
 * is destroyed.
 */
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace MelsaNex.UiKit.Native;

internal sealed class SettingsScreenLifetime : MonoBehaviour
{
    public SettingsScreenLifetime(System.IntPtr ptr) : base(ptr) { }

    private void OnDestroy()
    {
        SettingsScreenLifetimeRegistry.Detach(this);
    }
}
