/*
 * Matches key presses against a fixed eleven-key sequence and reports both completion and whether
 * each key should be swallowed. A modifier, a backwards timestamp or a gap over three seconds
 * starts the match over.
 */
namespace ZalviTec.Core;

public readonly record struct KonamiResult(bool Completed, bool Consume);

public sealed class KonamiCode
{
    private static readonly KonamiKey[] Sequence =
    {
        KonamiKey.Up,
        KonamiKey.Up,
        KonamiKey.Down,
        KonamiKey.Down,
        KonamiKey.Left,
        KonamiKey.Right,
        KonamiKey.Left,
        KonamiKey.Right,
        KonamiKey.B,
        KonamiKey.A,
        KonamiKey.Enter
    };

    public static readonly TimeSpan KeyTimeout = TimeSpan.FromSeconds(3);

    private int _position;
    private TimeSpan _lastKey;

    public void Reset() => _position = 0;

    public KonamiResult Push(KonamiKey key, TimeSpan timestamp, bool repeat = false, bool modifiers = false)
    {
        if (modifiers)
        {
            Reset();
            return default;
        }
        if (_position > 0 && (timestamp < _lastKey || timestamp - _lastKey > KeyTimeout))
            Reset();
        // Auto-repeated keys never advance the match, but they are swallowed while a match is in
        // progress.
        if (repeat)
            return new(false, _position > 0);

        // On a wrong key, falls back to the longest matched prefix that is also a suffix. After
        // Up, Up, a third Up fails against Down; length 1 matches, so the position becomes 1 and
        // the new Up counts as the second.
        while (_position > 0 && key != Sequence[_position])
        {
            var length = _position - 1;
            while (length > 0 && !Sequence.AsSpan(0, length).SequenceEqual(
                       Sequence.AsSpan(_position - length, length)))
                length--;
            _position = length;
        }
        if (key != Sequence[_position])
            return default;

        _lastKey = timestamp;
        if (++_position == Sequence.Length)
        {
            Reset();
            return new(true, true);
        }
        return new(false, true);
    }
}
