/*
 * Holds the court measurements and the helpers that make materials and collider-free primitives,
 * and builds the static hall. Shape and Mat are also used by athletes and the ball to build their
 * figures. Team sides, the net band and the line positions all come from these constants.
 */
using UnityEngine;

namespace SiatkowkaDemo
{
    /// <summary>Wymiary i elementy przestrzeni z oficjalnych przepisów FIVB: boisko 18×9 m, siatka 2,43 m.</summary>
    public static class Court
    {
        public const float HalfLength = 9f, HalfWidth = 4.5f;
        public const float NetHeight = 2.43f;
        /// <summary>
        /// This is 0.5 m wider than the court on each side; it matches the width of the drawn
        /// tapes.
        /// </summary>
        public const float NetHalfWidth = 5f;
        public const float AttackLine = 3f;

        /// <summary>
        /// Team 0 plays on the negative-z half and team 1 on the positive half.
        /// </summary>
        public static int Side(int team) => team == 0 ? -1 : 1;

        /// <summary>
        /// The margin widens both axes equally. A point exactly on a line counts as inside because
        /// the test uses &lt;=.
        /// </summary>
        public static bool InCourt(Vector3 p, float margin)
            => Mathf.Abs(p.x) <= HalfWidth + margin && Mathf.Abs(p.z) <= HalfLength + margin;

        static Material template;
        public static Material Mat(Color c, float smooth = 0.2f)
        {
            // Without a SiatkowkaMaterial resource, the default material of a temporary cube is
            // used as the template. The template is cached after the first successful lookup.
            if (template == null) { template = Resources.Load<Material>("SiatkowkaMaterial"); }
            if (template == null)
            {
                var t = GameObject.CreatePrimitive(PrimitiveType.Cube);
                template = t.GetComponent<Renderer>().sharedMaterial;
                Object.Destroy(t);
            }
            // Every call returns a new Material instance. Smoothness is written under both
            // property names, so it applies whichever of them the template's shader has.
            var mat = new Material(template) { color = c };
            if (mat.HasProperty("_Glossiness")) { mat.SetFloat("_Glossiness", smooth); }
            if (mat.HasProperty("_Smoothness")) { mat.SetFloat("_Smoothness", smooth); }
            return mat;
        }

