/*
 * Waves each visible character of a TextMeshPro text up and down by shifting its vertices every
 * frame. BeginAnimating stores the text, sets the flag and starts a coroutine that loops while the
 * flag holds. OnDisable clears the flag, so the loop exits on its next pass. A null text starts
 * nothing.
 */
using System.Collections;
using TMPro;
using UnityEngine;

//This script goes through the TMP Text and modify the vertices position to animate the individual characters
public class AdvancedTextAnimator : MonoBehaviour
{
    [Header("Animation Settings")]
    [SerializeField] private float waveAmplitude = 5f;
    [SerializeField] private float waveFrequency = 2f;
    [SerializeField] private float animationSpeed = 1f;

    private TMP_Text tmpText;
    private bool animating;

    // Starts waving the given text until this component is disabled.
    public void BeginAnimating(TextMeshProUGUI textComponent)
    {
        tmpText = textComponent;
        if (tmpText == null) return;
        animating = true;
        StartCoroutine(AnimateVertices());
    }

    IEnumerator AnimateVertices()
    {
        tmpText.ForceMeshUpdate();
        var textInfo = tmpText.textInfo;

        while (animating)
        {
            // Rebuilding the mesh each frame restores the unmoved vertices, so this frame's
            // offsets replace last frame's instead of adding to them.
            tmpText.ForceMeshUpdate();
            textInfo = tmpText.textInfo;

            for (int i = 0; i < textInfo.characterCount; i++)
            {
                // Invisible characters such as spaces have no quad to move.
                if (!textInfo.characterInfo[i].isVisible) continue;

                int vertexIndex = textInfo.characterInfo[i].vertexIndex;
                int materialIndex = textInfo.characterInfo[i].materialReferenceIndex;

                Vector3[] vertices = textInfo.meshInfo[materialIndex].vertices;

                // Apply wave effect
                Vector3 offset = new Vector3(0, Mathf.Sin(Time.time * waveFrequency + i * 0.1f) * waveAmplitude, 0);

                // All four corners of a glyph get the same offset. The phase lags 0.1 radians per
                // character, so with frequency 2 at time 1, character 10 rises sin(3)*5 ≈ 0.71.
                vertices[vertexIndex + 0] += offset;
                vertices[vertexIndex + 1] += offset;
                vertices[vertexIndex + 2] += offset;
                vertices[vertexIndex + 3] += offset;
            }

            for (int i = 0; i < textInfo.meshInfo.Length; i++)
            {
                // The edited arrays stay in textInfo until they are copied into each material's
                // mesh and passed to UpdateGeometry.
                textInfo.meshInfo[i].mesh.vertices = textInfo.meshInfo[i].vertices;
                tmpText.UpdateGeometry(textInfo.meshInfo[i].mesh, i);
            }

            yield return null;
        }
    }

    private void OnDisable()
    {
        animating = false;
    }
}
