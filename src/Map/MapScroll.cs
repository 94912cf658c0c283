using System.Collections;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// Scrolls the map under a fixed camera by moving this object, which carries the map root.
    /// The scroll stops where the map's west edge meets the screen's west edge and where the boss
    /// stands in the middle of the screen; a map shorter than the screen is centred top to bottom.
    /// </summary>
    public class MapScroll : MonoBehaviour
    {
        [SerializeField] private MapView view;

        private Coroutine glide;

        /// <summary>Moves the view by a world-space amount: a positive x looks further east.</summary>
        public void Pan(Vector2 delta)
        {
            StopGlide();
            transform.position -= new Vector3(delta.x, delta.y, 0f);
            Clamp();
        }

        /// <summary>Puts a world position in the middle of the screen, as far as the limits allow.</summary>
        public void CenterOnImmediate(Vector3 world)
        {
            StopGlide();
            transform.position += Offset(world);
            Clamp();
        }

        /// <summary>Glides a world position to the middle of the screen over the given seconds.</summary>
        public Coroutine CenterOnAnimated(Vector3 world, float duration)
        {
            StopGlide();
            glide = StartCoroutine(Glide(world, duration));
            return glide;
        }

        /// <summary>Eases a moving target back toward the middle half of the screen; called every
        /// frame while the party walks. Inside that half the map stays put under the walk.</summary>
        public void Follow(Vector3 target, float dt, float speed)
        {
            StopGlide();
            Camera cam = view != null ? view.ViewCamera : null;
            Vector3 offset = Offset(target);
            if (cam != null)
                offset = new Vector3(Beyond(offset.x, cam.orthographicSize * cam.aspect * 0.5f), Beyond(offset.y, cam.orthographicSize * 0.5f), 0f);
            transform.position += offset * (1f - Mathf.Exp(-speed * dt));
            Clamp();
        }

        private static float Beyond(float offset, float slack) => Mathf.Sign(offset) * Mathf.Max(0f, Mathf.Abs(offset) - slack);

        private IEnumerator Glide(Vector3 world, float duration)
        {
            Vector3 start = transform.position;
            Vector3 end = Clamped(start + Offset(world));
            // Real time, so the glide keeps its pace whatever the game speed.
            for (float t = 0f; t < duration; t += Time.unscaledDeltaTime)
            {
                transform.position = Vector3.Lerp(start, end, Mathf.SmoothStep(0f, 1f, t / duration));
                yield return null;
            }
            transform.position = end;
            glide = null;
        }

        private void StopGlide()
        {
            if (glide == null) return;
            StopCoroutine(glide);
            glide = null;
        }

        /// <summary>How far this object must move for the world position to sit in the middle of the screen.</summary>
        private Vector3 Offset(Vector3 world)
        {
            Camera cam = view != null ? view.ViewCamera : null;
            if (cam == null) return Vector3.zero;
            Vector3 middle = cam.transform.position;
            return new Vector3(middle.x - world.x, middle.y - world.y, 0f);
        }

        private void Clamp() => transform.position = Clamped(transform.position);

        /// <summary>The nearest position to the one given that keeps the map's ends in their limits.</summary>
        private Vector3 Clamped(Vector3 position)
        {
            Camera cam = view != null ? view.ViewCamera : null;
            MapTileMap tiles = view != null ? view.Tiles : null;
            if (cam == null || tiles == null || tiles.Layer == null) return position;

            Vector3 shift = position - transform.position;
            float halfHeight = cam.orthographicSize;
            float halfWidth = halfHeight * cam.aspect;
            Vector3 middle = cam.transform.position;

            // The painted ground's corners: the south-west corner of the first cell and the
            // north-east corner of the last.
            Vector3 southWest = tiles.CellWorld(new Vector2(-0.5f, -0.5f)) + shift;
            Vector3 northEast = tiles.CellWorld(new Vector2(tiles.GridSize.x - 0.5f, tiles.GridSize.y - 0.5f)) + shift;
            float west = southWest.x;
            float south = southWest.y;
            float north = northEast.y;
            MapNode boss = view.BossNode;
            float bossX = (boss != null ? boss.transform.position.x : northEast.x) + shift.x;

            // East: the boss may come no further west than the middle. West: the map's edge no
            // further east than the screen's. A map narrower than that keeps its west edge put.
            float dx = 0f;
            float low = middle.x - bossX;
            float high = middle.x - halfWidth - west;
            if (dx < low) dx = low;
            if (dx > high) dx = high;

            float dy;
            if (north - south <= 2f * halfHeight) dy = middle.y - (north + south) * 0.5f;
            else dy = Mathf.Clamp(0f, middle.y + halfHeight - north, middle.y - halfHeight - south);

            return position + new Vector3(dx, dy, 0f);
        }
    }
}