        public static GameObject Shape(PrimitiveType type, string name, Transform parent,
                                       Vector3 localPos, Vector3 scale, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            // Object.Destroy takes effect at the end of the frame, not at once.
            Object.Destroy(go.GetComponent<Collider>());                       // animowane kończyny nie mogą ruszyć piłki
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        public static void Build(Transform root)
        {
            var floor = Mat(new Color(0.16f, 0.18f, 0.22f), 0.2f);
            var hall = Mat(new Color(0.18f, 0.36f, 0.62f), 0.45f);
            var wood = Mat(new Color(0.86f, 0.47f, 0.22f), 0.45f);
            var white = Mat(Color.white, 0.3f);
            var dark = Mat(new Color(0.08f, 0.08f, 0.10f), 0.2f);
            var metal = Mat(new Color(0.75f, 0.77f, 0.80f), 0.6f);
            var red = Mat(new Color(0.85f, 0.12f, 0.12f), 0.2f);
            var chair = Mat(new Color(0.22f, 0.24f, 0.30f), 0.2f);
            var wall = Mat(new Color(0.12f, 0.14f, 0.20f), 0.2f);

            // Podłoga sali, strefa wolna i boisko.
            Shape(PrimitiveType.Cube, "Hala", root, new Vector3(0f, -0.06f, 0f), new Vector3(60f, 0.1f, 60f), floor);
            Shape(PrimitiveType.Cube, "Strefa wolna", root, new Vector3(0f, -0.005f, 0f), new Vector3(17f, 0.01f, 28f), hall);
            // These are the 9×18 m playing court, equal to twice HalfWidth and HalfLength.
            Shape(PrimitiveType.Cube, "Boisko", root, new Vector3(0f, 0.002f, 0f), new Vector3(9f, 0.004f, 18f), wood);

            // Linie
            var lines = new GameObject("Linie").transform;
            lines.SetParent(root, false);
            Shape(PrimitiveType.Cube, "Boczna", lines, new Vector3(-HalfWidth, 0.0055f, 0f), new Vector3(0.05f, 0.003f, 18.05f), white);
            Shape(PrimitiveType.Cube, "Boczna", lines, new Vector3(HalfWidth, 0.0055f, 0f), new Vector3(0.05f, 0.003f, 18.05f), white);
            // Five cross lines are drawn: the two end lines, the centre line under the net and
            // both attack lines at ±3 m.
            foreach (var z in new[] { -HalfLength, HalfLength, 0f, -AttackLine, AttackLine })
            {
                Shape(PrimitiveType.Cube, "Linia", lines, new Vector3(0f, 0.0055f, z), new Vector3(HalfWidth * 2f + 0.05f, 0.003f, 0.05f), white);
            }

            // Siatka
            var net = new GameObject("Siatka").transform;
            net.SetParent(root, false);
            foreach (var x in new[] { -NetHalfWidth - 0.6f, NetHalfWidth + 0.6f })
            {
                // A Unity cylinder is 2 units tall, so a y scale of 1.275 centred at 1.275 makes a
                // 2.55 m post standing on the floor.
                Shape(PrimitiveType.Cylinder, "Słupek", net, new Vector3(x, 1.275f, 0f),
                    new Vector3(0.1f, 1.275f, 0.1f), metal);
            }
            Shape(PrimitiveType.Cube, "Taśma górna", net, new Vector3(0f, NetHeight - 0.035f, 0f),
                new Vector3(HalfWidth * 2f + 1f, 0.07f, 0.015f), white);
            Shape(PrimitiveType.Cube, "Taśma dolna", net, new Vector3(0f, NetHeight - 0.975f, 0f),
                new Vector3(HalfWidth * 2f + 1f, 0.05f, 0.012f), white);
            // Vertical strands run every 0.2 m from -5 m to 5 m. The 0.51 bound lets the last one
            // be drawn despite float rounding in x.
            for (float x = -HalfWidth - 0.5f; x <= HalfWidth + 0.51f; x += 0.2f)
            {
                Shape(PrimitiveType.Cube, "Oczko", net, new Vector3(x, NetHeight - 0.5f, 0f),
                    new Vector3(0.012f, 0.95f, 0.008f), dark);
            }
            // Horizontal strands sit 0.1 m apart, from 1.53 m up to 2.33 m.
            for (var i = 1; i < 10; i++)
            {
                Shape(PrimitiveType.Cube, "Oczko", net, new Vector3(0f, NetHeight - 1f + i * 0.1f, 0f),
                    new Vector3(HalfWidth * 2f + 1f, 0.01f, 0.008f), dark);
            }
            foreach (var x in new[] { -HalfWidth, HalfWidth })
            {
                // The antennas stand over the sidelines at ±4.5 m.
                Shape(PrimitiveType.Cylinder, "Antenka", net, new Vector3(x, NetHeight - 0.1f, 0f),
                    new Vector3(0.025f, 0.9f, 0.025f), red);
            }

            // Trybuny i hala dookoła – tło dla gry z dowolnego ujęcia
            var tribune = new GameObject("Trybuny").transform;
            tribune.SetParent(root, false);
            var shirts = new Material[]
            {
                Mat(new Color(0.85f, 0.15f, 0.15f), 0.2f), Mat(new Color(0.95f, 0.95f, 0.95f), 0.2f),
                Mat(new Color(1f, 0.8f, 0.10f), 0.2f), Mat(new Color(0.15f, 0.35f, 0.8f), 0.2f),
                Mat(new Color(0.2f, 0.6f, 0.3f), 0.2f), Mat(new Color(0.3f, 0.3f, 0.35f), 0.2f)
            };
            // A fixed seed gives the same crowd layout and shirt colours on every run.
            var rnd = new System.Random(7);
            foreach (var side in new[] { -1, 1 })
            {
                for (var row = 0; row < 5; row++)
                {
                    // Each of the five rows is 1 m further from the court and 0.5 m higher than
                    // the one before.
                    var startH = side * (HalfWidth + 6f + row);
                    var seatY = 0.5f + row * 0.5f;
                    Shape(PrimitiveType.Cube, "Stopień", tribune, new Vector3(startH, seatY * 0.5f, 0f),
                        new Vector3(1f, seatY, HalfLength * 2f + 12f), chair);
                    for (var col = 0; col < 10; col++)
                    {
                        // Ten spectators per row are spaced 3 m apart with up to 1.5 m of random
                        // jitter, covering z from -13.5 m to just under 15 m.
                        var z = -HalfLength - 4.5f + col * 3f + (float)rnd.NextDouble() * 1.5f;
                        Shape(PrimitiveType.Cube, "Kibic", tribune, new Vector3(startH, seatY + 0.3f, z),
                            new Vector3(0.45f, 0.6f, 0.45f), shirts[rnd.Next(shirts.Length)]);
                    }
                }
            }
            foreach (var z in new[] { -HalfLength - 15f, HalfLength + 15f })
            {
                Shape(PrimitiveType.Cube, "Ściana", root, new Vector3(0f, 5f, z), new Vector3(40f, 10f, 0.5f), wall);
            }
        }
    }
}
