// Stands in for the game engine's Mathf (UnityEngine): only the members that src/ calls.
namespace UnityEngine
{
    /// <summary>
    /// Math helpers of the engine.
    /// </summary>
    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }
    }
}
