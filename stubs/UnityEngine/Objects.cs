// Stand-in for Unity's objects (UnityEngine): game objects and their components, and textures held in memory.
// Nothing is rendered; a texture is its pixels, row 0 at the bottom as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        public static void Destroy(Object obj)
        {
            // Removes the object at once, whereas Unity destroys it after the current update loop.
            if (obj is GameObject gameObject) GameObject.All.Remove(gameObject);
            else if (obj is Component component) component.gameObject.Components.Remove(component);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public string name { get; set; }
        public Transform transform { get; }
        public bool activeInHierarchy { get; private set; } = true;

        public void SetActive(bool value) => activeInHierarchy = value;

        /// <summary>
        /// Calls the new component's Awake, found by name as Unity does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            // Calls Awake even on an inactive object and never calls OnEnable or Start. Unity
            // delays Awake until the object is active, then calls OnEnable, and calls Start before
            // the first Update.
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels(Color[] colors) => _pixels = colors.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        /// <summary>
        /// Empty because nothing is uploaded, whereas in Unity, Apply sends the pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes PNG or JPEG data into the texture, resizing it to the image. Returns false for data that
        /// cannot be decoded.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Resize(image.Width, image.Height);
            Color32[] pixels = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            tex.SetPixels32(pixels);
            return true;
        }
    }
}
