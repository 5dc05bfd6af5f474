/*
 * Unity component that detaches itself from SettingsScreenLifetimeRegistry when its object is
 * destroyed.
 */
using System;
using UnityEngine;

namespace MelsaNex.UiKit.Native;

internal sealed class SettingsScreenLifetime : MonoBehaviour
{
  public SettingsScreenLifetime(IntPtr ptr) : base(ptr) { }

  private void OnDestroy() => SettingsScreenLifetimeRegistry.Detach(this);
}
