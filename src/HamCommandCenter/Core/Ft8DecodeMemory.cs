/*
 * Remembers genuine decodes per capture slot, plus a cross-slot map recording the latest slot in
 * which each payload was seen. Both are keyed by the payload's uppercase hex string. Store adds
 * one slot's hits and trims both maps relative to that slot. HintsFor then builds hints for a slot
 * in three groups: same-parity slots 2, 4, … 2*Depth back (kind 0), the preceding slot (kind 1),
 * and older known payloads absent from those slots (kind 2). A Depth of 0 turns off both storing
 * and hinting.
 */
namespace HamCommandCenter.Core;

/// <summary>
/// Keeps decodes of recent slots and turns them into decoder hints: same-parity slots up to
/// <see cref="Depth"/> back, the previous slot, and older known messages not seen recently.
/// </summary>
public sealed partial class Ft8DecodeMemory
{
    public const int DefaultDepth = 4;
    public const int MaxHints = 900;
    public const int KnownSlots = 120;
    public const int MaxKnown = 600;

    /// <summary>
    /// Maps a slot number to that slot's hits, keyed by payload hex, so a payload repeated within
    /// one slot keeps only its last hit.
    /// </summary>
    readonly Dictionary<long, Dictionary<string, Ft8NativeHit>> _slots = new();
    /// <summary>
    /// Maps payload hex to its most recent hit and the slot it came from; it reaches back up to
    /// KnownSlots, far wider than _slots.
    /// </summary>
    readonly Dictionary<string, (Ft8NativeHit Hit, long Slot)> _known = new(StringComparer.Ordinal);
    int _depth = DefaultDepth;

    public int Depth
    {
        get => _depth;
        // Kept within 0..8; for example, 12 becomes 8 and -1 becomes 0.
        set => _depth = Math.Clamp(value, 0, 8);
    }

    public int Count => _slots.Count;

    public void Clear()
    {
        _slots.Clear();
        _known.Clear();
    }

    /// <summary>Store genuine decodes for one capture slot.</summary>
    public void Store(long slot, IReadOnlyList<Ft8NativeHit> hits)
    {
        if (_depth == 0)
            return;
        // Prune runs only when a stored slot lies after slot+1 or more than 4*Depth+4 before it;
        // with Depth 4 and slot 100, keys above 101 or below 80 trigger it.
        if (_slots.Count > 0 && _slots.Keys.Any(k => k > slot + 1 || k < slot - 4 * _depth - 4))
            Prune(slot);
        if (!_slots.TryGetValue(slot, out Dictionary<string, Ft8NativeHit>? slotHits))
            _slots[slot] = slotHits = new Dictionary<string, Ft8NativeHit>(StringComparer.Ordinal);
        foreach (Ft8NativeHit hit in hits)
        {
            // Only 10-byte payloads are stored; hits reporting exactly one LDPC error are skipped.
            if (hit.Payload is not { Length: 10 } || hit.LdpcErrors == 1)
                continue;
            string key = Convert.ToHexString(hit.Payload);
            slotHits[key] = hit;
            _known[key] = (hit, slot);
        }

        // The known map is trimmed lazily, only once it passes 1200 entries, by dropping entries
        // older than KnownSlots or later than slot+1.
        if (_known.Count > KnownSlots * 10)
        {
            foreach (string expired in _known
                         .Where(k => k.Value.Slot < slot - KnownSlots || k.Value.Slot > slot + 1)
                         .Select(k => k.Key)
                         .ToList())
                _known.Remove(expired);
        }
    }

    void Prune(long slot)
    {
        // Keeps slots from slot-2*Depth-1 through slot+1; with Depth 4 and slot 100, that is
        // 91..101.
        foreach (long old in _slots.Keys.Where(k => k > slot + 1 || k < slot - 2 * _depth - 1).ToList())
            _slots.Remove(old);
        // A known entry dated after slot+1 clears the whole known map.
        if (_known.Values.Any(k => k.Slot > slot + 1))
            _known.Clear();
    }

    public HccFt8Hint[] HintsFor(long slot)
    {
        if (_depth == 0 || (_slots.Count == 0 && _known.Count == 0))
            return [];
        var raw = new List<HccFt8Hint>();
        // Same-parity slots are taken nearest first, so when the MaxHints cap applies it cuts the
        // oldest ones.
        for (int age = 1; age <= _depth && raw.Count < MaxHints; age++)
            Add(raw, slot - 2 * age, kind: 0, age: age);
        Add(raw, slot - 1, kind: 1, age: 1);
        // Collects every payload of the same-parity and previous slots, including any cut by the
        // cap, so kind 2 hints never repeat them.
        var fresh = new HashSet<string>(StringComparer.Ordinal);
        for (int age = 1; age <= _depth; age++)
            if (_slots.TryGetValue(slot - 2 * age, out Dictionary<string, Ft8NativeHit>? same))
                fresh.UnionWith(same.Keys);
        if (_slots.TryGetValue(slot - 1, out Dictionary<string, Ft8NativeHit>? previous))
            fresh.UnionWith(previous.Keys);
        // Kind 2 hints come from known payloads before slot and within KnownSlots, newest first,
        // at most MaxKnown of them. Their age is the slot distance capped at 255, so a distance of
        // 300 gives 255. They skip the MaxHints check, so the array can hold up to
        // MaxHints+MaxKnown entries.
        foreach (KeyValuePair<string, (Ft8NativeHit Hit, long Slot)> item in _known
                     .Where(k => k.Value.Slot < slot &&
                                 k.Value.Slot >= slot - KnownSlots &&
                                 !fresh.Contains(k.Key))
                     .OrderByDescending(k => k.Value.Slot)
                     .Take(MaxKnown))
            raw.Add(Hint(item.Value.Hit, 2, (int)Math.Min(255, slot - item.Value.Slot)));
        return raw.ToArray();
    }

    /// <summary>
    /// Appends hints for one stored slot. A slot that is not stored adds nothing, and appending
    /// stops once the list reaches MaxHints.
    /// </summary>
    void Add(List<HccFt8Hint> list, long slot, byte kind, int age)
    {
        if (!_slots.TryGetValue(slot, out Dictionary<string, Ft8NativeHit>? hits))
            return;
        foreach (Ft8NativeHit hit in hits.Values)
        {
            if (list.Count >= MaxHints)
                return;
            list.Add(Hint(hit, kind, age));
        }
    }
}
