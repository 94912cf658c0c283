using System;
using UnityEngine;

/// <summary>
/// One line shown in the battle's dialogue area. Its text is composed when first read, and
/// <see cref="startTime"/> is the game time at which the line appeared, so lines can be ordered.
/// </summary>
public class BattleMessage : MonoBehaviour
{
    public Lazy<string> Text = new Lazy<string>(string.Empty);
    public float startTime;
}
