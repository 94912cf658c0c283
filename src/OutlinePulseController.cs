using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps a list of color-keyed outline pulses, each under its own id. Removing one
/// pulse leaves the others shining.
///
/// The sprite has one outline color at a time, so the list takes turns: each color
/// holds for an equal slice of the cycle. The cycle runs on the unscaled clock. A
/// single pulse blinks against a clear color, and no pulses turn the outline off.
/// </summary>
public class OutlinePulseController : MonoBehaviour
{
    [SerializeField]
    private SpriteRenderer _renderer;

[Tooltip("How many full cycles per second")]
    [SerializeField]
    private float speed = 1f;

private readonly List<(string id, Color color)> _pulses = new();
private float _timer;
private void Update()
{
if (_pulses.Count == 0)
{
// The outline size is the only switch. The colour list is left untouched until a pulse comes back.
_renderer.material.SetFloat("_OutlineSize", 0f);
return;
}
_renderer.material.SetFloat("_OutlineSize", 1f);
_timer += Time.unscaledDeltaTime * speed;
if (_timer >= 1f)
_timer -= Mathf.Floor(_timer);
// A lone pulse alternates with a fully clear color, so it blinks instead of
// holding solid.
int slots = _pulses.Count == 1 ? 2 : _pulses.Count;
// Each colour owns an equal slice. With three pulses and a timer of 0.5, the index is 1, the
// second colour.
int index = Mathf.FloorToInt(_timer * slots) % slots;
Color current;
if (_pulses.Count == 1 && index == 1)
current = new Color(0f, 0f, 0f, 0f);
else
current = _pulses[index].color;
_renderer.material.SetColor("_OutlineColor", current);
}
// Adding an id that already exists replaces that pulse's color in place, so the
// id keeps its position in the list.
public void AddPulse(string id, Color color)
{
for (int i = 0; i < _pulses.Count; i++)
{
if (_pulses[i].id == id)
{
// The list holds value tuples, so the entry is overwritten whole rather than edited.
_pulses[i] = (id, color);
return;
}
}
_pulses.Add((id, color));
}
// Safe for any id. An unknown id removes nothing.
public void RemovePulse(string id)
{
_pulses.RemoveAll(p => p.id == id);
}
// Removes every pulse, whoever added it.
public void ClearPulses()
{
_pulses.Clear();
}
}
