// A plain stand-in for Unity's built-in art, written for this game so it runs as a .NET program.
// It joins this folder's types to the engine loop and to Resources: canvases update once a frame,
// unregistered art loads as blank placeholders, and primitives get their mesh, renderer and collider.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class RenderingStandIn
    {
        [ModuleInitializer]
        internal static void Init()
        {
            // Canvases update where Unity would draw, after LateUpdate.
            StandIn.BeforeRender += Canvas.SendWillRenderCanvases;
            var previous = Resources.PlaceholderFactory;
            Resources.PlaceholderFactory = (type, path) => previous?.Invoke(type, path) ?? Placeholder(type, path);
        }

        static string LastPart(string path)
        {
            path = (path ?? "").Replace('\\', '/').TrimEnd('/');
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        // Blank art for a path nobody registered: a clear 32x32 texture, a sprite over it, a
        // named shader, a material on that shader, a font, a one-sample silent clip.
        static Object Placeholder(Type type, string path)
        {
            string name = LastPart(path);
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
            if (type == typeof(Sprite))
            {
                var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
                return Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            }
            if (type == typeof(Shader)) return new Shader(name);
            if (type == typeof(Material)) return new Material(new Shader(name)) { name = name };
            if (type == typeof(Font)) return new Font(name);
            if (type == typeof(AudioClip)) return AudioClip.Create(name, 1, 1, 44100, false);
            return null;
        }
    }

    // What GameObject.CreatePrimitive puts on the new object, as in Unity: a mesh of the shape, a
    // renderer with the default material, and a collider of the shape.
    internal static class Primitives
    {
        static Material s_Default;

        internal static void Furnish(GameObject go, PrimitiveType type)
        {
            Vector3 size;
            switch (type)
            {
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: size = new Vector3(1f, 2f, 1f); break;
                case PrimitiveType.Plane: size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: size = new Vector3(1f, 1f, 0f); break;
                default: size = Vector3.one; break;
            }
            var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (!Object.IsAlive(s_Default)) s_Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_Default;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
        }
    }
}
