/*
 * Adds a per-frame offset to every visible character inside the given spans. Set copies the spans
 * and turns the component off when there are none. LateUpdate rebuilds the text mesh, shifts each
 * glyph's four vertices, then pushes only the vertex changes back.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Moves the characters of marked spans every frame: shaking spans jitter,
/// the others bob on a wave.
/// </summary>
public sealed class DialogueTextFx : MonoBehaviour
{
    TMP_Text text;
    List<DialogueText.Span> spans;

    public bool HasEffects => spans != null && spans.Count > 0;

    public void Set(List<DialogueText.Span> value)
    {
        if (text == null) text = GetComponent<TMP_Text>();
        // The copy keeps later edits to the caller's list out of the animation. A null or empty
        // list becomes null, so HasEffects and LateUpdate share one "nothing" state.
        spans = value != null && value.Count > 0 ? new List<DialogueText.Span>(value) : null;
        enabled = spans != null;
    }

    void LateUpdate()
    {
        if (text == null || spans == null || !text.isActiveAndEnabled) return;
        // Regenerating the mesh first restores the laid-out positions, so offsets don't accumulate
        // frame over frame.
        text.ForceMeshUpdate(false, false);
        var info = text.textInfo;
        var t = Time.unscaledTime;
        // pixels per 40px of line — nudges track the type size
        var k = text.fontSize / 40f;
        foreach (var span in spans)
        for (var i = span.start; i < span.end && i < info.characterCount; i++)
        {
            var c = info.characterInfo[i];
            if (!c.isVisible) continue;
            Vector3 offset;
            if (span.shake)
            {
                // Jitter is stepped 20 times a second (t = 1.26 gives q = 25), so it holds still
                // between steps.
                var q = Mathf.Floor(t * 20f);
                offset = new Vector3(Mathf.PerlinNoise(i * 3.1f, q * 0.37f) - .5f,
                    Mathf.PerlinNoise(q * 0.41f, i * 2.7f) - .5f, 0f) * 5f * k;
            }
            else offset = new Vector3(0f, Mathf.Sin(t * 7f + i * 0.55f) * 4f * k, 0f);
            var mesh = info.meshInfo[c.materialReferenceIndex];
            var v = c.vertexIndex;
            var verts = mesh.vertices;
            for (var vi = 0; vi < 4; vi++) verts[v + vi] += offset;
        }
        text.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
    }
}
