/// <summary>
/// Hashes a string FNV-1a style, mixing in one whole UTF-16 char per step, and returns 0 for null.
/// </summary>
internal sealed class Fnv1aStringHasher
{
    internal static uint ComputeStringHash(string s)
    {
        uint hash = 0u;
        if (s != null)
        {
            hash = 2166136261u;
            for (int i = 0; i < s.Length; i++)
            {
                hash = (s[i] ^ hash) * 16777619u;
            }
        }

        return hash;
    }
}
