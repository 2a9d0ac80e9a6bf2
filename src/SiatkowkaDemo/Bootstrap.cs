using UnityEngine;
using UnityEngine.SceneManagement;

namespace SiatkowkaDemo
{
    /// <summary>
    /// Po wczytaniu sceny demo tworzy obiekt meczu, o ile scena jeszcze go nie zawiera.
    /// </summary>
    internal static class Bootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Run()
        {
            // Checked before the scene name so a Match placed by hand is never duplicated.
            if (Object.FindAnyObjectByType<Match>() != null) { return; }
            if (SceneManager.GetActiveScene().name != "Demo") return;
            var game = new GameObject("Siatkówka – demo");
            game.AddComponent<Match>();
        }
    }
}
