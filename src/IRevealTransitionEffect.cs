using System.Collections;
using UnityEngine;

/// <summary>
/// A transition split in two halves: Cover shows a snapshot supplied by the caller over the
/// screen, so changes can be made behind it, and Reveal takes the snapshot away again.
/// </summary>
public interface IRevealTransitionEffect
{
    /// <summary>Shows the snapshot over the whole screen.</summary>
    void Cover(Texture snapshot);

    /// <summary>Takes the covering snapshot away; returns once the reveal has fully finished.</summary>
    IEnumerator Reveal(float speed);
}
