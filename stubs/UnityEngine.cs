// A plain stand-in for the engine the game runs on: not UnityEngine, only what the mod calls.
namespace UnityEngine
{
    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }
    }

    public class Shader
    {
    }
}
