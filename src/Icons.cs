using UnityEngine;

namespace TownPortal
{
    internal static class Icons
    {
        // A closed book seen from the front: a cover, a spine and a band in the accent colour, and
        // the page edges on the right.
        public static Sprite Book(Color cover, Color accent)
        {
            const int size = 48;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            Color pages = new Color(0.93f, 0.89f, 0.78f, 1f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The book fills a 30 by 38 pixel block in the middle; the rest stays
                    // transparent.
                    if (x < 9 || x >= 39 || y < 5 || y >= 43)
                    {
                        continue;
                    }
                    Color colour = cover;
                    if (x >= 36)
                    {
                        colour = pages;
                    }
                    else if (x < 13 || (y >= 20 && y < 26 && x >= 17 && x < 33))
                    {
                        colour = accent;
                    }
                    pixels[y * size + x] = colour;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
        }
    }
}
