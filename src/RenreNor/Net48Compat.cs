#if !NET
/*
 * Members that net48 lacks and MainForm uses: KeyValuePair deconstruction and
 * ReadAsStringAsync with a token, which net48 cannot pass on, so the request token alone cancels.
 */
using System.Net.Http;

namespace RenreNor;

internal static class Net48Compat
{
    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }

    public static Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken token) => content.ReadAsStringAsync();
}
#endif
