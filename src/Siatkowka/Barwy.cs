/*
 * Defines two fixed team kits as hex colour strings for shirt, trim, shorts, number and shoes,
 * shared through the static POL and BRA instances.
 */
using UnityEngine;

namespace Siatkowka
{
    /// <summary>Paleta koszulek - zespoły czytelne na dystans.</summary>
    public class Barwy
    {
        public string Shirt, Trim, Shorts, Number, Shoe;

        public static readonly Barwy POL = new Barwy
        {
            Shirt = "#f2f2f4", Trim = "#d4213d", Shorts = "#d4213d", Number = "#c81d36", Shoe = "#ffffff"
        };
        public static readonly Barwy BRA = new Barwy
        {
            Shirt = "#ffd23f", Trim = "#1a7f3c", Shorts = "#1f4fbf", Number = "#14662f", Shoe = "#1b1b1b"
        };
    }
}
