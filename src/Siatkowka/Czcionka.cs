/*
 * Supplies one lazily created built-in font and one shared text material, and attaches centred,
 * shadowless TextMesh labels that use both. The Font getter pre-fills the glyph atlas and hooks
 * atlas rebuilds so the material's texture follows the new atlas. The Material getter reads Font
 * itself, so the two can be touched in either order.
 */
using UnityEngine;

namespace Siatkowka
{
    /// Napisy sceny – czcionka z silnika, dosyłanie znaków do atlasu.
    public static class Czcionka
    {
        private static Font font;
        private static Material mat;

        public static Font Font
        {
            get
            {
                if (font == null)
                {
                    font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                    // Requesting these characters up front puts digits, capitals and Polish
                    // capitals into the atlas at size 64 in both styles, and digits at 96 bold.
                    // They are then already present when a label first draws them.
                    font.RequestCharactersInTexture("0123456789:· ABCDEFGHIJKLMNOPQRSTUVWXYZĄĆĘŁŃÓŚŹŻ", 64, FontStyle.Bold);
                    font.RequestCharactersInTexture("0123456789:· ABCDEFGHIJKLMNOPQRSTUVWXYZĄĆĘŁŃÓŚŹŻ", 64, FontStyle.Normal);
                    font.RequestCharactersInTexture("0123456789", 96, FontStyle.Bold);
                    // po przebudowie atlasu czcionki materiał napisów dostaje nową teksturę
                    UnityEngine.Font.textureRebuilt += f =>
                    {
                        if (f == font && mat != null) mat.mainTexture = font.material.mainTexture;
                    };
                }
                return font;
            }
        }

        public static Material Material
        {
            get
            {
                if (mat == null)
                {
                    var asset = Resources.Load<Material>("Zawodnicy/Materialy/Napis");
                    // A copy is made so that assigning its texture never alters the loaded asset
                    // or the font's own material. When the asset is missing, the font's material
                    // serves as the template.
                    mat = asset ? new Material(asset) : new Material(Font.material);
                    mat.mainTexture = Font.material.mainTexture;
                }
                return mat;
            }
        }

        public static TextMesh Add(GameObject go, string text, int size, FontStyle style, Color color)
        {
            var t = go.AddComponent<TextMesh>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.fontStyle = style;
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.color = color;
            // A TextMesh brings a MeshRenderer with it, so this lookup finds one on the same
            // object.
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = Material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return t;
        }
    }
}
