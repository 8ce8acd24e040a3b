/// <summary>
/// 字串運算方法
/// </summary>
sealed class Fnv1aHasher
{
    /// <summary>
    /// FNV-1a over UTF-16 chars: offset basis 2166136261, prime 16777619, wrapping at 32 bits; null
    /// gives 0.
    /// </summary>
    internal static uint ComputeStringHash(string s)
    {
        uint num = 0;
        if (s != null)
        {
            num = 2166136261;
            for (int i = 0; i < s.Length; i++)
            {
                num = (((uint)s[i]) ^ num) * 16777619;
            }
        }
        return num;
    }
}
