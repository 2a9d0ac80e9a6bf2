/*
 * After every scene load, adds the scene's main component on a new GameObject, but only when the
 * active scene is named Pokaz or Mecz and no such component exists yet. A scene that already
 * contains one is left as it is, and any other scene gets nothing.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Siatkowka
{
    /// <summary>Po wczytaniu sceny Pokaz lub Mecz dodaje jej główny komponent, jeśli go brak.</summary>
    internal static class Bootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Run()
        {
            var scene = SceneManager.GetActiveScene().name;
            if (scene == "Pokaz" && UnityEngine.Object.FindAnyObjectByType<PokazZawodnika>() == null)
            {
                new GameObject("Pokaz zawodnika").AddComponent<PokazZawodnika>();
            }
            else if (scene == "Mecz" && UnityEngine.Object.FindAnyObjectByType<Gra>() == null)
            {
                new GameObject("Siatkówka 3D").AddComponent<Gra>();
            }
        }
    }
}
