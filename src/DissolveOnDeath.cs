/*
 * Dissolves a sprite away and then destroys its GameObject. The PlayDissolve coroutine disables
 * any outline pulse controller and sprite animator, gives the renderer its own copy of the
 * dissolve material with the noise texture, and lowers _Cutoff from 1 to 0 over the duration from
 * Wait.Duration.
 */
using UnityEngine;
using System.Collections;

public class DissolveOnDeath : MonoBehaviour
{
    [Header("Shader Setup")]
    [Tooltip("Your dissolve shader material template (e.g. using _Cutoff and _NoiseTex)")]
    [SerializeField] private Material dissolveMatTemplate;

    [Tooltip("Noise texture for the dissolve effect; if null, a random one will be generated")]
    [SerializeField] private Texture noiseTexture;

    [Header("Timing")]
    [Tooltip("How long the dissolve takes (in seconds)")]
    [SerializeField] private float duration = 0.8f;

    public SpriteRenderer _spriteRenderer;
    private Material _instancedMat;

    private void Awake()
    {
        if (noiseTexture == null)
        {
            // Filling it here means PlayDissolve has a noise texture even when none is assigned.
            noiseTexture = NoiseTextureGenerator.CreateNoise(32, 32);
        }
    }

    public IEnumerator PlayDissolve()
    {
        var opc = GetComponent<OutlinePulseController>();
        if (opc != null)
        {
            opc.enabled = false;
            opc.ClearPulses();
        }
        // instantiate your dissolve material
        _instancedMat = Instantiate(dissolveMatTemplate);
        _instancedMat.SetTexture("_NoiseTex", noiseTexture);
        _spriteRenderer.sharedMaterial = _instancedMat;

        var anim = GetComponent<SpriteAnimator>();
        if (anim != null)
        {
            anim.enabled = false;
            // Disabling a MonoBehaviour does not stop its running coroutines, so they are stopped
            // explicitly.
            anim.StopAllCoroutines();
        }

        float elapsed = 0f;
        float total = Wait.Duration(duration);
        while (elapsed < total)
        {
            elapsed += Time.deltaTime;
            // For example, with a total of 0.8 and 0.4 seconds elapsed, t is 0.5, so _Cutoff is
            // set to 0.5.
            float t = Mathf.Clamp01(elapsed / total);
            _instancedMat.SetFloat("_Cutoff", 1f - t);
            yield return null; // full frame yield
        }

        // ensure fully dissolved, then destroy
        _instancedMat.SetFloat("_Cutoff", 0f);
        Destroy(gameObject);
    }
}
