namespace Dormetra.Models;

public record SpeechLanguage(string Code, string Name, string Flag, string? Prompt = null, string? Spelling = null)
{
    /// <summary>
    /// Key used for per-language storage (vocabulary, history). Uses <see cref="Spelling"/> when set;
    /// otherwise <see cref="Code"/>, suffixed with a hash of <see cref="Prompt"/> when a prompt is set,
    /// so siblings sharing a code don't collide.
    /// </summary>
    public string StorageKey => Spelling ?? (Prompt == null ? Code : $"{Code}_{StableHash(Prompt):x4}");

    // Deterministic, process-stable hash. string.GetHashCode() is randomized per
    // process, so it cannot safely be written to disk as a storage-file suffix.
    private static uint StableHash(string s)
    {
        // These are the FNV-1a constants; changing them or the mask renames every stored key.
        const uint fnvOffset = 2166136261;
        const uint fnvPrime = 16777619;
        uint h = fnvOffset;
        foreach (char c in s) { h = unchecked((h ^ c) * fnvPrime); }
        // Keeping only the low 16 bits makes :x4 print exactly four hex digits; distinct prompts
        // can still collide.
        return h & 0xFFFF;
    }
}
